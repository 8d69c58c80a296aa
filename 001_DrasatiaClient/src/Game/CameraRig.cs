using UnityEngine;

namespace Drasatia.Client.Game
{
    /// <summary>Verfolgerkamera: setzt die Hauptkamera hinter das Ziel. Die Drehung (yaw) stellt
    /// der PlayerController ein (Q/E, mittlere Maustaste); daraus ergibt sich die WASD-Richtung.</summary>
    public sealed class CameraRig : MonoBehaviour
    {
        public Transform target;
        /// <summary>Blickrichtung um die Hochachse, in Grad.</summary>
        public float yaw;

        /// <summary>Vorwärts in der Ebene, aus yaw.</summary>
        public Vector3 Forward => new Vector3(Mathf.Sin(yaw * Mathf.PI / 180f), 0f, Mathf.Cos(yaw * Mathf.PI / 180f));
        /// <summary>Rechts in der Ebene, aus yaw.</summary>
        public Vector3 Right => new Vector3(Mathf.Cos(yaw * Mathf.PI / 180f), 0f, -Mathf.Sin(yaw * Mathf.PI / 180f));

        private void LateUpdate()
        {
            var cam = Camera.main;
            if (target == null || cam == null) return;
            // 8 hinter und 6 über dem Ziel, Blick auf Brusthöhe
            cam.transform.position = target.position - Forward * 8f + Vector3.up * 6f;
            cam.transform.rotation = Quaternion.LookRotation(target.position + Vector3.up * 1.5f - cam.transform.position);
        }
    }
}
