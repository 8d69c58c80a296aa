// Stand-in for Unity: animation clips, the Animator and the playable graph. Nothing is posed; the graph only keeps its bookkeeping.
namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, Head, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftThumbProximal, LeftMiddleProximal, RightThumbProximal, RightMiddleProximal,
    }

    public class AnimationClip : Object
    {
        // Settable for the player's blank clips; Unity derives it from the keys.
        public float length { get; set; } = 1f;
        /// <summary>
        /// Does nothing, so the object keeps its pose; Unity's SampleAnimation poses it from the
        /// clip at the given time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class AnimationCurve
    {
        public float t0, v0, t1, v1;
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) =>
            new AnimationCurve { t0 = t0, v0 = v0, t1 = t1, v1 = v1 };
    }

    public class Animator : Behaviour
    {
        public bool applyRootMotion;
        // A humanoid body carries its bones as descendants named after HumanBodyBones.
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;
        public void Rebind() { }

        /// <summary>
        /// Found by a depth-first search for a descendant named after the bone, not through an
        /// avatar mapping as in Unity.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones b) => Find(transform, b.ToString());

        private static Transform Find(Transform t, string name)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                if (c.name == name) return c;
                var d = Find(c, name);
                if (d != null) return d;
            }
            return null;
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    // Shared state of a playable; the struct handles below point at it like Unity's handles do.
    public class PlayableNode
    {
        public bool valid = true, paused;
        public double time, speed = 1, duration = double.MaxValue;
        public float[] weights;
    }

    public interface IPlayable { PlayableNode Node { get; } }

    public struct PlayableGraph
    {
        private object _live;
        public static PlayableGraph Create(string name) => new PlayableGraph { _live = new object() };
        public bool IsValid() => _live != null;
        public void Destroy() { _live = null; }
        public void Play() { }
        public void SetTimeUpdateMode(DirectorUpdateMode m) { }
        /// <summary>
        /// Advances no time on any node; Unity's Evaluate steps the graph by dt.
        /// </summary>
        public void Evaluate(float dt) { }
        public bool Connect<U, V>(U source, int sourceOutput, V destination, int destinationInput)
            where U : struct, IPlayable where V : struct, IPlayable => true;
        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable { }
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U p) where U : struct, IPlayable => p.Node != null && p.Node.valid;
        public static void Destroy<U>(this U p) where U : struct, IPlayable { if (p.Node != null) p.Node.valid = false; }
        public static double GetTime<U>(this U p) where U : struct, IPlayable => p.Node.time;
        public static void SetTime<U>(this U p, double v) where U : struct, IPlayable => p.Node.time = v;
        public static void SetSpeed<U>(this U p, double v) where U : struct, IPlayable => p.Node.speed = v;
        public static void SetDuration<U>(this U p, double v) where U : struct, IPlayable => p.Node.duration = v;
        public static void Pause<U>(this U p) where U : struct, IPlayable => p.Node.paused = true;
        public static void SetInputWeight<U>(this U p, int input, float w) where U : struct, IPlayable => p.Node.weights[input] = w;
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U o, V p) where U : struct where V : struct, IPlayable { }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        public PlayableNode Node { get; private set; }
        public AnimationClip clip;
        public static AnimationClipPlayable Create(PlayableGraph g, AnimationClip c) =>
            new AnimationClipPlayable { Node = new PlayableNode { weights = new float[0] }, clip = c };
        public void SetApplyFootIK(bool v) { }
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        public PlayableNode Node { get; private set; }
        public static AnimationMixerPlayable Create(PlayableGraph g, int inputCount = 0) =>
            new AnimationMixerPlayable { Node = new PlayableNode { weights = new float[inputCount] } };
    }

    public struct AnimationPlayableOutput
    {
        public Animator target;
        public static AnimationPlayableOutput Create(PlayableGraph g, string name, Animator target) =>
            new AnimationPlayableOutput { target = target };
    }
}
