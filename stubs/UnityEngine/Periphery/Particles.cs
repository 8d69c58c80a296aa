// Stand-in for Unity: the particle system as a plain data holder. No particle is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystemRenderer : Renderer
    {
        public float lengthScale = 2f, velocityScale;
        public ParticleSystemRenderMode renderMode;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float mul, AnimationCurve c) { constantMin = constantMax = 0f; curveMultiplier = mul; curve = c; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c, c);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color a, Color b) { colorMin = a; colorMax = b; gradient = null; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c, c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient { gradient = g };
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        // Unity's modules are handles onto the system; here each module is one shared object.
        public class MainModule
        {
            public bool loop = true;
            public float duration = 5f;
            public int maxParticles = 1000;
            public MinMaxCurve gravityModifier, startLifetime = 5f, startSize = 1f, startSpeed = 5f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];
            /// <summary>
            /// Keeps the caller's array itself, so later writes to it show through; Unity copies
            /// the bursts into the system instead.
            /// </summary>
            public void SetBursts(Burst[] b) { bursts = b; }
        }

        public class ShapeModule
        {
            public float radius = 1f;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 position, rotation, scale = Vector3.one;
        }

        public class NoiseModule { public bool enabled; public MinMaxCurve frequency = 0.5f, strength = 1f; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }

        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve x, y, z;
            public ParticleSystemSimulationSpace space;
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();

        public void Play() { }
        public void Stop() { }
        /// <summary>
        /// Both Stop overloads ignore their arguments and do nothing. In Unity, Stop ends emission,
        /// and StopEmittingAndClear also removes the particles still alive.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior b) { }
    }
}
