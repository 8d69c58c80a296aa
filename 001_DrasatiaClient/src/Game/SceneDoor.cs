using UnityEngine;

namespace Drasatia.Client.Game
{
    /// <summary>Editor-Marker für einen Szenenübergang zu <see cref="targetScene"/> und
    /// <see cref="targetSpawn"/>; <see cref="Contains"/> prüft, ob ein Punkt im Radius liegt.</summary>
    public sealed class SceneDoor : MonoBehaviour
    {
        public float radius = 1.5f;
        public string targetScene;
        public string targetSpawn;
        public string label = "Weiter";

        public bool Contains(Vector3 p)
        {
            var d = p - transform.position; d.y = 0f;
            // The same circle test as QuestArea, but with a tighter height band of 4 units.
            return d.sqrMagnitude <= radius * radius && Mathf.Abs(p.y - transform.position.y) < 4f;
        }

        private void OnDrawGizmos()
        {
            // The colour differs from the quest-area gizmo so doors and quest areas can be told
            // apart in the scene view.
            Gizmos.color = new Color(0.8f, 0.4f, 1f, 0.8f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
