using UnityEngine;
using UnityEngine.AI;
using Drasatia.Client.Characters;
using Drasatia.Sim.Combat;

namespace Drasatia.Client.Game
{
    // ONE view for every combatant - player, monster or boss - configured
    // by data.
    /// <summary>Visual + steering for one world unit (player, monster or boss).</summary>
    public sealed class UnitView : MonoBehaviour
    {
        /// <summary>The combat unit this view renders.</summary>
        public Unit Unit { get; private set; }

        /// <summary>The agent that steers this unit.</summary>
        public NavMeshAgent Agent { get; private set; }

        /// <summary>The animation graph on the attached figure.</summary>
        public CharacterAnimator Anim { get; private set; }

        /// <summary>The monster brain driving this unit, if any.</summary>
        public MonsterBrain Brain { get; set; }

        /// <summary>Overrides the default run loop while a cinematic holds this unit hostage.</summary>
        public AnimationClip LoopOverride;

        private AnimationClip _idle;
        private AnimationClip _walk;
        private AnimationClip _run;
        private AnimationClip _death;
        private AnimationClip _hit;

        /// <summary>Capsule height used for agent sizing and targeting.</summary>
        public float Height { get; private set; } = 1.8f;

        /// <summary>Attaches a figure and clips and sizes the agent.</summary>
        public void Init(Unit unit, GameObject figure, CharacterArtCatalog catalog,
        string idle, string walk, string run, string hit, string death)
        {
            Unit = unit;
            figure.transform.SetParent(transform, false);
            figure.transform.localPosition = Vector3.zero;
            figure.transform.localRotation = Quaternion.identity;
            Anim = figure.AddComponent<CharacterAnimator>();

            _idle = catalog.FindClip(idle); _walk = catalog.FindClip(walk);
            // A missing run clip falls back to walk, so the run branch in Update always has a clip
            // to show when walk exists.
            _run = catalog.FindClip(run) ?? _walk; _hit = catalog.FindClip(hit);
            _death = catalog.FindClip(death);

            // The perpetual idle is applied now, not on Update's first pass: the
            // actor is visible the instant this returns, and a frame with no clip
            // on it is the T-pose letting go between spawn and the next tick.
            Anim.SetLoop(_idle);

            // The origin is the feet on the ground; the agent and the capsule
            // take the figure's own height.
            Height = CharacterAssembler.HeightOf(figure.GetComponent<Animator>())
                   * figure.transform.localScale.y;
            // The agent is added after Height is known, so its height and the capsule's match the
            // scaled figure.
            Agent = gameObject.AddComponent<NavMeshAgent>();
            Agent.radius = 0.35f;
            Agent.height = Height;
            Agent.acceleration = 40f;
            Agent.angularSpeed = 900f;
            Agent.stoppingDistance = 0.1f;
            Agent.autoBraking = true;
            Agent.speed = unit.MoveSpeed;

            var capsule = gameObject.AddComponent<CapsuleCollider>();
            capsule.height = Height;
            capsule.radius = 0.45f;
            capsule.center = new Vector3(0, Height / 2f, 0);
            // A trigger capsule takes part in raycasts but never pushes or blocks other units.
            capsule.isTrigger = true;             // targeting by ray, never physics
        }

        public float SpeedFactor = 1f;

        /// <summary>Swaps the figure for another (player class change).</summary>
        public void ReplaceFigure(GameObject figure)
        {
            // The old figure stays until the new one is looping, so the unit is never without a
            // posed body for a frame.
            var old = Anim != null ? Anim.gameObject : null;
            figure.transform.SetParent(transform, false);
            figure.transform.localPosition = Vector3.zero;
            figure.transform.localRotation = Quaternion.identity;
            Anim = figure.AddComponent<CharacterAnimator>();
            Anim.SetLoop(_idle); // see Init - no T-pose gap on the replacement figure
            // Destroying the old figure also destroys its CharacterAnimator, whose OnDestroy
            // releases that figure's graph.
            if (old != null) Destroy(old);
        }

        /// <summary>Plays a one-shot action over the running loop.</summary>
        public void PlayAction(AnimationClip clip, float speed = 1f)
        {
            // A dead unit keeps its held death pose; no other one-shot may replace it until
            // revive.
            if (Unit.IsDead || clip == null) return;
            Anim.PlayAction(clip, speed);
        }

        /// <summary>A flinch if one is not already playing over the body.</summary>
        public void PlayHit() { if (!Anim.IsActing) PlayAction(_hit); }

        /// <summary>
        /// True when the server owns this unit's position (other players, server
        /// monsters, server projectiles). Replicated units follow their simulated
        /// position every frame instead of steering through navmesh intent - the
        /// view never estimates a position the server has already decided.
        /// </summary>
        public bool Replicated { get; set; }

