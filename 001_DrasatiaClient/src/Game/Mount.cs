/*
 * Puts a horse model under the character and ties the rider's view to it. Init stores the catalog
 * and three clips and must run before TryMount; without it TryMount returns false because the view
 * is null. TryMount spawns the horse, lifts the rider to the seat, raises the view's speed factor
 * and swaps in a sitting loop; Dismount undoes each of these. LateUpdate chooses the horse's gait
 * from the agent's speed every frame and dismounts when the unit dies.
 */
using Drasatia.Client.Characters;
using UnityEngine;

namespace Drasatia.Client.Game
{
    /// <summary>Das Pferd zum Charakter (Taste „H").</summary>
    public sealed class Mount : MonoBehaviour
    {
        public const string ModelId = "horse";
        public const float SpeedFactor = 1.8f;
        public static readonly Vector3 SeatOffset = new Vector3(0f, 1.36f, -0.05f);

        private UnitView _view;
        private CharacterArtCatalog _catalog;
        private GameObject _horse;
        private CharacterAnimator _horseAnim;
        private AnimationClip _idle, _walk, _sit;

        public bool IsMounted => _horse != null;

        public void Init(UnitView view, CharacterArtCatalog catalog)
        {
            _view = view;
            _catalog = catalog;
            _idle = catalog.FindClip("horse_idle_loop");
            _walk = catalog.FindClip("horse_walk_loop");
            _sit = catalog.FindClip("Sitting_Idle_Loop");
        }

        public bool TryMount(bool inCombat)
        {
            // Mounting is refused when already mounted, not initialised, dead or in combat; a
            // missing horse model also returns false before anything changes.
            if (IsMounted || _view == null || _view.Unit.IsDead || inCombat) return false;
            var model = _catalog.FindCreature(ModelId);
            if (model == null) return false;
            _horse = Object.Instantiate(model, transform);
            _horse.name = "Mount_horse";
            _horse.transform.localPosition = Vector3.zero;
            _horse.transform.localRotation = Quaternion.identity;
            _horseAnim = _horse.AddComponent<CharacterAnimator>();
            _horseAnim.SetLoop(_idle, 1f);
            // der Reiter sitzt sichtbar auf dem Pferd
            _view.Anim.transform.localPosition = SeatOffset;
            _view.SpeedFactor = SpeedFactor;
            _view.LoopOverride = _sit;
            Fx.Burst(transform.position + Vector3.up, new Color(0.9f, 0.85f, 0.7f), 18, 2.0f, 0.12f, 0.6f);
            return true;
        }

        public void Dismount()
        {
            if (!IsMounted) return;
            Object.Destroy(_horse);
            _horse = null;
            _horseAnim = null;
            if (_view != null)
            {
                _view.Anim.transform.localPosition = Vector3.zero;
                _view.SpeedFactor = 1f;
                _view.LoopOverride = null;
            }
        }

        private void LateUpdate()
        {
            if (!IsMounted) return;
            // Dismount restores the rider's seat offset, speed and loop, so a dead unit is not
            // left riding.
            if (_view.Unit.IsDead) { Dismount(); return; }
            float planar = _view.Agent != null ? _view.Agent.velocity.magnitude : 0f;
            // Playback rate follows speed: 6.4 units per second gives 2.0, while 1.0 would give
            // 0.31 and is clamped up to 0.7.
            if (planar > 0.3f)
                _horseAnim.SetLoop(_walk, Mathf.Clamp(planar / 3.2f, 0.7f, 2.2f));
            else _horseAnim.SetLoop(_idle, 1f);
        }
    }
}
