/*
 * Sets up a character the player can talk to. Init parents the visible figure, measures its
 * height, starts an idle loop, sizes a trigger capsule to that height and stores the current
 * rotation as home. TalkTo sets a look target and a timer; Update eases the rotation toward the
 * speaker until the timer runs out, then back to home.
 */
using Drasatia.Client.Characters;
using Drasatia.Sim;
using UnityEngine;

namespace Drasatia.Client.Game
{
    /// <summary>Ein freundlicher Charakter, der mit F angesprochen wird.
    /// Reiner Trigger-Collider — er widersteht Bewegung nicht.</summary>
    public sealed class NpcView : MonoBehaviour
    {
        public const float TalkRange = 3.2f;

        public NpcDef Def { get; private set; }
        public float Height { get; private set; } = 1.8f;

        public void Init(NpcDef def, GameObject figure, AnimationClip idle)
        {
            Def = def;
            figure.transform.SetParent(transform, false);
            var anim = figure.GetComponent<Animator>();
            if (anim != null)
            {
                // Height is floored at 1 so a tiny measurement still gives a usable capsule;
                // without an Animator the default 1.8 stays.
                Height = Mathf.Max(1f, CharacterAssembler.HeightOf(anim));
                if (idle != null)
                {
                    var loop = figure.AddComponent<IdleLoopPlayer>();
                    loop.clip = idle;
                    // AddComponent enabled the component before clip was set; switching it off and
                    // on reruns its enable-time logic with the clip present.
                    loop.enabled = false; loop.enabled = true;
                }
            }
            var cap = gameObject.AddComponent<CapsuleCollider>();
            cap.height = Height; cap.radius = 0.45f; cap.center = new Vector3(0, Height / 2f, 0);
            cap.isTrigger = true;
            _home = transform.rotation;
        }

        private Quaternion _home;
        private Transform _lookAt;
        private float _lookTime;

        /// <summary>Der NPC blickt den Sprecher kurz an und dreht sich danach in seine Ausgangsrichtung zurück.</summary>
        public void TalkTo(Transform who, float seconds = 8f) { _lookAt = who; _lookTime = seconds; }

        private void Update()
        {
            var target = _home;
            if (_lookTime > 0 && _lookAt != null)
            {
                _lookTime -= Time.deltaTime;
                var d = _lookAt.position - transform.position; d.y = 0;
                // A speaker closer than 0.1 horizontally gives no usable direction, so the target
                // stays at home.
                if (d.sqrMagnitude > 0.01f) target = Quaternion.LookRotation(d);
            }
            // sanfte Drehung, also kein Schnappen
            transform.rotation = Quaternion.Slerp(transform.rotation, target, 6f * Time.deltaTime);
        }
    }
}
