/*
 * Plays the game's sound: at Start it opens two looping 2D beds and builds a pool of twelve
 * spatial sources, then subscribes to the world's combat and quest events. Each combat event is
 * mapped to a clip, position, volume and pitch and sent through Play, which picks pool sources
 * round-robin. Quest changes are compared with the last status recorded per quest id, so only
 * transitions make a sound. The pool and the quest snapshot are filled in Start, so events handled
 * before Start has run would find them empty.
 */
using System.Collections.Generic;
using Drasatia.Client.Game;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using UnityEngine;

namespace Drasatia.Client.Audio
{
    // World mood + feedback voice: ambient bed, music, UI sfx, and the spatial
    // combat voice (hit/swing/death through a pool of spatial sources). Hooks
    // straight off CombatEventSeen so every hit in the game is heard.
    public sealed class AudioDirector : MonoBehaviour
    {
        public AudioBank bank;
        public string ambient = "ambient_day";
        public string music = "music_town";
        [Range(0f, 1f)] public float ambientVolume = 0.5f;
        [Range(0f, 1f)] public float musicVolume = 0.28f;
        [Range(0f, 1f)] public float sfxVolume = 0.8f;

        GameWorld _world;
        AudioSource _ambient, _music;
        /// <summary>
        /// Fixed set of one-shot sources filled in Start; _next counts calls and picks the source
        /// at _next modulo the pool size.
        /// </summary>
        readonly List<AudioSource> _pool = new();
        int _next;
        /// <summary>
        /// Time.time of the last damage cue that played, used to drop hits that follow within 0.04
        /// seconds.
        /// </summary>
        float _lastHit;
        /// <summary>
        /// Last quest status heard for each quest id, so OnQuest can tell a new quest or a changed
        /// stage from a repeated notification.
        /// </summary>
        readonly Dictionary<string, QuestStatus> _questSeen = new();
        public int Played { get; private set; }

        void Start()
        {
            _world = GameWorld.Instance;
            // Either loop stays null when the bank or its clip is missing.
            _ambient = Loop(ambient, ambientVolume);
            _music = Loop(music, musicVolume);
            for (int i = 0; i < 12; i++)
            {
                var go = new GameObject("Sfx" + i);
                go.transform.SetParent(transform, false);
                var a = go.AddComponent<AudioSource>();
                a.playOnAwake = false;
                a.spatialBlend = 0.7f;
                a.minDistance = 8f;
                a.maxDistance = 70f;
                a.rolloffMode = AudioRolloffMode.Linear;
                _pool.Add(a);
            }
            if (_world != null)
            {
                _world.CombatEventSeen += OnEvent;
                // Quests already active are recorded here, so their next change is not treated as
                // a new quest.
                foreach (var q in _world.Quests.Active) _questSeen[q.Def.Id] = q.Status;
                _world.Quests.Changed += OnQuest;
            }
        }

        void OnDestroy()
        {
            // Die Aufgaben gehören der Sitzung und überdauern diese Szene.
            if (_world is not null) _world.Quests.Changed -= OnQuest;
        }

        /// <summary>
        /// Adds a non-spatial looping source to this object and starts it at once; returns null and
        /// adds nothing when there is no bank or the clip is not found.
        /// </summary>
        AudioSource Loop(string clip, float volume)
        {
            var c = bank != null ? bank.Get(clip) : null;
            if (c == null) return null;
            var a = gameObject.AddComponent<AudioSource>();
            a.clip = c;
            a.loop = true;
            a.volume = volume;
            a.spatialBlend = 0f;
            a.playOnAwake = false;
            a.Play();
            return a;
        }

        /// <summary>2D cue, or positional if <paramref name="at"/> is given.</summary>
        public void Play(string clip, Vector3? at = null, float volume = 1f, float pitch = 1f)
        {
            var c = bank != null ? bank.Get(clip) : null;
            if (c == null) return;
            // With twelve sources, the thirteenth cue reuses the first one and moves it to the new
            // position.
            var s = _pool[_next++ % _pool.Count];
            // Without a position the cue sits at the main camera, or at the origin if there is
            // none, and the spatialBlend of 0 set below makes it 2D.
            s.transform.position = at ?? (Camera.main != null ? Camera.main.transform.position : Vector3.zero);
            s.spatialBlend = at != null ? 0.7f : 0f;
            // Jitter of ±6%: a crit's pitch of 0.9 becomes 0.846 to 0.954.
            s.pitch = pitch * Random.Range(0.94f, 1.06f);
            s.PlayOneShot(c, volume * sfxVolume);
            Played++;
        }

        static string HitClip(School s) => s switch
        {
            School.Fire => "hit_fire",
            School.Frost => "hit_frost",
            School.Lightning => "hit_lightning",
            School.Holy => "hit_holy",
            School.Shadow => "hit_shadow",
            School.Nature => "hit_nature",
            School.Arcane => "hit_frost",
            _ => "hit_physical",
        };

        void OnEvent(CombatEvent e, UnitView src, UnitView dst)
        {
            switch (e.Kind)
            {
                case EventKind.Damage:
                    if (Time.time - _lastHit < 0.04f) break; // a single swing can multi-hit: one voice, not a chorus
                    _lastHit = Time.time;
                    // Crits play louder (1 against 0.75) and lower (0.9 against 1); with no target
                    // view the hit plays as a 2D cue.
                    Play(HitClip(e.School), dst != null ? dst.transform.position : null,
                         e.Crit ? 1f : 0.75f, e.Crit ? 0.9f : 1f);
                    break;
                case EventKind.SkillUsed:
                case EventKind.AttackUsed:
                    if (src == null) break;
                    // Only SkillUsed can read as magic; AttackUsed always plays "swing". A skill
                    // counts as magic if its damage scales with Spell or it heals.
                    bool magic = e.Kind == EventKind.SkillUsed && _world.Db.TrySkill(e.SkillId, out var sk) &&
                                 (sk.Combat.Damage?.Scale == ScaleKind.Spell || sk.Combat.Heal != null);
                    Play(magic ? "cast" : "swing", src.transform.position, 0.6f);
                    break;
                case EventKind.Death:
                    // The player's death plays at full volume and pitch 0.8; any other unit's
                    // plays at half volume and pitch 1.2.
                    if (dst != null) Play("death", dst.transform.position,
                        dst == _world.Player ? 1f : 0.5f, dst == _world.Player ? 0.8f : 1.2f);
                    break;
                case EventKind.LevelUp: Play("level_up"); break;
                case EventKind.LootPicked: Play("coin", volume: 0.7f); break;
            }
        }

        void OnQuest(string id)
        {
            var q = _world.Quests.Get(id);
            _questSeen.TryGetValue(id, out var prev);
            bool seen = _questSeen.ContainsKey(id);
            // A quest the world no longer returns is forgotten, so it counts as unseen if it comes
            // back.
            if (q == null) { _questSeen.Remove(id); return; }
            // An unseen quest plays the accept cue unless it is already Ready; an unseen Ready
            // quest falls through to the later checks with prev at the enum's default value.
            if (!seen && q.Status != QuestStatus.Ready) Play("quest_accept");
            else if (q.Status == QuestStatus.Active && prev != QuestStatus.Active)
                Play("quest_accept", volume: 0.8f, pitch: 1.25f); // a new stage is a soft ding
            else if (q.Status == QuestStatus.Ready && prev != QuestStatus.Ready) Play("quest_done");
            // Stored after the cue, so the next notification is compared against this status.
            _questSeen[id] = q.Status;
        }
    }
}
