// Stand-in for Unity: rendering assets and components as plain data holders. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// Never fails: any name gives a new shader, whereas Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public bool enableInstancing;
        public int renderQueue = -1;
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();

        public Material(Shader s) { shader = s; }
        public Material(Material m) { shader = m.shader; name = m.name; enableInstancing = m.enableInstancing; renderQueue = m.renderQueue; _props = new Dictionary<string, object>(m._props); }

        public Color GetColor(string n) => _props.TryGetValue(n, out var v) && v is Color c ? c : default;
        public void SetColor(string n, Color c) => _props[n] = c;
        public void SetFloat(string n, float v) => _props[n] = v;
        public void SetInt(string n, int v) => _props[n] = v;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public void EnableKeyword(string k) => _props["keyword:" + k] = true;
        public void SetOverrideTag(string t, string v) => _props["tag:" + t] = v;
    }

    public class Mesh : Object { }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private readonly int _w;
        private readonly Color[] _pixels;
        /// <summary>
        /// The height only sizes the array; the format and mipmap flag are ignored.
        /// </summary>
        public Texture2D(int w, int h, TextureFormat f, bool mip) { _w = w; _pixels = new Color[w * h]; }
        /// <summary>
        /// Writes at y * width + x with no bounds or wrap handling, so an x past the width lands in
        /// the next row, and coordinates outside the array throw. Unity clamps or repeats them by
        /// wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) => _pixels[y * _w + x] = c;
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int w, int h, int depth) { }
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// The rect and pivot are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t };
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        // World bounds: a point at the renderer unless a subclass knows its extent.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen;
        public Bounds localBounds;
        public Mesh sharedMesh;
        public Transform rootBone;
        public Transform[] bones = new Transform[0];
        /// <summary>
        /// Uses the root bone's position plus the local centre and ignores rotation and scale,
        /// which Unity's world bounds take into account.
        /// </summary>
        public override Bounds bounds => new Bounds((rootBone != null ? rootBone : transform).position + localBounds.center, localBounds.size);
    }

    public class LineRenderer : Renderer
    {
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1f, endWidth = 1f;
        private Vector3[] _positions = new Vector3[0];
        public int positionCount { get => _positions.Length; set => System.Array.Resize(ref _positions, value); }
        public void SetPosition(int i, Vector3 p) => _positions[i] = p;
    }

    public enum LightType { Spot, Directional, Point, Area }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightType type = LightType.Point;
    }

    public struct RenderParams
    {
        public Material material;
        public bool receiveShadows;
        public int layer;
        public ShadowCastingMode shadowCastingMode;
        public RenderParams(Material m) { material = m; receiveShadows = true; layer = 0; shadowCastingMode = ShadowCastingMode.On; }
    }

    public static class Graphics
    {
        public static void RenderMeshInstanced<T>(in RenderParams rp, Mesh mesh, int submesh, List<T> instanceData, int instanceCount = -1, int startInstance = 0) { }
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Color ambientEquatorColor, ambientGroundColor, ambientSkyColor, fogColor;
        public static float fogDensity = 0.01f;
        public static Material skybox;
    }

    public static class Gizmos
    {
        public static Color color = Color.white;
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawWireCube(Vector3 c, Vector3 size) { }
        public static void DrawWireSphere(Vector3 c, float r) { }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color c, float t) { color = c; time = t; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float a, float t) { alpha = a; time = t; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }

    public class Font : Object { }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class CapsuleCollider : Collider
    {
        public float height = 2f, radius = 0.5f;
        public Vector3 center;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData;
    }

    // A flat terrain: height 0 everywhere, paint as set by SetAlphamaps.
    public class TerrainData : Object
    {
        public Vector3 size { get; set; }
        private float[,,] _alpha = new float[1, 1, 1];
        public int alphamapWidth => _alpha.GetLength(1);
        public int alphamapHeight => _alpha.GetLength(0);
        public int alphamapLayers => _alpha.GetLength(2);
        public float GetInterpolatedHeight(float x, float y) => 0f;
        public float GetSteepness(float x, float y) => 0f;
        public Vector3 GetInterpolatedNormal(float x, float y) => Vector3.up;

        // The stand-in takes the paint as one whole map at (0, 0); its size sets the alphamap size.
        public void SetAlphamaps(int x, int y, float[,,] map) => _alpha = (float[,,])map.Clone();

        public float[,,] GetAlphamaps(int x, int y, int w, int h)
        {
            var r = new float[h, w, alphamapLayers];
            for (int i = 0; i < h; i++)
                for (int j = 0; j < w; j++)
                    for (int k = 0; k < alphamapLayers; k++)
                        r[i, j, k] = _alpha[y + i, x + j, k];
            return r;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
