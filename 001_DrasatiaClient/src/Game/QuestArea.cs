/*
 * Marks a quest area in the scene; Contains tests a flat radius plus a height limit. With radius
 * 6, an offset of (3, 5, 4) gives 25 ≤ 36 and a height of 5 < 8, so the point is inside.
 */
using UnityEngine;

namespace Drasatia.Client.Game
{
    /// <summary>Editor-Markierung für einen Quest-Bereich: ein Radius um die Position
    /// mit begrenztem Höhenunterschied.</summary>
    public sealed class QuestArea : MonoBehaviour
    {
        public float radius = 6f;
        public string areaId;

        public bool Contains(Vector3 p)
        {
            var d = p - transform.position; d.y = 0f;
            return d.sqrMagnitude <= radius * radius && Mathf.Abs(p.y - transform.position.y) < 8f;
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.4f, 0.8f, 1f, 0.6f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
