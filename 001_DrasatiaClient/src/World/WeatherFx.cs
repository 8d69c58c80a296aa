/*
 * Builds one particle system for the chosen weather kind as a child that follows the main camera.
 * Each frame it sets that system's emission and the scene fog from a storm value that swells and
 * fades once per cycle. Start remembers the scene's fog density, so each frame scales that base
 * rather than its own last result, and OnDestroy restores it. Kind None builds nothing and leaves
 * the fog alone.
 */
using UnityEngine;

namespace Drasatia.Client.World
{
    /// <summary>
    /// Fein um die Kamera gelegte Wetter-Partikel: Schnee, Regen, Sandsturm.
    /// </summary>
    public sealed class WeatherFx : MonoBehaviour
    {
        public enum Kind { None, Snow, Sandstorm, Rain, Blizzard }

        public Kind kind;

        /// <summary>0..1. Grundstärke; einmal je Zyklus rollt ein Sturm heran und verebbt.</summary>
        [Range(0f, 1f)] public float baseIntensity = 0.35f;
        public float cycleSeconds = 240f;
        /// <summary>
        /// Share of each cycle that the storm lasts: 0.35 of 240 seconds is an 84-second swell.
        /// </summary>
        public float stormShare = 0.35f;

        public Color tint = Color.white;

        ParticleSystem _ps;
        float _baseFog;
        Camera _cam;

        public float Storm { get; private set; }
        public float Intensity { get; private set; }

        void Start()
        {
            _baseFog = RenderSettings.fogDensity;
            if (kind != Kind.None)
            {
                _ps = Build();
            }
        }

        ParticleSystem Build()
        {
            var go = new GameObject("Weather_" + kind);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            // World space leaves particles where they were emitted, so the player moves through
            // the weather while the emitter box follows.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 6000;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;

            var noise = ps.noise;
            noise.enabled = true;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Material();

            // Snow drifts from a 60 by 60 box 14 above the camera under light gravity and noise.
            // Blizzard adds wind along +x and moves the box to -20 on x so the flakes cross the
            // view.
            if (kind == Kind.Snow || kind == Kind.Blizzard)
            {
                main.startLifetime = 9f;
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.09f, 0.22f);
                main.startColor = new Color(1f, 1f, 1f, 0.85f) * tint;
                main.gravityModifier = 0.12f;
                shape.scale = new Vector3(60f, 1f, 60f);
                shape.position = new Vector3(0f, 14f, 0f);
                noise.strength = 0.6f;
                noise.frequency = 0.3f;
                if (kind == Kind.Blizzard)
                {
                    var v = ps.velocityOverLifetime;
                    v.enabled = true;
                    v.space = ParticleSystemSimulationSpace.World;
                    v.x = new ParticleSystem.MinMaxCurve(6f, 11f);
                    v.y = new ParticleSystem.MinMaxCurve(-2.5f, -1.5f);
                    v.z = new ParticleSystem.MinMaxCurve(1f, 3f);
                    shape.position = new Vector3(-20f, 10f, 0f);
                    noise.strength = 1.4f;
                }
            }
            else if (kind == Kind.Rain)
            {
                // Rain falls at a set downward velocity of 14 to 18 rather than by gravity, and is
                // stretched along its motion into streaks.
                main.startLifetime = 1.4f;
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.04f);
                main.startColor = new Color(0.72f, 0.80f, 0.90f, 0.45f) * tint;
                main.gravityModifier = 0f;
                shape.scale = new Vector3(50f, 1f, 50f);
                shape.position = new Vector3(0f, 14f, 0f);
                var v = ps.velocityOverLifetime;
                v.enabled = true;
                v.space = ParticleSystemSimulationSpace.World;
                v.x = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
                v.y = new ParticleSystem.MinMaxCurve(-18f, -14f);
                v.z = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
                noise.enabled = false;
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = 0.06f;
                r.lengthScale = 1f;
            }
            else
            {
                // Only Sandstorm reaches here, since None never builds: a low, wide box of dust
                // blown hard along x.
                main.startLifetime = 4f;
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
                main.startColor = new Color(0.95f, 0.72f, 0.48f, 0.55f) * tint;
                main.gravityModifier = 0f;
                shape.scale = new Vector3(70f, 8f, 70f);
                shape.position = new Vector3(0f, 3f, 0f);
                var v = ps.velocityOverLifetime;
                v.enabled = true;
                v.space = ParticleSystemSimulationSpace.World;
                v.x = new ParticleSystem.MinMaxCurve(9f, 14f);
                v.y = new ParticleSystem.MinMaxCurve(-0.5f, 0.8f);
                v.z = new ParticleSystem.MinMaxCurve(2f, 4f);
                noise.strength = 1.2f;
                noise.frequency = 0.5f;
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = 0.04f;
                r.lengthScale = 2f;
            }