        // SetDestination computes a path on the main thread, so repaths are
        // throttled. Following repaths more often than steering so a replicated
        // actor tracks the simulation it is following closely.
        private float _followRepath;
        private void FollowSimulation()
        {
            // Only the horizontal gap counts as error; height differences are left to the navmesh.
            var target = ToWorld(Unit.Position);
            var offset = target - transform.position; offset.y = 0;
            float err = offset.magnitude;

            // A gap that is no longer a gap is a teleport (a TP arrival, a death
            // snap after drop), not something to run across the map.
            if (err > 8f || !Agent.isOnNavMesh)
            {
                // Warp keeps the agent consistent with the new position; moving the transform
                // directly is only used when there is no navmesh to warp on.
                if (Agent.isOnNavMesh) Agent.Warp(target);
                else transform.position = target;
                return;
            }

            // Speed grows with the gap so the unit catches up: at 4 m behind it runs at least 10
            // m/s, whatever its own MoveSpeed.
            Agent.speed = Mathf.Max(Unit.MoveSpeed * SpeedFactor, err * 2.5f);
            _followRepath -= Time.deltaTime;
            // Within 0.25 m the unit is treated as arrived and stops, which keeps it from
            // jittering around the target.
            if (err > 0.25f)
            {
                if (_followRepath <= 0 || !Agent.hasPath)
                { Agent.SetDestination(target); _followRepath = 0.1f; }
            }
            else if (Agent.hasPath)
                Agent.ResetPath();
        }

        /// <summary>Steers toward a destination or stops.</summary>
        public void Steer(Vector3? destination, float dt)
        {
            if (!Agent.isOnNavMesh) return;
            // The timer counts down even while stopped, so a new destination after a pause is
            // applied at once.
            _repath -= dt;
            if (destination == null)
            { if (Agent.hasPath) Agent.ResetPath(); return; }
            // Repaths at most every 0.25 s, or immediately when the agent has lost its path.
            if (_repath <= 0 || !Agent.hasPath)
            { Agent.SetDestination(destination.Value); _repath = 0.25f; }
        }

        /// <summary>Turns the body to face a world point, level with the ground.</summary>
        public void Face(Vector3 worldPos)
        {
            var d = worldPos - transform.position; d.y = 0;
            if (d.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(d);
        }

        private float _repath;
        private bool _deadShown;

        private void Update()
        {
            if (Unit == null) return;
            if (Unit.IsDead) // server says you're gone - whatever the client last held
            {
                if (!_deadShown)
                {
                    _deadShown = true;
                    // ResetPath must come before the agent is disabled; it cannot be called on a
                    // disabled agent.
                    if (Agent.isOnNavMesh) Agent.ResetPath();
                    Agent.enabled = false;
                    // The death clip is held on its last pose for as long as the unit stays dead.
                    Anim.PlayAction(_death, 1f, hold: true);
                }
                return;
            }
            if (_deadShown) // revive: the server owns where, so snap to it
            {
                _deadShown = false;
                Agent.enabled = true;
                // The agent is re-enabled before the warp, since a disabled agent cannot be
                // warped.
                Agent.Warp(ToWorld(Unit.Position));
                Anim.StopAction();
            }

            // Replicated units overwrite this in FollowSimulation; locally owned units keep it.
            Agent.speed = Unit.MoveSpeed * SpeedFactor;
            // Zeroing velocity each frame pins a stunned unit in place without dropping its path.
            if (Unit.IsStunned && Agent.isOnNavMesh) Agent.velocity = Vector3.zero;
            if (Replicated)
            {
                // Server/peer owned: FollowSimulation is the only authority.
                FollowSimulation();
            }
            else
            {
                // Locally owned (your own actor): navmesh -> simulation.
                var p = transform.position;
                // Only locally owned units write their position into the simulation; replicated
                // ones only read it.
                Unit.Position = new Vec3(p.x, p.y, p.z);
            }

            // Thresholds: above 3.6 m/s run, above 0.3 m/s walk, else idle. Run at 5.5 m/s plays
            // at 1x, clamped to 0.7-1.3x; walk at 1.6 m/s plays at 1x, clamped to 0.6-1.6x.
            float s = Agent.velocity.magnitude; // heading comes from Face(), not velocity

            if (LoopOverride != null)
            {
                // An override wins over every speed-based choice, even while the unit is moving.
                Anim.SetLoop(LoopOverride);
            }
            else if (s > 3.6f) Anim.SetLoop(_run,  Mathf.Clamp(s / 5.5f, 0.7f, 1.3f));
            else if (s > 0.3f) Anim.SetLoop(_walk, Mathf.Clamp(s / 1.6f, 0.6f, 1.6f));
            else               Anim.SetLoop(_idle);
        }

        /// <summary>Converts a simulation vector to a Unity world position.</summary>
        public static Vector3 ToWorld(Vec3 v) => new Vector3(v.X, v.Y, v.Z);
    }
}
