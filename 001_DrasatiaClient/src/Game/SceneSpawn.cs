/*
 * Marks a named spawn spot and draws a green body-height box, with a line showing its facing, in
 * the editor.
 */
using UnityEngine;
namespace Drasatia.Client.Game;
public sealed class SceneSpawn : MonoBehaviour
{
    public string spawnId;
    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(0.4f, 1f, 0.6f, 0.8f);
        Gizmos.DrawWireCube(transform.position + Vector3.up, new Vector3(0.6f, 2f, 0.6f));
        Gizmos.DrawLine(transform.position + Vector3.up, transform.position + Vector3.up + transform.forward);
    }
}
