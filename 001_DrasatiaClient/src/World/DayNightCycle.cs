using System.Collections.Generic;
using UnityEngine;

namespace Drasatia.Client.World
{
    /// <summary>
    /// Eine kontinuierliche Zeitachse treibt Sonne, Himmelston, Nebel und Umgebungslicht
    /// an; die Kurven greifen ineinander (Sonnenhöhe, Sonnenfarbe, Nebel, Umgebung), nie
    /// einzeln — so bleibt es ein Tag. Warme Töne tragen den Tick, Nacht hebt die Lampen.
    /// </summary>
    public sealed class DayNightCycle : MonoBehaviour
    {
        /// <summary>0..1: 0 Mitternacht, 0,25 Morgen, 0,5 Mittag, 0,75 Abend.</summary>
        [Range(0f, 1f)] public float timeOfDay = 0.62f;

        /// <summary>Sekunden einer Reise zurück nach Mitternacht.</summary>
        public float dayLengthSeconds = 1440f;

        /// <summary>
        /// When false, time stands still but Apply still runs every frame, so edited values still
        /// take effect.
        /// </summary>
        public bool running = true;

        public Light sun;
        public Material skyDay;
        public Material skyDusk;

        public Color fogTint = Color.white;
        public Color ambientTint = Color.white;
        public float sunScale = 1f;

        /// <summary>
        /// In play mode these are copies, so setting _Exposure never changes the material assets.
        /// </summary>
        Material _skyDayRun;
        Material _skyDuskRun;

        //           Nacht     Morgen    Mittag    Abend     Nacht
        static readonly float[] Keys = { 0f, 0.25f, 0.5f, 0.75f, 1f };

        static readonly Color[] SunColor =
        {
            new Color(0.40f, 0.50f, 0.90f), new Color(1.00f, 0.62f, 0.40f),
            new Color(1.00f, 0.93f, 0.80f), new Color(1.00f, 0.62f, 0.38f),
            new Color(0.40f, 0.50f, 0.90f)
        };

        /// <summary>
        /// Every curve has one value per entry in Keys and must keep the same length; index 4
        /// repeats index 0 so midnight joins up.
        /// </summary>
        static readonly float[] SunIntensity = { 0.28f, 1.25f, 2.10f, 1.35f, 0.28f };

        static readonly Color[] AmbSky =
        {
            new Color(0.24f, 0.27f, 0.42f), new Color(0.62f, 0.60f, 0.68f),
            new Color(0.74f, 0.78f, 0.88f), new Color(0.64f, 0.56f, 0.64f),
            new Color(0.24f, 0.27f, 0.42f)
        };

        static readonly Color[] AmbEquator =
        {
            new Color(0.15f, 0.16f, 0.25f), new Color(0.56f, 0.48f, 0.44f),
            new Color(0.64f, 0.60f, 0.54f), new Color(0.56f, 0.44f, 0.40f),
            new Color(0.15f, 0.16f, 0.25f)
        };

        static readonly Color[] Fog =
        {
            new Color(0.08f, 0.09f, 0.16f), new Color(0.70f, 0.60f, 0.62f),
            new Color(0.66f, 0.74f, 0.86f), new Color(0.62f, 0.46f, 0.48f),
            new Color(0.08f, 0.09f, 0.16f)
        };

        static readonly float[] SkyExposure = { 0.28f, 0.9f, 1f, 0.95f, 0.28f };
        static readonly float[] LampBoost = { 2.6f, 1f, 0.45f, 1.3f, 2.6f };

        readonly List<(Light light, float baseIntensity)> _lamps = new List<(Light, float)>();

        /// <summary>
        /// Night is a wider window than the dusk sky switch in Apply (before 0.3 or after 0.7).
        /// </summary>
        public bool IsNight => timeOfDay < 0.22f || timeOfDay > 0.8f;

        void Start()
        {
            Init();
        }

