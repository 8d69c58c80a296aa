/*
 * Turns keyboard and mouse input into movement, targeting and skill requests for the player unit.
 * Skill use goes through one pending intent (skill, target, point): Trigger fills it, and
 * ExecutePending, called there and at the end of every Update, tries it and keeps it after range
 * or cooldown failures so it fires later. Clicks resolve in priority NPC, loot, hostile unit,
 * ground, and set a pending NPC or loot that Update completes once the player is close. The hotbar
 * holds eight class slots plus the racial ability at index 8.
 */
using System.Collections.Generic;
using System.Linq;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using Drasatia.Client.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Drasatia.Client.Game
{
    /// <summary>Eingabe des Spielers: WASD, Klick-zu-Ziel, Tab-Zielwechsel, Hotbar-Tasten
    /// LMB/RMB/1..6/R, Q/E- und MMB-Kameradrehung, H-Pferd, F-Gespräch.</summary>
    public sealed class PlayerController : MonoBehaviour
    {
        public CameraRig cameraRig;
        public Camera cam;

        /// <summary>
        /// After BuildSlots, Slots holds ClassSlots + 1 entries: indices 0 to 7 can be assigned,
        /// and index 8 is the racial ability.
        /// </summary>
        public const int ClassSlots = 8;
        public List<string> Slots { get; } = new List<string>();
        public static readonly string[] SlotKeys = { "LMB", "RMB", "1", "2", "3", "4", "5", "6", "R" };

        private GameWorld _world;
        private string _pendingSkill;
        private int _pendingTarget;
        private Vector3 _pendingPoint;
        private bool _holdBasic;
        /// <summary>
        /// Drop id of the clicked loot; 0 means no drop is being walked to.
        /// </summary>
        private int _pendingLoot;
        private NpcView _pendingNpc;

        private void Start()
        {
            _world = GameWorld.Instance;
            BuildSlots();
        }

        public void BuildSlots()
        {
            Slots.Clear();
            var s = _world.Sheet;
            // A saved hotbar of 6 gains two null slots; a length other than 6 or 8 is ignored and
            // the class defaults are rebuilt.
            var saved = GameSession.Current?.Hotbar;
            // gespeicherte Hotbar (6 oder 8 Slots) auf 8 auffüllen
            if (saved != null && (saved.Count == 6 || saved.Count == ClassSlots))
            {
                Slots.AddRange(saved);
                while (Slots.Count < ClassSlots) Slots.Add(null);
            }
            else
            {
                // Defaults are the class's active skills ordered by required level, then tier;
                // with fewer than eight, the rest stay null.
                var basics = _world.Db.SkillsOfClass(s.Class.Id)
                    .Where(k => k.Kind == SkillKind.Active)
                    .OrderBy(k => k.RequiredLevel)
                    .ThenBy(k => k.Tier)
                    .Select(k => k.Id)
                    .ToList();
                for (int i = 0; i < ClassSlots; i++) Slots.Add(i < basics.Count ? basics[i] : null);
            }
            Slots.Add(s.Race.RacialAbilityId); // Slot 9: Volksfähigkeit (nie überschreibbar)
        }

        /// <summary>Weist einer Hotbar-Taste eine aktive Fähigkeit der eigenen Klasse zu; null leert.
        /// Liegt die Fähigkeit schon auf einer anderen Taste, tauschen beide Slots —
        /// so entsteht keine Doppelbelegung.</summary>
        public bool Assign(int slot, string skillId)
        {
            if (slot < 0 || slot >= ClassSlots) return false;
            if (skillId != null)
            {
                if (!_world.Db.TrySkill(skillId, out var d) || d.ClassId != _world.Sheet.Class.Id
                    || d.Kind != SkillKind.Active) return false;
            }
            // Swap example: with slots [a, b], Assign(1, a) finds a at 0, moves b there and puts a
            // at 1.
            int from = skillId != null ? Slots.IndexOf(skillId) : -1;
            if (from >= 0 && from < ClassSlots) Slots[from] = Slots[slot];
            Slots[slot] = skillId;
            if (GameSession.Current != null)
            {
                // The session copy is rebuilt from the first eight slots only, so the racial slot
                // is not saved and BuildSlots adds it again from the race.
                GameSession.Current.Hotbar.Clear();
                GameSession.Current.Hotbar.AddRange(Slots.Take(ClassSlots));
                GameSession.SaveNow(_world.Player.transform.position);
            }
            return true;
        }

        private Unit Me => _world.Player.Unit;

        private void Update()
        {
            if (_world == null || _world.Player == null) return;
            // A dead player drops any pending skill and ignores all input for the frame.
            if (Me.IsDead) { _pendingSkill = null; return; }

            var mouse = Mouse.current;
            // A null keyboard skips camera turning, movement and every key binding below while UI
            // text is being typed.
            var keyboard = UiKit.Typing ? null : Keyboard.current; // beim Tippen in der UI keine Tasten
            bool pointerOverUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

            // Q/E dreht die Kameraperspektive (nicht den Charakter)
            if (keyboard != null)
            {
                if (keyboard.qKey.isPressed) cameraRig.yaw -= 90f * Time.deltaTime;
                if (keyboard.eKey.isPressed) cameraRig.yaw += 90f * Time.deltaTime;
            }
            // MMB gedrückt dreht die Kamera mit der Maus
            if (mouse != null && mouse.middleButton.isPressed)
                cameraRig.yaw += mouse.delta.ReadValue().x * 0.25f;

            if (keyboard != null)
            {
                Vector3 dir = Vector3.zero;
                if (keyboard.wKey.isPressed) dir += cameraRig.Forward;
                if (keyboard.sKey.isPressed) dir -= cameraRig.Forward;
                if (keyboard.dKey.isPressed) dir += cameraRig.Right;
                if (keyboard.aKey.isPressed) dir -= cameraRig.Right;
                if (dir.sqrMagnitude > 0.01f)
                {
                    // Tastenbewegung bricht anstehende Fähigkeit und den Weg zum NPC ab
                    _pendingSkill = null;
                    _pendingNpc = null;
                    var ag = _world.Player.Agent;
                    // Clearing the path stops a click-to-move destination from pulling against the
                    // keys.
                    if (ag.hasPath) ag.ResetPath();
                    dir.Normalize();
                    // Move shifts the agent directly; setting velocity as well gives code that
                    // reads the agent's velocity, such as gait selection, the keyboard speed.
                    ag.Move(dir * Me.MoveSpeed * _world.Player.SpeedFactor * Time.deltaTime);
                    ag.velocity = dir * Me.MoveSpeed * _world.Player.SpeedFactor;
                    _world.Player.transform.rotation = Quaternion.Slerp(
                        _world.Player.transform.rotation,
                        Quaternion.LookRotation(dir), 15f * Time.deltaTime);
                }

                if (keyboard.tabKey.wasPressedThisFrame) CycleTarget();
                // Digits 1 to 6 map to slots 2 to 7; slots 0 and 1 belong to the left and right
                // mouse buttons.
                if (keyboard.digit1Key.wasPressedThisFrame) Trigger(2);
                if (keyboard.digit2Key.wasPressedThisFrame) Trigger(3);
                if (keyboard.digit3Key.wasPressedThisFrame) Trigger(4);
                if (keyboard.digit4Key.wasPressedThisFrame) Trigger(5);
                if (keyboard.digit5Key.wasPressedThisFrame) Trigger(6);
                if (keyboard.digit6Key.wasPressedThisFrame) Trigger(7);
                if (keyboard.rKey.wasPressedThisFrame) Trigger(8);   // Volksfähigkeit
                if (keyboard.hKey.wasPressedThisFrame) _world.ToggleMount();
                if (keyboard.fKey.wasPressedThisFrame)
                {
                    // F = Gespräch mit dem nächsten NPC in Reichweite
                    Vector3 me = _world.Player.transform.position;
                    // F accepts NPCs within TalkRange + 0.5 (3.7), a little more than the 3.2 at
                    // which a clicked NPC is spoken to.
                    var nearest = _world.Npcs
                        .Where(n => Vector3.Distance(n.transform.position, me) < NpcView.TalkRange + 0.5f)
                        .OrderBy(n => Vector3.Distance(n.transform.position, me))
                        .FirstOrDefault();
                    if (nearest != null) _world.Interact(nearest);
                }
            }

            if (mouse != null && !pointerOverUi)
            {
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    var npc = PickNpc(mouse.position.ReadValue());
                    if (npc != null)
                    {
                        _pendingNpc = npc;
                        _pendingSkill = null;
                        _holdBasic = false;
                        // Walks to a point 1.8 from the NPC on the player's side: a player at
                        // (5,0,0) and an NPC at the origin give (1.8,0,0).
                        _world.Player.Agent.SetDestination(
                            npc.transform.position +
                            (_world.Player.transform.position - npc.transform.position).normalized * 1.8f);
                    }
                    else
                    {
                        var drop = PickLoot(mouse.position.ReadValue());
                        if (drop != null)
                        {
                            _pendingLoot = drop.DropId;
                            _pendingSkill = null;
                            _holdBasic = false;
                            _world.Player.Agent.SetDestination(drop.transform.position);
                        }
                        else
                        {
                            var picked = PickUnit(mouse.position.ReadValue());
                            // Only a living unit of another team becomes the target; clicking
                            // anything else falls through to ground movement.
                            if (picked != null && picked.Unit.Team != Me.Team && !picked.Unit.IsDead)
                            {
                                Me.TargetId = picked.Unit.Id;
                                // Holding the left button keeps triggering slot 0 again until
                                // release.
                                _holdBasic = true;             // Linkmaus hält den Angriff
                                Trigger(0);
                            }
                            else if (GroundPoint(mouse.position.ReadValue(), out var ground))
                            {
                                _pendingNpc = null;
                                _holdBasic = false;
                                _pendingSkill = null;
                                _world.Player.Agent.SetDestination(ground);
                            }
                        }
                    }
                }
                // While the button is held, the check below triggers slot 0 only when no intent is
                // pending, so it never replaces one still waiting for range or cooldown.
                if (mouse.leftButton.wasReleasedThisFrame) _holdBasic = false;
                if (mouse.rightButton.wasPressedThisFrame) Trigger(1);
            }

            // Linkmaus gehalten = Grundangriff wiederholen, sobald die globale Abklingzeit frei ist
            if (_holdBasic && _pendingSkill == null && Me.GlobalCooldown <= 0f)
                Trigger(0);

            // Aufsammeln in der Nähe; angeklicktes Loot auch aus etwas größerer Entfernung
            Vector3 p = _world.Player.transform.position;
            // Iterating a copy keeps the loop valid if PickUp changes the loot list.
            foreach (var drop in _world.Loot.ToList())
            {
                float dist = Vector3.Distance(drop.transform.position, p);
                // Drops within 1.6 are picked up, and the clicked drop already within 3.5;
                // _pendingLoot resets only when that clicked drop was picked up.
                if (dist < 1.6f || (drop.DropId == _pendingLoot && dist < 3.5f))
                    if (_world.PickUp(drop.DropId) && drop.DropId == _pendingLoot) _pendingLoot = 0;
            }
            // angeklickten NPC erreicht -> ansprechen
            if (_pendingNpc != null &&
                Vector3.Distance(_pendingNpc.transform.position, p) < NpcView.TalkRange)
            {
                var ag = _world.Player.Agent;
                if (ag.hasPath) ag.ResetPath();
                _world.Player.Face(_pendingNpc.transform.position);   // blickt ihn an
                _world.Interact(_pendingNpc);
                _pendingNpc = null;
            }
            // Runs every frame so a pending intent fires once the player walks into range or the
            // global cooldown ends.
            ExecutePending();
        }

        /// <summary>NPC unter dem Mauszeiger (Trigger-Collider zählen mit).</summary>
        private NpcView PickNpc(Vector2 screen)
        {
            var ray = cam.ScreenPointToRay(screen);
            // Triggers are included because NpcView has only a trigger collider; hits are checked
            // nearest first.
            return Physics.RaycastAll(ray, 200f, ~0, QueryTriggerInteraction.Collide)
                .OrderBy(h => h.distance)
                .Select(h => h.collider.GetComponentInParent<NpcView>())
                .FirstOrDefault(v => v != null);
        }

        public void Trigger(int slot)
        {
            // Empty or out-of-range slots are ignored.
            if (slot < 0 || slot >= Slots.Count || Slots[slot] == null) return;
            var def = _world.Db.Skill(Slots[slot]);
            _pendingSkill = def.Id;
            _pendingTarget = Me.TargetId;
            // The fallback aim point is 4 units ahead of the player; ground-targeted skills
            // replace it with the ground under the cursor when the ray hits.
            _pendingPoint = _world.Player.transform.position + _world.Player.transform.forward * 4f;
            var mouse = Mouse.current;
            if (def.Target == SkillTarget.Ground && mouse != null &&
                GroundPoint(mouse.position.ReadValue(), out var ground))
                _pendingPoint = ground;
            // ohne gültiges Ziel wird der nächste Gegner in Reichweite genommen
            if (def.Target == SkillTarget.Enemy && _world.Battle.Get(_pendingTarget) == null)
            {
                // The search radius is the skill's range plus 2, so a range of 5 searches 7 around
                // the player; the enemy found also becomes the selected target.
                var enemy = NearestEnemy(def.Combat.Range + 2f);
                if (enemy != null) { Me.TargetId = enemy.Id; _pendingTarget = enemy.Id; }
            }
            ExecutePending();
        }

        private void ExecutePending()
        {
            if (_pendingSkill == null) return;
            var result = _world.UseSkill(_pendingSkill, _pendingTarget, _pendingPoint);
            var agent = _world.Player.Agent;
            // Ok stops movement and clears the intent; OutOfRange walks toward the target's
            // current position, or to the aim point if the target is gone, and keeps the intent;
            // GlobalCooldown keeps it; any other result drops it.
            if (result == CastResult.Ok)
            {
                if (agent.hasPath) agent.ResetPath();
                _pendingSkill = null;
            }
            else if (result == CastResult.OutOfRange)
            {
                // zum Ziel laufen; die Absicht bleibt bestehen
                var tgt = _world.Battle.Get(_pendingTarget);
                var dest = tgt != null ? UnitView.ToWorld(tgt.Position) : _pendingPoint;
                // SetDestination is skipped when the agent is off the navmesh, and the intent
                // stays pending.
                if (agent.isOnNavMesh) agent.SetDestination(dest);
            }
            else if (result == CastResult.GlobalCooldown)
            {
                // die Absicht bleibt stehen und löst aus, sobald die Abklingzeit frei ist
            }
            else _pendingSkill = null;
        }

        private void CycleTarget()
        {
            var enemies = _world.Views
                .Where(v => v.Unit.Team != Me.Team && !v.Unit.IsDead &&
                            Vector3.Distance(v.transform.position, _world.Player.transform.position) < 30)
                .OrderBy(v => Vector3.Distance(v.transform.position, _world.Player.transform.position))
                .ToList();
            if (enemies.Count == 0) return;
            // idx is -1 when the current target is not in the list, so (-1 + 1) % n picks the
            // nearest; with 3 enemies and idx 2 it wraps to 0.
            int idx = enemies.FindIndex(v => v.Unit.Id == Me.TargetId);
            Me.TargetId = enemies[(idx + 1) % enemies.Count].Unit.Id;
        }

        private Unit NearestEnemy(float range)
        {
            // Uses simulation positions and horizontal distance, unlike CycleTarget, which
            // measures view transforms in 3D within 30.
            return _world.Battle.Units
                .Where(u => u.Team != Me.Team && !u.IsDead && Vec3.DistanceXZ(u.Position, Me.Position) <= range)
                .OrderBy(u => Vec3.DistanceXZ(u.Position, Me.Position))
                .FirstOrDefault();
        }

        private UnitView PickUnit(Vector2 screen)
        {
            var ray = cam.ScreenPointToRay(screen);
            foreach (var hit in Physics.RaycastAll(ray, 200f, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                var view = hit.collider.GetComponentInParent<UnitView>();
                // The player's own view is skipped, so clicking one's own character never targets
                // it.
                if (view != null && view != _world.Player) return view;
            }
            return null;
        }

        private LootView PickLoot(Vector2 screen)
        {
            var ray = cam.ScreenPointToRay(screen);
            foreach (var hit in Physics.RaycastAll(ray, 200f, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                var v = hit.collider.GetComponentInParent<LootView>();
                if (v != null) return v;
            }
            return null;
        }

        /// <summary>Bodenpunkt unter dem Mauszeiger; Trigger-Collider werden ignoriert.</summary>
        private bool GroundPoint(Vector2 screen, out Vector3 point)
        {
            var ray = cam.ScreenPointToRay(screen);
            // Ignoring triggers keeps loot spheres and NPC capsules from catching the ground ray.
            if (Physics.Raycast(ray, out var hit, 300f, ~0, QueryTriggerInteraction.Ignore))
            { point = hit.point; return true; }
            point = default;
            return false;
        }
    }
}
