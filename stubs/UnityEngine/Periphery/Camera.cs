// Stand-in for Unity: cameras and canvases. Cameras project points like a pinhole camera but draw nothing.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour
    {
        public bool orthographic;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f;
        /// <summary>
        /// Fixed at 60 degrees with no fieldOfView to set; Unity's camera defaults to 60 but lets
        /// it change.
        /// </summary>
        private const float FieldOfView = 60f;
        public RenderTexture targetTexture;

        // The enabled camera on an active object named "Main Camera" (or "MainCamera"), else the first enabled one.
        public static Camera main
        {
            // Unity chooses by the MainCamera tag, not by the object's name.
            get
            {
                Camera first = null;
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (!c.enabled) continue;
                    if (c.name == "Main Camera" || c.name == "MainCamera") return c;
                    first ??= c;
                }
                return first;
            }
        }

        private static float Width => Screen.width;
        private static float Height => Screen.height;
        private float HalfHeight => orthographic ? orthographicSize : MathF.Tan(FieldOfView * MathF.PI / 360f);

        public Ray ScreenPointToRay(Vector3 p)
        {
            float h = HalfHeight, x = (p.x / Width * 2f - 1f) * h * Width / Height, y = (p.y / Height * 2f - 1f) * h;
            var rot = transform.rotation;
            if (orthographic) return new Ray(transform.position + rot * new Vector3(x, y, 0f), rot * new Vector3(0f, 0f, 1f));
            return new Ray(transform.position, rot * new Vector3(x, y, 1f));
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var r = transform.rotation;
            var local = new Quaternion(-r.x, -r.y, -r.z, r.w) * (p - transform.position);
            float h = HalfHeight, d = orthographic ? 1f : local.z;
            return new Vector3((local.x / (d * h * Width / Height) + 1f) * 0.5f * Width,
                               (local.y / (d * h) + 1f) * 0.5f * Height, local.z);
        }

        public void Render() { }
    }

    public class Canvas : Behaviour
    {
        public Camera worldCamera;
        public float planeDistance = 100f;
        public int sortingOrder;
        public RenderMode renderMode;
    }

    public static class RectTransformUtility
    {
        // Canvases are unscaled and centred on the screen, so the local point is measured from the screen centre.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            return true;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing, renderShadows = true;
    }
}