            ps.Play();
            return ps;
        }

        static Material _mat;

        static Material Material()
        {
            if (_mat != null)
            {
                return _mat;
            }
            _mat = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
            _mat.SetTexture("_BaseMap", Client.Game.SchoolFx.Dot());
            _mat.SetFloat("_Surface", 1f);
            _mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _mat.SetOverrideTag("RenderType", "Transparent");
            // The transparent surface, blend modes and disabled depth writes are set by hand on
            // the URP particle shader; the material is made once and shared by every instance.
            _mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 50;
            _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _mat.SetInt("_ZWrite", 0);
            return _mat;
        }

        /// <summary>Sturmstärke 0..1: rollt je Zyklus einmal heran und wieder ab.</summary>
        public static float StormAt(float time, float cycle, float share)
        {
            if (cycle <= 0f || share <= 0f)
            {
                return 0f;
            }
            // With cycle 240 and share 0.35, time 42 gives pos 0.175, halfway through the window,
            // so sin(π/2) = 1 is the peak; from pos 0.35 to 1 the storm is 0.
            var pos = Mathf.Repeat(time / cycle, 1f);
            if (pos > share)
            {
                return 0f;
            }
            return Mathf.Sin(pos / share * Mathf.PI);
        }

        void LateUpdate()
        {
            if (kind == Kind.None)
            {
                return;
            }
            // The camera is looked up again while missing, so one that appears after Start is
            // still found.
            if (_cam == null)
            {
                _cam = Camera.main;
            }
            if (_cam != null)
            {
                transform.position = _cam.transform.position; // folgt der Kamera
            }

            // The 0.6-cycle offset makes the clock start at pos 0.6, so with a 240-second cycle
            // the first storm begins 96 seconds in.
            Storm = StormAt(Time.time + cycleSeconds * 0.6f, cycleSeconds, stormShare);
            // Base 0.35 with storm 0.5 gives 0.35 + 0.65 × 0.5 = 0.675.
            Intensity = Mathf.Clamp01(baseIntensity + (1f - baseIntensity) * Storm);
            if (_ps != null)
            {
                var em = _ps.emission;
                // Sandstorm emission follows the storm alone and stops between storms. The other
                // kinds keep a calm rate: snow at base 0.35 gives 900 × 0.35 = 315 particles per
                // second.
                var cap = kind == Kind.Snow ? 900f : (kind == Kind.Blizzard ? 2200f
                    : (kind == Kind.Rain ? 2600f : 1400f));
                em.rateOverTime = kind == Kind.Sandstorm ? cap * Storm : cap * Intensity;
            }

            // At full storm, a blizzard or sandstorm multiplies the base fog by 4.5, and snow or
            // rain by 2.2.
            var extra = kind == Kind.Sandstorm || kind == Kind.Blizzard ? 3.5f * Storm : 1.2f * Storm;
            RenderSettings.fogDensity = _baseFog * (1f + extra);
        }

        void OnDestroy()
        {
            // A zero base fog stays zero under the scaling, so there is nothing to restore.
            if (_baseFog > 0)
            {
                RenderSettings.fogDensity = _baseFog;
            }
        }
    }
}
