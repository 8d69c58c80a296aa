/*
 * Flickers a light by driving its intensity and a tiny offset of its own position from
 * per-instance Perlin noise.
 */
using UnityEngine;

namespace Drasatia.Client.World
{
    /// <summary>Unruhiges Licht für offenes Feuer; bewegt auch den Docht leicht.</summary>
    [RequireComponent(typeof(Light))]
    public sealed class CandleFlicker : MonoBehaviour
    {
        public float baseIntensity = 1.2f;
        public float amount = 0.35f;
        public float speed = 7f;

        Light _light;
        Vector3 _origin;
        float _seed;

        void Awake()
        {
            _light = GetComponent<Light>();
            _origin = transform.localPosition;
            _seed = Random.value * 100f;
        }

        void Update()
        {
            var t = Time.time * speed + _seed;
            // Noise is mapped to about -1..1, so with the defaults intensity swings roughly
            // between 0.78 and 1.62, and the position moves at most about 0.01 on x and z.
            var n = Mathf.PerlinNoise(t, _seed) * 2f - 1f;
            _light.intensity = baseIntensity * (1f + amount * n);
            transform.localPosition = _origin + new Vector3(
                Mathf.PerlinNoise(_seed, t) - 0.5f, 0f,
                Mathf.PerlinNoise(t, t) - 0.5f) * 0.02f;
        }
    }
}