        /// <summary>Vom Level-Bau aufzurufen, wenn Himmel und Sonne gewechselt haben.</summary>
        public void Init()
        {
            // Records each point and spot light's intensity as set in the scene, because the boost
            // scales that value, not the last boosted one. Lights added later are only picked up
            // after Init runs again. Lamps already boosted get their base back first.
            foreach (var (light, baseIntensity) in _lamps)
                if (light != null) light.intensity = baseIntensity;
            _lamps.Clear();
            foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l.type == LightType.Point || l.type == LightType.Spot)
                {
                    _lamps.Add((l, l.intensity));
                }
            }

            // Die Kopien eines früheren Init werden nicht mehr gebraucht.
            if (Application.isPlaying && _skyDayRun != null) Destroy(_skyDayRun);
            if (Application.isPlaying && _skyDuskRun != null) Destroy(_skyDuskRun);
            _skyDayRun = skyDay != null ? (Application.isPlaying ? new Material(skyDay) : skyDay) : null;
            _skyDuskRun = skyDusk != null ? (Application.isPlaying ? new Material(skyDusk) : skyDusk) : null;

            Apply();
        }

        void Update()
        {
            if (running && dayLengthSeconds > 0f)
            {
                // Wraps into 0..1. With 1440 s per day, one second moves the clock by about
                // 0.0007.
                timeOfDay = Mathf.Repeat(timeOfDay + Time.deltaTime / dayLengthSeconds, 1f);
            }
            Apply();
        }

        public void Apply()
        {
            var t = timeOfDay;
            int i = 0;
            // Finds the segment that holds t. Example: t = 0.62 gives i = 2 (noon to evening) and
            // f = 0.48.
            while (i < Keys.Length - 2 && t > Keys[i + 1])
            {
                i++;
            }
            var f = Mathf.InverseLerp(Keys[i], Keys[i + 1], t);

            // The lambdas capture f itself, not its current value, so they use the smoothed f from
            // the next line.
            System.Func<Color[], Color> C = a => Color.Lerp(a[i], a[i + 1], f);
            System.Func<float[], float> F = a => Mathf.Lerp(a[i], a[i + 1], f);

            f = f * f * (3f - 2f * f); // smooth-step

            if (sun != null)
            {
                var alt = Mathf.Sin((t - 0.25f) * Mathf.PI * 2f) * 62f;
                // Above 6° the sun keeps its real height. Otherwise the light is held at 6°, and
                // deep below the horizon at 38°, so it never shines flat along the ground.
                var sAlt = alt > 6f ? alt : (alt < -6f ? 38f : 6f); // nie im Horizont
                // Yaw sweeps 160° across the day and is -35° at noon.
                sun.transform.rotation = Quaternion.Euler(Mathf.Max(6f, sAlt), -35f + (t - 0.5f) * 160f, 0f);
                sun.color = C(SunColor);
                sun.intensity = F(SunIntensity) * sunScale;
            }

            RenderSettings.ambientSkyColor = C(AmbSky) * ambientTint;
            RenderSettings.ambientEquatorColor = C(AmbEquator) * ambientTint;
            // Ground ambient uses the equator colour at 45%.
            RenderSettings.ambientGroundColor = C(AmbEquator) * ambientTint * 0.45f;
            RenderSettings.fogColor = C(Fog) * fogTint;

            var sky = (t < 0.3f || t > 0.7f) ? _skyDuskRun : _skyDayRun;
            if (sky != null)
            {
                // The skybox is only assigned when it changes, to avoid resetting it every frame.
                if (RenderSettings.skybox != sky)
                {
                    RenderSettings.skybox = sky;
                }
                sky.SetFloat("_Exposure", F(SkyExposure));
            }

            // Lamps are brightest at night (×2.6) and dimmest at noon (×0.45).
            var boost = F(LampBoost);
            foreach (var (light, baseIntensity) in _lamps)
            {
                if (light != null)
                {
                    light.intensity = baseIntensity * boost;
                }
            }
        }
    }
}
