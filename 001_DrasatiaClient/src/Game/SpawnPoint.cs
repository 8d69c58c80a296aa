/*
 * Holds editor-set settings for a creature group: which creature, a level span, a head count, a
 * scatter radius and a respawn delay. In the editor it draws that radius as a red wire sphere.
 */
using Drasatia.Sim;
using UnityEngine;

namespace Drasatia.Client.Game;

/// <summary>
/// Authored respawning creature groups for a scene.
/// </summary>
public sealed class SpawnPoint : MonoBehaviour
{
    public string creatureId = "ghoul";
    public int minLevel = 1;
    public int maxLevel = 2;
    public int count = 3;
    public float radius = 4f;
    public float respawnSeconds = 25f;

    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(1f, 0.3f, 0.2f, 0.6f);
        Gizmos.DrawWireSphere(transform.position, radius);
    }
}
