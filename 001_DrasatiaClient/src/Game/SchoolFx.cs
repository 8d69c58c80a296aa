/*
 * Builds short-lived particle, light and line effects tinted by spell school. A lazily built 64x64
 * radial dot texture feeds two cached URP particle materials, one additive and one alpha-blended,
 * which the particle and line effects share. Emit turns a Spec of tuning values into a one-shot
 * burst that destroys itself. The public helpers combine such bursts with Flash lights, and
 * GroundBlast also calls Impact four times. Fly and Flash attach private MonoBehaviours that move
 * or fade their object each frame and then destroy it.
 */
using System;
using Drasatia.Sim;
using UnityEngine;

namespace Drasatia.Client.Game;

public static class SchoolFx
{
    /// <summary>
    /// Filled by Mat on first request and reused afterwards: _soft holds the additive material and
    /// _softAlpha the alpha-blended one.
    /// </summary>
    static Material _soft;
    static Material _softAlpha;
    static Texture2D _dot;

    /// <summary>
    /// Builds the shared soft-dot texture on the first call and returns the cached instance after
    /// that.
    /// </summary>
    public static Texture2D Dot()
    {
        if (_dot != null) return _dot;
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "fx_dot" };
        _dot = t;
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // d is the pixel centre's distance from the texture centre, in units of the
                // 32-pixel radius: 0 in the middle, 1 on the edge circle, about 1.4 in the
                // corners.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32, 32)) / 32f;
                // Alpha is (1-d) squared, clamped to zero outside the circle. A pixel halfway out
                // (d=0.5) gets 0.25, which gives a soft falloff rather than a linear cone.
                float a = Mathf.Clamp01(1f - d);
                t.SetPixel(x, y, new Color(1, 1, 1, a * a));
            }
        // The SetPixel changes reach the GPU only after Apply.
        t.Apply();
        return t;
    }

    /// <summary>
    /// Returns the cached additive or alpha-blended material, creating it on first request. Both
    /// blend with SrcAlpha as source. The additive one adds onto the frame (DstBlend One), while
    /// the other mixes with it (OneMinusSrcAlpha).
    /// </summary>
    static Material Mat(bool additive)
    {
        if (additive && _soft != null) return _soft;
        if (!additive && _softAlpha != null) return _softAlpha;
        // A transparent surface so the shader writes its own alpha: with an opaque
        // surface the URP unlit output alpha is forced to 1 and only the RGB
        // additivity survives - the smooth gradient dot would render as a solid
        // square and the whole effect (trail, bursts) reads as garbled.
        var m = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
        m.SetTexture("_BaseMap", Dot());
        m.SetFloat("_Surface", 1f);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.SetOverrideTag("RenderType", "Transparent");
        // The queue sits 100 past the standard transparent queue, so these effects draw after
        // ordinary transparent objects.
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 100;
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)(additive ? UnityEngine.Rendering.BlendMode.One : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
        // Depth writes are off, so overlapping soft particles don't cut holes in each other.
        m.SetInt("_ZWrite", 0);
        // _Blend follows the same additive flag as DstBlend.
        m.SetFloat("_Blend", additive ? 2f : 0f);
        if (additive) _soft = m; else _softAlpha = m;
        return m;
    }

    /// <summary>
    /// Creates a one-shot burst from a Spec. Each start value is random between a fraction of the
    /// Spec value and the value itself. All particles leave in one burst at time zero, and the
    /// object is destroyed after the longest lifetime. Example: life 0.6 gives lifetimes of 0.33 to
    /// 0.6 s and destruction at 1.2 s.
    /// </summary>
    static ParticleSystem Emit(Vector3 pos, Spec s)
    {
        var go = new GameObject("fx");
        go.transform.position = pos;
        var ps = go.AddComponent<ParticleSystem>();
        // A freshly added system may already be playing. Stopping and clearing it first lets
        // settings such as duration be changed before the explicit Play below.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var m = ps.main;
        m.duration = 0.2f; m.loop = false;
        m.startLifetime = new ParticleSystem.MinMaxCurve(s.life * 0.55f, s.life);
        m.startSpeed = new ParticleSystem.MinMaxCurve(s.speed * 0.35f, s.speed);
        m.startSize = new ParticleSystem.MinMaxCurve(s.size * 0.5f, s.size);
        m.startColor = new ParticleSystem.MinMaxGradient(s.a, s.b);
        // A negative modifier makes particles rise (Fire embers use -0.6), and a positive one
        // makes them fall.
        m.gravityModifier = s.gravity;
        // World space keeps emitted particles where they were born.
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        // With no rate emission and a single burst at t=0, the system emits exactly s.count
        // particles at once.
        var em = ps.emission; em.rateOverTime = 0; em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)s.count) });
        var sh = ps.shape;
        sh.shapeType = s.upward ? ParticleSystemShapeType.Cone : ParticleSystemShapeType.Sphere;
        // The radius is floored at 0.05, so a zero or negative Spec radius still gives a small
        // emission volume.
        sh.radius = Mathf.Max(0.05f, s.radius);
        // Rotating the cone -90° about X aims its emission straight up instead of along the
        // local Z axis.
        if (s.upward) sh.rotation = new Vector3(-90f, 0, 0);
        var col = ps.colorOverLifetime; col.enabled = true;
        var g = new Gradient();
        // Alpha fades from 1 to 0.8 at 40% of life, then to 0 at death. The white color keys leave
        // the start color unchanged.
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var sz = ps.sizeOverLifetime; sz.enabled = true;
        // The size multiplier eases from 1 to 0.3 for additive sparks, which shrink, or to 1.8 for
        // alpha smoke, which spreads.
        sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 1, 1, s.additive ? 0.3f : 1.8f));
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = Mat(s.additive);
        // Stretch mode lengthens particles along their velocity, for shards and streaks.
        if (s.stretch) { r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.08f; r.lengthScale = 2.5f; }
        ps.Play();
        // Destroys the object 0.6 s after the longest possible particle lifetime.
        UnityEngine.Object.Destroy(go, s.life + 0.6f);
        return ps;
    }
    /// <summary>
    /// Packs loose arguments into a Spec for Emit. a and b bound the random start color, and
    /// additive defaults to true.
    /// </summary>
    public static ParticleSystem Burst(Vector3 pos, int count, float speed, float size, float life, float gravity, float radius, Color a, Color b, bool additive = true, bool stretch = false, bool upward = false)
        => Emit(pos, new Spec { count = count, speed = speed, size = size, life = life, gravity = gravity, radius = radius, a = a, b = b, additive = additive, stretch = stretch, upward = upward });

    /// <summary>A traveling projectile: a comet of school color flying to the target, then the caller's payload.</summary>
    public static GameObject Fly(Vector3 from, Vector3 to, float seconds, Color c, float size, Action arrive)
    {
        // Returns at once. FxMover moves the object and invokes arrive on the frame it reaches the
        // target.
        var go = new GameObject("fx_fly") { transform = { position = from } };
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var m = ps.main;
        m.startLifetime = 0.5f; m.startSpeed = 0.3f;
        m.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
        // Start colors range from c lightened 40% toward white to c itself.
        m.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(c, Color.white, 0.4f), c);
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        // Continuous emission at 120 per second in world space leaves a trail behind the moving
        // object, each particle lasting 0.5 s.
        var em = ps.emission; em.rateOverTime = 120;
        var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = size * 0.3f;
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(true);
        ps.Play();
        // The point light travels with the comet and goes away when the object is destroyed.
        var l = go.AddComponent<Light>();
        l.type = LightType.Point; l.color = c; l.range = 8f; l.intensity = 4f;
        var mover = go.AddComponent<FxMover>(); mover.from = from; mover.to = to; mover.seconds = seconds; mover.arrive = arrive;
        return go;
    }

    /// <summary>
    /// Spawns a point light that FadeLight dims to zero over life seconds and then destroys.
    /// </summary>
    public static void Flash(Vector3 pos, Color c, float range = 6f, float intensity = 4f, float life = 0.25f)
    {
        var go = new GameObject("fx_flash") { transform = { position = pos } };
        var l = go.AddComponent<Light>();
        l.type = LightType.Point; l.color = c; l.range = range; l.intensity = intensity;
        go.AddComponent<FadeLight>().life = life;
    }

    /// <summary>
    /// Tuning for one Emit burst. speed, size and life are the upper ends of random ranges, gravity
    /// is the gravity modifier, and radius is the emission shape radius.
    /// </summary>
    struct Spec
    {
        public int count; public float speed, size, life, gravity, radius;
        public Color a, b; public bool additive, stretch, upward;
    }

    /// <summary>Impact combining a spark burst and a smoke puff, both in the school's mood.</summary>
    public static void Impact(Vector3 pos, School school, float scale = 1f)
    {
        // scale multiplies counts and most speeds, sizes and radii. Counts are truncated, so at
        // scale 0.7 Fire gets int(15.4)=15 embers. Only Fire, Lightning and Holy add a Flash.
        Color c = SkillVisuals.ColorOf(school);
        switch (school)
        {
            case School.Fire: // embers + dark smoke
                Emit(pos, new Spec { count = (int)(22 * scale), speed = 2.2f * scale, size = 0.35f * scale, life = 0.6f, gravity = -0.6f, radius = 0.2f * scale, a = new Color(1, 0.85f, 0.3f), b = new Color(1, 0.3f, 0.05f), additive = true });
                // The smoke starts 0.3 higher and uses the alpha-blended material, so its dark
                // colors can darken the scene; additive blending could only brighten.
                Emit(pos + Vector3.up * 0.3f, new Spec { count = (int)(8 * scale), speed = 0.8f, size = 0.6f * scale, life = 1.1f, gravity = -0.15f, radius = 0.25f * scale, a = new Color(0.15f, 0.12f, 0.1f, 0.6f), b = new Color(0.25f, 0.2f, 0.18f, 0.4f), additive = false });
                Flash(pos, c, 5 * scale, 3f);
                break;
            case School.Frost: // ice shards + pale vapor
                Emit(pos, new Spec { count = (int)(18 * scale), speed = 4f * scale, size = 0.12f, life = 0.45f, gravity = 0.8f, radius = 0.15f, a = new Color(0.85f, 0.95f, 1), b = c, additive = true, stretch = true });
                Emit(pos, new Spec { count = (int)(10 * scale), speed = 0.6f, size = 0.45f * scale, life = 0.8f, gravity = 0f, radius = 0.3f * scale, a = new Color(0.7f, 0.85f, 1, 0.5f), b = new Color(0.9f, 0.95f, 1, 0.3f), additive = false });
                break;
            case School.Lightning: // crackle
                Emit(pos, new Spec { count = (int)(16 * scale), speed = 6f * scale, size = 0.08f, life = 0.25f, gravity = 0f, radius = 0.1f, a = Color.white, b = c, additive = true, stretch = true });
                Flash(pos, c, 7 * scale, 5f, 0.15f);
                break;
            case School.Holy: // golden rise
                // Starts 0.6 below the hit point with an upward cone, so the golden sparks rise
                // through it.
                Emit(pos - Vector3.up * 0.6f, new Spec { count = (int)(24 * scale), speed = 3f, size = 0.25f, life = 0.8f, gravity = -0.3f, radius = 0.35f * scale, a = new Color(1, 0.95f, 0.7f), b = c, additive = true, upward = true });
                Flash(pos, c, 5, 3f, 0.35f);
                break;
            case School.Shadow: // void wisps
                Emit(pos, new Spec { count = (int)(16 * scale), speed = 1.4f * scale, size = 0.5f * scale, life = 0.8f, gravity = -0.1f, radius = 0.35f * scale, a = new Color(0.15f, 0.05f, 0.2f, 0.75f), b = new Color(0.35f, 0.12f, 0.5f, 0.6f), additive = false });
                Emit(pos, new Spec { count = (int)(10 * scale), speed = 2f, size = 0.15f, life = 0.5f, gravity = 0f, radius = 0.2f, a = c, b = new Color(0.8f, 0.4f, 1), additive = true });
                break;
            case School.Nature: // a green drift
                Emit(pos, new Spec { count = (int)(14 * scale), speed = 2.2f, size = 0.16f, life = 0.7f, gravity = 1.2f, radius = 0.2f, a = new Color(0.5f, 1, 0.3f), b = new Color(0.2f, 0.6f, 0.1f), additive = true });
                break;
            // Any school without its own case, Physical and Arcane among them, gets pale stretched
            // sparks and a faint dust puff.
            default: // physical/arcane: pale dust + sparks
                Emit(pos, new Spec { count = (int)(12 * scale), speed = 5f, size = 0.07f, life = 0.3f, gravity = 0.6f, radius = 0.1f, a = new Color(1, 0.95f, 0.8f), b = new Color(1, 0.75f, 0.4f), additive = true, stretch = true });
                Emit(pos - Vector3.up * 0.4f, new Spec { count = (int)(5 * scale), speed = 0.6f, size = 0.4f, life = 0.7f, gravity = -0.05f, radius = 0.2f, a = new Color(0.5f, 0.45f, 0.4f, 0.35f), b = new Color(0.6f, 0.55f, 0.5f, 0.25f), additive = false });
                break;
        }
    }

    /// <summary>Ground blast: shock ring, debris that falls back, smoke column, flash - sized by the AoE.</summary>
    public static void GroundBlast(Vector3 pos, School school, float radius)
    {
        // The ring radius is floored at 1, and debris count and speed grow with radius. Radius 3
        // gives 30+30=60 particles at speeds up to 4.2.
        Color c = SkillVisuals.ColorOf(school);
        Fx.Ring(pos, c, Mathf.Max(1f, radius), 0.5f);
        Emit(pos, new Spec { count = (int)(30 + radius * 10), speed = radius * 1.4f, size = 0.3f, life = 0.7f,
            gravity = school == School.Fire ? -0.4f : 0.5f, radius = radius * 0.6f, a = Color.Lerp(c, Color.white, 0.4f), b = c,
            additive = school != School.Shadow, upward = true });
        // Four smaller impacts at scale 0.7, at random points within 70% of the radius and 0.3
        // above the ground.
        for (int i = 0; i < 4; i++)
        {
            Vector2 o = UnityEngine.Random.insideUnitCircle * radius * 0.7f;
            Impact(pos + new Vector3(o.x, 0.3f, o.y), school, 0.7f);
        }
        // The flash range scales with the blast, so radius 3 lights 7.5 units.
        Flash(pos + Vector3.up, c, radius * 2.5f, 5f, 0.4f);
    }

    /// <summary>Instant line effect between two points (Arc/beam style): a jittered bolt that lingers briefly.</summary>
    public static void Bolt(Vector3 from, Vector3 to, Color c, float life = 0.18f)
    {
        // Draws a 10-point line, removes it after life seconds, and flashes at the target for the
        // same time.
        var go = new GameObject("fx_bolt");
        var lr = go.AddComponent<LineRenderer>();
        const int n = 10;
        lr.positionCount = n;
        for (int i = 0; i < n; i++)
        {
            // t runs from 0 to 1 across the points (i=9 gives 1), so the ends sit exactly on from
            // and to.
            float t = i / (float)(n - 1);
            Vector3 p = Vector3.Lerp(from, to, t);
            // Only interior points get up to 0.35 units of random offset, so both endpoints stay
            // fixed.
            if (i > 0 && i < n - 1) p += UnityEngine.Random.insideUnitSphere * 0.35f;
            lr.SetPosition(i, p);
        }
        lr.startWidth = 0.12f; lr.endWidth = 0.05f;
        lr.sharedMaterial = Mat(true);
        lr.startColor = Color.white; lr.endColor = c;
        UnityEngine.Object.Destroy(go, life);
        Flash(to, c, 6, 4f, life);
    }

    /// <summary>Cast-time buildup: school motes gathering at the caster's hand.</summary>
    public static void CastGlow(Vector3 handPos, School school)
    {
        Color c = SkillVisuals.ColorOf(school);
        // Fixed-size burst of 10 motes, shaded from the school color to white, drifting slightly
        // upward.
        Emit(handPos, new Spec { count = 10, speed = 0.8f, size = 0.22f, life = 0.45f, gravity = -0.2f, radius = 0.12f, a = c, b = Color.white, additive = true });
    }

    // ---- Movers -------------------------------------------------------------
    sealed class FxMover : MonoBehaviour
    {
        public Vector3 from, to;
        public float seconds = 0.5f;
        public Action arrive;
        /// <summary>
        /// Seconds elapsed since the mover started.
        /// </summary>
        float _t;
        void Update()
        {
            _t += Time.deltaTime;
            // k is progress from 0 to 1. Squaring it makes the comet start slow and speed up, so
            // at half the time it has covered a quarter of the way.
            float k = Mathf.Clamp01(_t / seconds);
            transform.position = Vector3.Lerp(from, to, k * k); // accelerating
            if (k >= 1f)
            {
                // arrive is cleared and the component disabled, so the payload runs only once.
                arrive?.Invoke();
                arrive = null;
                // Emission stops, but trail particles already emitted keep fading for the 0.6 s
                // before the object goes.
                var ps = GetComponent<ParticleSystem>();
                if (ps != null) ps.Stop();
                UnityEngine.Object.Destroy(gameObject, 0.6f);
                enabled = false;
            }
        }
    }
    /// <summary>
    /// Dims the light linearly from its starting intensity to zero over life seconds, so it is at
    /// 50% at half life.
    /// </summary>
    sealed class FadeLight : MonoBehaviour
    {
        public float life = 0.25f;
        float _t, _start;
        Light _l;
        /// <summary>
        /// Reads the light on its own object. Flash sets the intensity before adding this
        /// component, so Start captures that value.
        /// </summary>
        void Start() { _l = GetComponent<Light>(); _start = _l.intensity; }
        void Update()
        {
            _t += Time.deltaTime;
            _l.intensity = _start * Mathf.Clamp01(1f - _t / life);
            // Destroying the whole object removes the light with it.
            if (_t >= life) UnityEngine.Object.Destroy(gameObject);
        }
    }
}
