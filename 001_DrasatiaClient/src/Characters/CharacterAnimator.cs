using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Drasatia.Client.Characters
{
    /// <summary>
    /// The character animation graph: two looping slots that crossfade against
    /// each other, and one one-shot slot that layers over the top of the loop
    /// and blends back out when it finishes. No Animator controller, no state
    /// machine - every behaviour decides each frame what should be playing.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public sealed class CharacterAnimator : MonoBehaviour
    {
        // Mixer inputs 0 and 1 are the cross-fading loops, input 2 the one-shot.
        private const int ActionInput = 2;
        /// <summary>
        /// The mixer has three inputs, matching the two loop slots plus ActionInput.
        /// </summary>
        private const int InputCount = 3;

        /// <summary>Idle-to-run crossfade, seconds.</summary>
        public float loopFade = 0.2f;
        /// <summary>One-shot blend time, seconds.</summary>
        public float actionFade = 0.12f;

        private readonly AnimationClipPlayable[] _loops = new AnimationClipPlayable[2];
        private readonly AnimationClip[] _loopClips = new AnimationClip[2];
        private PlayableGraph _graph;
        private AnimationMixerPlayable _mixer;
        private int _active;
        /// <summary>
        /// 1 means the active loop is fully faded in and the other slot has weight 0.
        /// </summary>
        private float _loopBlend = 1f;

        private AnimationClipPlayable _action;
        private AnimationClip _actionClip;
        private float _actionWeight;
        private float _actionTime;
        private float _actionLength;
        private bool _hold;
        private bool _ready;

        /// <summary>True while a one-shot is still on screen.</summary>
        public bool IsActing => _actionClip != null && (_hold || _actionTime < _actionLength);
        /// <summary>The clip the loop slot is showing.</summary>
        public AnimationClip CurrentLoop => _loopClips[_active];

        private void Init()
        {
            // Called from every public entry point, so the graph is built on first use and only
            // once.
            if (_ready) return;

            var animator = GetComponent<Animator>();
            animator.applyRootMotion = false; // the sim owns position, not the clip
            // A PlayableGraph is not collected with the object; OnDestroy must destroy it.
            _graph = PlayableGraph.Create(name + "_anim");
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            _mixer = AnimationMixerPlayable.Create(_graph, InputCount);
            var output = AnimationPlayableOutput.Create(_graph, "out", animator);
            output.SetSourcePlayable(_mixer);
            _graph.Play();
            _ready = true;
        }

        private void OnDestroy()
        {
            if (_graph.IsValid()) _graph.Destroy();
        }

        /// <summary>Selects the perpetual clip; calling again with the same clip just adjusts speed.</summary>
        public void SetLoop(AnimationClip clip, float speed = 1f)
        {
            if (clip == null) return;
            Init();

            // Re-requesting the playing clip keeps its time, so Update can call this every frame
            // without restarting the loop.
            if (_loopClips[_active] == clip)
            {
                _loops[_active].SetSpeed(speed);
                return;
            }

            // The new clip goes into the inactive slot, replacing whatever faded out there, and
            // the old active clip becomes the fade-out side.
            int next = 1 - _active;
            if (_loops[next].IsValid())
            {
                _graph.Disconnect(_mixer, next);
                _loops[next].Destroy();
            }

            _loops[next] = AnimationClipPlayable.Create(_graph, clip);
            _loops[next].SetApplyFootIK(true);
            _loops[next].SetSpeed(speed);
            _graph.Connect(_loops[next], 0, _mixer, next);
            _loopClips[next] = clip;
            _active = next;
            // With nothing to fade from, as on the first call, the new loop starts at full weight
            // instead of blending in from a T-pose.
            _loopBlend = _loopClips[1 - next] == null ? 1f : 0f;
        }

        /// <summary>Plays a one-shot over the loop.</summary>
        public void PlayAction(AnimationClip clip, float speed = 1f, bool hold = false)
        {
            if (clip == null) return;
            Init();

            // Only one one-shot exists at a time; a new one cuts the previous one off immediately.
            if (_action.IsValid())
            {
                _graph.Disconnect(_mixer, ActionInput);
                _action.Destroy();
            }

            _action = AnimationClipPlayable.Create(_graph, clip);
            _action.SetApplyFootIK(true);
            _action.SetSpeed(speed);
            _action.SetTime(0);
            _graph.Connect(_action, 0, _mixer, ActionInput);
            _actionClip = clip;
            _actionTime = 0;
            // Length is measured in real seconds: a 1 s clip at speed 2 lasts 0.5 s. The floor
            // keeps speed 0 from dividing by zero.
            _actionLength = clip.length / Mathf.Max(0.01f, speed);
            _hold = hold;
            if (hold) _action.SetDuration(clip.length); // hold the end pose instead of looping
        }

        /// <summary>Fades the current one-shot out.</summary>
        public void StopAction()
        {
            _hold = false;
            // Setting time to the end starts the fade-out on the next Update rather than cutting
            // the pose.
            _actionTime = _actionLength;
        }

        /// <summary>Advances blend weights every frame.</summary>
        private void Update()
        {
            if (!_ready) return;
            float dt = Time.deltaTime;

            _loopBlend = Mathf.MoveTowards(_loopBlend, 1f, dt / Mathf.Max(0.01f, loopFade));

            if (_actionClip != null)
            {
                _actionTime += dt;
                // The fade-out starts actionFade before the end, so the weight reaches 0 as the
                // clip finishes.
                bool fadingIn = _hold || _actionTime < _actionLength - actionFade;
                _actionWeight = Mathf.MoveTowards(_actionWeight,
                                                  fadingIn ? 1f : 0f,
                                                  dt / Mathf.Max(0.01f, actionFade));
                // Hold pose stops cycling
                if (_hold && _action.IsValid() && _action.GetTime() >= _actionClip.length)
                    _action.Pause();
                // Clearing the clip only after the weight hits 0 keeps IsActing true for the whole
                // blend.
                if (!fadingIn && _actionWeight <= 0f) _actionClip = null;
            }
            else
            {
                _actionWeight = 0f;
            }

            // Loop and action weights always sum to 1: the action takes its share off both loop
            // slots.
            float loops = 1f - _actionWeight;
            _mixer.SetInputWeight(_active, _loopBlend * loops);
            _mixer.SetInputWeight(1 - _active, (1f - _loopBlend) * loops);
            _mixer.SetInputWeight(ActionInput, _actionWeight);
        }

        /// <summary>Evaluates one frame with the loop at a chosen time.</summary>
        public void EvaluateNow(float time)
        {
            Init();
            if (_loops[_active].IsValid())
                _loops[_active].SetTime(time);
            // Evaluates immediately with the crossfade skipped, for one posed frame outside the
            // normal Update.
            _mixer.SetInputWeight(_active, 1f - _actionWeight);
            _mixer.SetInputWeight(1 - _active, 0f);
            _mixer.SetInputWeight(ActionInput, _actionWeight);
            _graph.Evaluate(0f);
        }

        /// <summary>Drives the action slot to a chosen time for one evaluation.</summary>
        public void PoseAction(AnimationClip clip, float time)
        {
            // PlayAction resets time to 0, so the chosen time must be set after it.
            PlayAction(clip, speed: 1f, hold: false);
            _action.SetTime(time);
            _actionWeight = 1f;
            EvaluateNow(0f);
        }
    }
}
