using UnityEngine;

namespace Drasatia.Client.Game
{
    /// <summary>Editor-Markierung für den Standort eines NPCs (<see cref="npcId"/>).</summary>
    public sealed class NpcSpot : MonoBehaviour
    {
        public string npcId;

        /// <summary>Zeigt Position und Blickrichtung als Gizmo an.</summary>
        private void OnDrawGizmos()
        {
            // The sphere sits one unit up at about head height, and the line shows the facing
            // direction.
            Gizmos.color = new Color(1f, 0.85f, 0.3f);
            Gizmos.DrawWireSphere(transform.position + Vector3.up, 0.5f);
            Gizmos.DrawLine(transform.position + Vector3.up,
                            transform.position + Vector3.up + transform.forward);
        }
    }
}
