/*
 * Runs a fixed-step combat simulation (Battle) for one scene and mirrors it into Unity objects.
 * Awake builds the simulation, the player, the creatures from spawn points and the NPCs, and
 * collects quest areas, doors and waystones. Each Update advances Battle in 0.05 s ticks and
 * steers creatures whose brain picked a destination. It then turns the drained simulation events
 * into text, effects, loot views and death handling, and polls areas, doors and waystones against
 * the player's position. Delayed work runs on a timer list keyed to an internal clock. As a co-op
 * client, Battle is a host-fed replica: snapshots add and remove views, and XP, rewards and kill
 * credit arrive as client events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasatia.Client.Characters;
using Drasatia.Client.Net;
using Drasatia.Net;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using UnityEngine;

namespace Drasatia.Client.Game
{
    /// <summary>Hält die Simulation am Takt und zeigt sie in 3D. Eine Instanz pro Zone.</summary>
    [DefaultExecutionOrder(-100)]
    public sealed class GameWorld : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points to this instance, so a
        /// newer world that already replaced it is not wiped.
        /// </summary>
        public static GameWorld Instance { get; private set; }

        /// <summary>
        /// Dereferenced without a null check when building figures and looking up animation clips,
        /// so spawning needs it assigned.
        /// </summary>
        public CharacterArtCatalog catalog;
        /// <summary>
        /// Optional; when null, SpawnPlayer simply skips pointing the camera at the player.
        /// </summary>
        public CameraRig cameraRig;

        /// <summary>
        /// Created in Awake; on a co-op client it is flagged as a replica and handed to the client,
        /// which feeds it.
        /// </summary>
        public Battle Battle { get; private set; }
        public ContentDb Db { get; private set; }
        /// <summary>
        /// Stays null in server mode, because SpawnPlayer is skipped there; most player-facing
        /// methods check for that first.
        /// </summary>
        public UnitView Player { get; private set; }

        /// <summary>
        /// Null whenever there is no player view, which the vendor, quest and XP paths use as their
        /// guard.
        /// </summary>
        public CharacterSheet Sheet => Player?.Unit.Sheet;

        /// <summary>
        /// Arguments are world position, text, colour and a size factor; crit damage uses 1.5
        /// instead of 1.
        /// </summary>
        public event Action<Vector3, string, Color, float> FloatingText;
        public event Action<string> Banner;
        public void RaiseBanner(string text) => Banner?.Invoke(text);
        /// <summary>
        /// Raised with true when the local player dies (countdown starts) and with false when they
        /// are revived.
        /// </summary>
        public event Action<bool> PlayerDeathChanged;
        /// <summary>
        /// Raised for each drained event outside server mode, before the per-kind handling; either
        /// view may be null when the unit has no view here.
        /// </summary>
        public event Action<CombatEvent, UnitView, UnitView> CombatEventSeen;
        public event Action<NpcView> DialogOpened;
        public QuestLog Quests { get; private set; }
        public IReadOnlyList<NpcView> Npcs => _npcs;
        public IEnumerable<LootView> Loot => _loot.Values;
        /// <summary>
        /// Separate random stream for quest rewards, kill credit and vendor stock, so those rolls
        /// do not draw from the combat stream.
        /// </summary>
        private IRandom _questRng;
        /// <summary>
        /// Key of the last built player look; RefreshPlayerLook rebuilds the figure only when the
        /// key changes.
        /// </summary>
        private string _lookKey;
        /// <summary>
        /// The sheet whose LeveledUp event was subscribed in SpawnPlayer, kept so OnDestroy can
        /// unsubscribe from that same object.
        /// </summary>
        private CharacterSheet _sheet;

        /// <summary>
        /// One simulation tick in seconds, i.e. 20 ticks per second regardless of frame rate.
        /// </summary>
        public const float Step = 0.05f;
        /// <summary>
        /// Frame time not yet simulated; Update drains it in whole Step slices and carries the
        /// remainder.
        /// </summary>
        private float _acc;
        /// <summary>
        /// Unclamped seconds since this world started; timers and vendor restock ages are measured
        /// against it.
        /// </summary>
        private float _clock;
        /// <summary>
        /// Seconds since the last autosave; reset only when a save actually happens.
        /// </summary>
        private float _autosave;

        /// <summary>
        /// Seconds a dead player stays down before being revived.
        /// </summary>
        public const float RespawnDelay = 6f;
        /// <summary>
        /// Seconds a dead creature's corpse remains before its view and unit are removed.
        /// </summary>
        public const float CorpseTime = 8f;

        private readonly List<NpcView> _npcs = new List<NpcView>();
        private QuestArea[] _areas = Array.Empty<QuestArea>();
        /// <summary>
        /// All unit views keyed by simulation unit id, including the local player, creatures and
        /// companions.
        /// </summary>
        private readonly Dictionary<int, UnitView> _views = new Dictionary<int, UnitView>();
        /// <summary>
        /// Creature unit id to the spawn point it came from; the entry is consumed when the
        /// creature respawns.
        /// </summary>
        private readonly Dictionary<int, SpawnPoint> _homeOf = new Dictionary<int, SpawnPoint>();
        /// <summary>
        /// Loot views keyed by drop id, created on LootDropped and destroyed once Battle no longer
        /// knows the drop.
        /// </summary>
        private readonly Dictionary<int, LootView> _loot = new Dictionary<int, LootView>();
        /// <summary>
        /// Pending delayed actions with their due time on _clock; Update runs and removes the due
        /// ones.
        /// </summary>
        private readonly List<(float at, Action action)> _timers = new List<(float at, Action action)>();

        private SceneDoor[] _doors = Array.Empty<SceneDoor>();
        /// <summary>
        /// Doors the player has been seen outside of. A door fires only when armed, so spawning
        /// inside a door's threshold does not immediately send the player back.
        /// </summary>
        private readonly HashSet<SceneDoor> _armed = new HashSet<SceneDoor>();
        public IReadOnlyList<SceneDoor> Doors => _doors;
        /// <summary>
        /// Raised just before GameSession.Travel is called, with the target scene and arrival spawn
        /// id.
        /// </summary>
        public event Action<string, string> Travelling;   // Szene, Ankunftspunkt

        // ------------------------------------------------------------------ Händler
        private readonly Dictionary<string, (VendorStock stock, float rolledAt)> _vendors =
            new Dictionary<string, (VendorStock, float)>();
        /// <summary>
        /// Seconds after which a vendor's stock is rolled again on the next visit.
        /// </summary>
        public const float VendorRestock = 600f;

        /// <summary>
        /// Returns a cached stock, or rolls a new one with the quest random stream and the NPC's
        /// sell list (null when the NPC id is unknown). Returns null when there is no sheet.
        /// </summary>
        public VendorStock VendorOf(string npcId)
        {
            if (Sheet == null) return null;
            // A reroll happens when there is no stock yet, when it is too old, or when the
            // player's level changed since it was rolled. Example: rolled at clock 100, visited at
            // 701, the age 601 exceeds 600 and the stock is rerolled.
            if (!_vendors.TryGetValue(npcId, out var v) || _clock - v.rolledAt > VendorRestock
                || v.stock.Level != Sheet.Level)
            {
                v = (VendorStock.Roll(Db.Items, Sheet.Level, _questRng,
                    Db.TryNpc(npcId, out var n) ? n.Sells : null), _clock);
                _vendors[npcId] = v;
            }
            return v.stock;
        }

        public VendorStock.Result Buy(string npcId, Item item)
        {
            // Buying and selling save the session only on an Ok result, so failed trades leave the
            // save untouched.
            var r = VendorOf(npcId).Buy(Sheet, item);
            if (r == VendorStock.Result.Ok) GameSession.SaveNow(Player.transform.position);
            return r;
        }

        public VendorStock.Result Sell(string npcId, Item item)
        {
            var r = VendorOf(npcId).Sell(Sheet, item);
            if (r == VendorStock.Result.Ok) GameSession.SaveNow(Player.transform.position);
            return r;
        }

        // ------------------------------------------------------------------ Reittier
        public Mount Mount { get; private set; }

        public bool ToggleMount()
        {
            // Returns false with no mount or no player; dismounting always succeeds and returns
            // true.
            if (Mount == null || Player == null) return false;
            if (Mount.IsMounted)
            {
                Mount.Dismount();
                RaiseBanner("Abgesessen");
                return true;
            }

            // TryMount receives the combat state; a false result is reported as the combat refusal
            // banner.
            bool ok = Mount.TryMount(Battle.InCombat(Player.Unit));
            RaiseBanner(ok ? "Aufgesessen – du reitest schneller" : "Im Kampf kannst du nicht aufsitzen");
            return ok;
        }

        // ------------------------------------------------------------------ Reisesteine
        private readonly List<Waystone> _waystones = new List<Waystone>();
        public IReadOnlyList<Waystone> Waystones => _waystones;
        public Waystone NearWaystone { get; private set; }

        /// <summary>
        /// Runs every frame from Update. NearWaystone is reset first, so it is null unless the
        /// player is within Waystone.Range of one; when several are in range, the last one in the
        /// list wins.
        /// </summary>
        private void CheckWaystones()
        {
            NearWaystone = null;
            if (Player == null || Player.Unit.IsDead || GameSession.Current == null) return;
            Vector3 p = Player.transform.position;
            foreach (var w in _waystones)
            {
                if (w == null || Vector3.Distance(w.transform.position, p) > Waystone.Range) continue;
                NearWaystone = w;
                // HashSet.Add returns true only the first time an id is added, so the discovery
                // banner, ring and save happen once per waystone per session.
                if (GameSession.Current.Waystones.Add(w.waystoneId)
                    && Db.TryWaystone(w.waystoneId, out var wd))
                {
                    RaiseBanner("Wegstein entdeckt: " + wd.Name.De);
                    Fx.Ring(w.transform.position, new Color(0.45f, .85f, 1f), 2.5f, .8f);
                    GameSession.SaveNow(p);
                }
            }
        }

        /// <summary>
        /// Validation order matters: Travel.CanTravel rules come first, then combat or any active
        /// co-op session is reported as InCombat, and only then is gold spent and the scene
        /// switched.
        /// </summary>
        public Travel.Result TravelTo(string waystoneId)
        {
            // Null when the player is not standing at a waystone; CanTravel receives that as the
            // origin.
            string here = NearWaystone != null ? NearWaystone.waystoneId : null;
            var r = Travel.CanTravel(Db, GameSession.Current.Waystones, here, waystoneId, Sheet);
            if (r != Travel.Result.Ok) return r;
            if (Battle.InCombat(Player.Unit) || CoopSession.Active) return Travel.Result.InCombat;

            // The fare depends on the player's level and is taken before the scene change.
            Sheet.Gear.SpendGold(Travel.Cost(Sheet.Level));
            var wd = WaystoneDefOf(waystoneId);
            Travelling?.Invoke(wd.Scene, wd.SpawnId);
            GameSession.Travel(wd.Scene, wd.SpawnId);
            return r;
        }

        /// <summary>
        /// Returns the default value when the id is unknown, since the lookup result is ignored.
        /// </summary>
        private WaystoneDef WaystoneDefOf(string id)
        {
            Db.TryWaystone(id, out var d);
            return d;
        }

        // ------------------------------------------------------------------ Gasthaus
        public bool Deposit(Item item)
        {
            // Storing and taking items save only when the gear call reports success.
            bool ok = Sheet.Gear.Deposit(item);
            if (ok) GameSession.SaveNow(Player.transform.position);
            return ok;
        }

        public bool Withdraw(Item item)
        {
            bool ok = Sheet.Gear.Withdraw(item);
            if (ok) GameSession.SaveNow(Player.transform.position);
            return ok;
        }

        /// <summary>
        /// Refused in combat or when the inn cost for the current level cannot be paid. Otherwise
        /// the sheet rests, the combat unit is restored to full and the session is saved.
        /// </summary>
        public bool RestAtInn()
        {
            if (Player == null || Battle.InCombat(Player.Unit)) return false;
            if (!Sheet.Gear.SpendGold(Rules.InnCost(Sheet.Level))) return false;
            Sheet.Rest();
            Battle.RestoreFull(Player.Unit);
            RaiseBanner("Ausgeruht – Gegner geben doppelte EP, bis der Vorrat aufgebraucht ist");
            Fx.Ring(Player.transform.position, new Color(.5f, .7f, 1f), 2f, .8f);
            GameSession.SaveNow(Player.transform.position);
            return true;
        }


        /// <summary>Holt eine Fertigkeit vom Lehrer – einmalig, danach unabhängig vom Lehrer.</summary>
        public Battle.TrainResult Train(string npcId, string skillId)
        {
            // The lookup result is ignored; an unknown teacher id passes a default NPC on to
            // Battle.Train.
            Db.TryNpc(npcId, out var npc);
            var r = Battle.Train(Player.Unit, skillId, npc);
            // On success the banner, ring, SkillLearned event and save follow; any other result is
            // only returned to the caller.
            if (r == Battle.TrainResult.Ok)
            {
                RaiseBanner("Gelernt: " + Db.Skill(skillId).Name.De);
                if (Player != null) Fx.Ring(Player.transform.position, new Color(1f, .8f, .35f), 2f, .6f);
                SkillLearned?.Invoke(skillId);
                GameSession.SaveNow(Player.transform.position);
            }
            return r;
        }

        public event Action<string> SkillLearned;

        /// <summary>
        /// Shows progress above the player's head for counted kill and collect objectives, and
        /// announces when a quest is ready to hand in. Finished quests show nothing.
        /// </summary>
        private void OnQuestChanged(string questId)
        {
            var q = Quests.Get(questId);
            if (q == null || Player == null || q.Status == QuestStatus.Done) return;
            Vector3 head = Player.transform.position + Vector3.up * (Player.Height + .8f);
            for (int i = 0; i < q.Def.Objectives.Count; i++)
            {
                var o = q.Def.Objectives[i];
                // Only objectives needing more than one unit, with progress from 1 up to the
                // count, are shown. Example: Count 5 with progress 3 shows "Label: 3/5"; Count 1
                // or progress 0 shows nothing.
                if (q.Progress[i] <= 0 || o.Count <= 1 || q.Progress[i] > o.Count) continue;
                if (o.Kind == ObjectiveKind.Kill || o.Kind == ObjectiveKind.Collect)
                    FloatingText?.Invoke(head, $"{o.Label.De}: {q.Progress[i]}/{o.Count}",
                        new Color(1f, .92f, .6f), .75f);
            }
            // The banner names the turn-in NPC looked up by the quest's TurnInId.
            if (q.Status == QuestStatus.Ready)
                Banner?.Invoke(q.Def.Name.De + " – bereit zur Abgabe bei " + Db.Npc(q.Def.TurnInId).Name.De);
        }

        private void CheckAreas()
        {
            // Polled every frame; a dead player earns no exploration credit.
            if (Player == null || Player.Unit.IsDead) return;
            Vector3 p = Player.transform.position;
            foreach (var a in _areas)
                if (a != null && a.Contains(p) && Quests.WantsExplore(a.areaId))
                    Quests.OnExplore(a.areaId);
        }

        /// <summary>
        /// Casts a skill from the local player at a target unit id and a world point.
        /// </summary>
        public Drasatia.Sim.Combat.CastResult UseSkill(string skillId, int targetId, Vector3 point)
        {
            if (Player == null) return Drasatia.Sim.Combat.CastResult.NoTarget;
            // On a co-op client the cast is checked and its cooldown marked on the replica before
            // the request goes to the host. Ok is returned at once, and a later host refusal
            // arrives through SkillFailed.
            if (_coop != null)
            {
                // Vorhersage: sofort prüfen und als benutzt markieren.
                var pred = Battle.CanUse(Player.Unit, skillId, targetId, ToVec(point), out _);
                if (pred != Drasatia.Sim.Combat.CastResult.Ok) return pred;
                Battle.MarkUsed(Player.Unit, skillId);
                _coop.UseSkill(skillId, targetId, ToVec(point));
                return Drasatia.Sim.Combat.CastResult.Ok;
            }
            // Without co-op the simulation resolves the cast directly and its result is returned.
            return Battle.UseSkill(Player.Unit.Id, skillId, targetId, ToVec(point));
        }

        /// <summary>
        /// Tries to pick up a drop; returns true when the pickup went through or was requested from
        /// the host.
        /// </summary>
        public bool PickUp(int dropId)
        {
            if (Player == null) return false;
            var drop = Battle.GetDrop(dropId);
            // A drop reserved for someone else shows the owner and the remaining seconds rounded
            // up. Example: ReservedUntil 12.3 at time 10 shows "noch 3 s".
            if (drop != null && drop.IsReservedForOther(Player.Unit.Id, Battle.Time))
            {
                var owner = Battle.Get(drop.OwnerId);
                FloatingText?.Invoke(Player.transform.position + Vector3.up * (Player.Height + .5f),
                    "Gehört " + (owner?.Name ?? "jemand anderem") + $" (noch {Mathf.CeilToInt(drop.ReservedUntil - Battle.Time)} s)",
                    new Color(.85f, .8f, .7f), .8f);
                return false;
            }
            // A co-op client checks the horizontal pickup range on its replica, then asks the host
            // and reports success optimistically; the loot view is removed later when the
            // LootPicked event arrives.
            if (_coop != null)
            {
                var d = Battle.GetDrop(dropId);
                if (d == null || Drasatia.Sim.Combat.Vec3.DistanceXZ(Player.Unit.Position, d.Position) > Battle.PickupRange) return false;
                _coop.PickUp(dropId);   // der Server rückt nach – BeuteGenommen räumt auf
                return true;
            }
            // Solo pickup happens in Battle and is saved immediately.
            if (!Battle.PickUp(Player.Unit.Id, dropId)) return false;
            GameSession.SaveNow(Player.transform.position);
            return true;
        }

        /// <summary>
        /// Recomputes stats without refilling health or resources, rebuilds the figure if the look
        /// changed, then saves.
        /// </summary>
        public void GearChanged()
        {
            Battle.RefreshPlayerStats(Player.Unit, fill: false);
            RefreshPlayerLook();
            GameSession.SaveNow(Player.transform.position);
            // In der Gruppe geht der neue Bogen oder Stab über den Sheet-Austausch
            // an die anderen – sie sehen es Sekunden später in der Waffenhand.
        }

        /// <summary>Die Figur spiegelt die Ausrüstung wider — Rüstung und Bogen wechseln, sobald sie angelegt werden.</summary>
        public void RefreshPlayerLook()
        {
            if (Player == null) return;
            // The key summarises what is visible from the sheet, so changes that do not alter the
            // look skip the costly figure rebuild.
            string key = CharacterAssembler.LookKey(Db, Sheet);
            if (key == _lookKey) return;
            _lookKey = key;
            var figure = CharacterAssembler.BuildPlayer(catalog, Db, Sheet,
                GameSession.Current?.Appearance ?? Appearance.Default, null);
            Player.ReplaceFigure(figure);
        }
        /// <summary>
        /// Live view of all unit views; do not modify _views while enumerating it.
        /// </summary>
        public IEnumerable<UnitView> Views => _views.Values;
        /// <summary>
        /// Returns null for units with no view here, such as units not yet announced by a snapshot.
        /// </summary>
        public UnitView ViewOf(int id) => _views.TryGetValue(id, out var v) ? v : null;

        /// <summary>
        /// Seconds until revival shown to the player. Set to RespawnDelay on death and counted down
        /// in Update while the player is dead.
        /// </summary>
        public float RespawnCountdown { get; private set; }

        // ------------------------------------------------------------------ Start

        private void Awake()
        {
            // Order matters: Db and Battle must exist and the co-op client be known before
            // SpawnPlayer, which spawns a replica unit in co-op, and the soul stone must be found
            // before the spawn position is picked.
            Instance = this;
            Db = ContentService.Db;
            // The combat random stream is seeded from the tick count, so each run rolls
            // differently.
            Battle = new Battle(Db, new SeededRandom((ulong)Environment.TickCount));
            CoopSession.Ensure();
            // A co-op client turns its Battle into a replica and hands it to the client, which
            // fills it from host snapshots.
            if (CoopSession.IsClient)
            {
                _coop = CoopSession.Current.Client;
                Battle.IsReplica = true;
                _coop.Replica = Battle;
            }

            var soul = UnityEngine.Object.FindFirstObjectByType<SoulStone>();
            _soulStone = soul != null ? soul.transform : null;

            // Server mode strips the presentation and has no local player; otherwise the player is
            // spawned before creatures.
            if (ServerMode) DedicatedServer.StripPresentation();
            else SpawnPlayer();

            // Im Gruppenspiel bestimmt der Host, was in der Welt steht – der Client hat
            // keine eigene Spawn-Liste (und würde sonst dieselben Wesen ein zweites Mal
            // sehen, nur ohne gültige Ids zum Angreifen).
            if (_coop == null)
                foreach (var sp in UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
                    for (int i = 0; i < sp.count; i++) SpawnFrom(sp);

            // A quest log stored in the session is reused, so quest progress survives scene
            // changes.
            Quests = GameSession.Quests ?? new QuestLog(Db);
            // Seeded from the tick count XORed with a constant, so its seed differs from the
            // combat stream's seed in the same frame.
            _questRng = new SeededRandom((ulong)Environment.TickCount ^ 11400714819323198485UL);
            // Only kills credited to the local player's unit advance quests; co-op clients get
            // kill credit through OnCoopKill instead.
            Battle.KillCredit += (player, dead) =>
            {
                if (player == Player?.Unit) Quests.OnKill(dead.Creature.Id, _questRng);
            };
            GameSession.Saved += OnSaved;
            // Wired after Quests exists, because the co-op kill handler writes into the quest log.
            if (_coop != null) WireCoopClient();
            Quests.Changed += OnQuestChanged;
            foreach (var ns in UnityEngine.Object.FindObjectsByType<NpcSpot>(FindObjectsSortMode.None))
                SpawnNpc(ns);
            _areas = UnityEngine.Object.FindObjectsByType<QuestArea>(FindObjectsSortMode.None);
            _doors = UnityEngine.Object.FindObjectsByType<SceneDoor>(FindObjectsSortMode.None);
            _waystones.Clear();
            // Cleared before filling so the waystone list holds only this scene's stones.
            _waystones.AddRange(UnityEngine.Object.FindObjectsByType<Waystone>(FindObjectsSortMode.None));
        }

        /// <summary>
        /// Unsubscribes from every session-owned object it subscribed to in Awake and SpawnPlayer,
        /// so the outgoing world is not called after a scene change.
        /// </summary>
        private void OnDestroy()
        {
            GameSession.Saved -= OnSaved;
            // Charakterbogen und Aufgaben gehören der Sitzung und überdauern diese Welt.
            if (Quests != null) Quests.Changed -= OnQuestChanged;
            if (_sheet != null) _sheet.LeveledUp -= OnLeveledUp;
            if (_coop != null) UnwireCoopClient();
            if (Instance == this) Instance = null;
        }

        // ---------------------------------------------------------------- Orte

        private void CheckDoors()
        {
            // Polled every frame; doors are ignored while the player is dead.
            if (Player == null || Player.Unit.IsDead) return;
            Vector3 p = Player.transform.position;
            foreach (var d in _doors)
            {
                if (d == null) continue;
                // Stepping outside a door arms it; standing inside an unarmed door does nothing.
                if (!d.Contains(p)) { _armed.Add(d); continue; }
                if (!_armed.Contains(d)) continue;      // noch nicht aus dieser Schwelle herausgetreten
                // Clearing all armed doors means only one transition can fire, and the player must
                // leave and re-enter a door to trigger it again.
                _armed.Clear();                         // ein Übergang gleichzeitig
                if (Net.CoopSession.Active)             // in der Gruppe gibt es noch keinen gemeinsamen Weg
                {
                    RaiseBanner("In der Gruppe nicht möglich – erst die Gruppe verlassen (F9)");
                    return;
                }
                // Travelling is raised before the session loads the target scene with its arrival
                // spawn id.
                Travelling?.Invoke(d.targetScene, d.targetSpawn);
                GameSession.Travel(d.targetScene, d.targetSpawn);
                return;
            }
        }

        /// <summary>
        /// Builds a standalone NPC object at the spot's position and rotation; unknown NPC ids are
        /// logged and skipped.
        /// </summary>
        private void SpawnNpc(NpcSpot spot)
        {
            if (!Db.TryNpc(spot.npcId, out var def))
            {
                Debug.LogWarning($"[DRASATIA] NPC \"{spot.npcId}\" fehlt in world.json");
                return;
            }
            var root = new GameObject("Npc_" + def.Id);
            root.transform.SetPositionAndRotation(spot.transform.position, spot.transform.rotation);
            var figure = CharacterAssembler.BuildLook(catalog, Db, def.Look, def.Id);
            var view = root.AddComponent<NpcView>();
            view.Init(def, figure, catalog.FindClip(def.Look.IdleClip));
            _npcs.Add(view);
        }

        /// <summary>
        /// Talking requires a living player within 3.7 units; it turns the NPC toward the player,
        /// gives talk credit to quests and opens the dialog.
        /// </summary>
        public bool Interact(NpcView npc)
        {
            if (Player == null || npc == null || Player.Unit.IsDead) return false;
            if (Vector3.Distance(Player.transform.position, npc.transform.position) > 3.7f) return false;
            npc.TalkTo(Player.transform, 8f);
            Quests.OnTalk(npc.Def.Id);
            DialogOpened?.Invoke(npc);
            return true;
        }

        public bool AcceptQuest(string questId)
        {
            // Fails without a sheet or when the quest log refuses the quest at the player's level;
            // success announces the quest and saves.
            if (Sheet == null || !Quests.Accept(questId, Sheet.Level)) return false;
            Banner?.Invoke("Neue Aufgabe: " + Db.Quest(questId).Name.De);
            GameSession.SaveNow(Player.transform.position);
            return true;
        }

        public bool TurnInQuest(string questId, string npcId)
        {
            if (Sheet == null) return false;
            // XP is granted through Battle.GrantXp, so a level-up from a quest reward produces the
            // same simulation events as one from combat.
            if (!Quests.TryTurnIn(questId, npcId, Sheet, _questRng,
                xp => Battle.GrantXp(Player.Unit, xp, 0, default(Vec3)), out var r)) return false;
            Banner?.Invoke("Aufgabe abgeschlossen: " + Db.Quest(questId).Name.De);
            // Gold and item texts start at different heights above the head so they do not
            // overlap.
            if (r.Gold > 0) FloatingText?.Invoke(Player.transform.position + Vector3.up * (Player.Height + .9f),
                $"+{r.Gold} Gold", new Color(1f, .85f, .35f), .9f);
            if (r.Item != null) FloatingText?.Invoke(Player.transform.position + Vector3.up * (Player.Height + 1.3f),
                r.Item.Name, new Color(.6f, .75f, 1f), .9f);
            Fx.Burst(Player.transform.position + Vector3.up, new Color(1f, .85f, .4f), 40, 3f, .12f, 1f);
            GameSession.SaveNow(Player.transform.position);
            return true;
        }

        // ------------------------------------------------------------------ Spawn

        private void SpawnPlayer()
        {
            // Without a session a default character is started, so the scene can be played
            // directly.
            if (GameSession.Current == null)
                GameSession.StartNew(new CharacterSheet("Wanderer", Db.Race("aldriner"), Db.Class("bladesmaster"), Gender.Male),
                    Appearance.Default);
            var save = GameSession.Current;
            var sheet = save.Sheet;

            // Spawn position priority, lowest first: the origin, 2.5 units in front of the soul
            // stone, the saved position when the save is for this scene and not at the origin on X
            // and Z, a matching pending scene spawn anchor, and on a co-op client the host's
            // chosen spawn.
            Vector3 spawn = _soulStone != null ? _soulStone.position + _soulStone.forward * 2.5f : Vector3.zero;
            if (save.Scene == gameObject.scene.name && (save.PosX != 0 || save.PosZ != 0))
                spawn = new Vector3(save.PosX, save.PosY, save.PosZ);

            // Beim Tor erscheint er innerhalb. Der Aufkleber im Ziel trägt die Blickrichtung.
            Quaternion? face = null;
            // The pending spawn id is consumed here whether or not an anchor with that id exists,
            // so it cannot affect a later load.
            if (GameSession.PendingSpawn != null)
            {
                var anchor = UnityEngine.Object.FindObjectsByType<SceneSpawn>(FindObjectsSortMode.None)
                    .FirstOrDefault(sp => sp.spawnId == GameSession.PendingSpawn);
                if (anchor != null) { spawn = anchor.transform.position; face = anchor.transform.rotation; }
                GameSession.PendingSpawn = null;
            }

            Drasatia.Sim.Combat.Unit unit;
            // A co-op client creates its unit as a replica under the host's id and fills its stats
            // itself from the sheet.
            if (_coop != null)
            {
                spawn = UnitView.ToWorld(_coop.Spawn);      // wo der Host einen freien Flecken sieht
                unit = Battle.SpawnReplica(_coop.LocalUnitId, sheet, null, 0, sheet.Level,
                    ToVec(spawn));
                Battle.RefreshPlayerStats(unit, fill: true);  // Modell-Raten, voll
            }
            else unit = Battle.SpawnPlayer(sheet, ToVec(spawn));

            var figure = CharacterAssembler.BuildPlayer(catalog, Db, sheet, save.Appearance);
            // Remembering the key now prevents RefreshPlayerLook from rebuilding the figure that
            // was just built.
            _lookKey = CharacterAssembler.LookKey(Db, sheet);
            // CreateView also registers the player in _views under its unit id.
            Player = CreateView(unit, figure, "Idle_Loop", "Walk_Loop", "Jog_Fwd_Loop", "Hit_Chest", "Death01", spawn);
            Mount = Player.gameObject.AddComponent<Mount>();
            Mount.Init(Player, catalog);
            Player.name = "Player_" + sheet.Name;
            if (face != null) Player.transform.rotation = face.Value;

            if (cameraRig != null) cameraRig.target = Player.transform;

            _sheet = sheet;
            // Level-ups save immediately; OnDestroy unsubscribes through _sheet.
            sheet.LeveledUp += OnLeveledUp;
        }

        private void OnLeveledUp(int level) => GameSession.SaveNow(Player.transform.position);

        /// <summary>
        /// Spawns one creature of a spawn point's kind, with a random level, position and facing,
        /// and remembers the spawn point for its respawn.
        /// </summary>
        private void SpawnFrom(SpawnPoint sp)
        {
            var def = Db.Creature(sp.creatureId);
            // The level is drawn from the overlap of the spawn point's and the creature's ranges;
            // the integer Random.Range excludes its maximum, hence the +1. Example: point 3–6,
            // creature 4–8 gives Range(4, 7), so levels 4 to 6.
            int level = UnityEngine.Random.Range(Mathf.Max(sp.minLevel, def.MinLevel), Mathf.Min(sp.maxLevel, def.MaxLevel) + 1);

            var offset = UnityEngine.Random.insideUnitCircle * sp.radius;
            Vector3 pos = sp.transform.position + new Vector3(offset.x, 0, offset.y);
            // The random point is snapped to the nearest NavMesh position within 3 units; if none
            // is found the raw point is used.
            if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var hit, 3f, -1)) pos = hit.position;

            var unit = Battle.SpawnCreature(def.Id, level, ToVec(pos));
            // The simulation may promote the creature; any non-normal rank gets elite visuals.
            var rank = Battle.MaybePromote(unit);
            var view = SpawnCreatureView(unit, pos);
            if (rank != EliteRank.Normal) MarkElite(view, rank);
            view.transform.rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);
            _homeOf[unit.Id] = sp;
        }

        /// <summary>
        /// Elite rank scales the model by 1.22 with an orange light of intensity 3; any other
        /// non-normal rank scales by 1.12 with a blue light of intensity 2.
        /// </summary>
        private static void MarkElite(UnitView view, EliteRank rank)
        {
            view.Anim.transform.localScale *= rank == EliteRank.Elite ? 1.22f : 1.12f;
            var glow = rank == EliteRank.Elite ? new Color(1f, .55f, .15f) : new Color(.55f, .75f, 1f);
            var l = new GameObject("EliteGlow").AddComponent<Light>();
            l.transform.SetParent(view.transform, false);
            l.transform.localPosition = new Vector3(0, .5f, 0);
            l.type = LightType.Point; l.color = glow; l.range = 3.5f;
            l.intensity = rank == EliteRank.Elite ? 3f : 2f;
        }

        /// <summary>
        /// Builds and registers a creature view. Off a co-op client it gets a MonsterBrain; on a
        /// client it is marked replicated and moved by host data.
        /// </summary>
        private UnitView SpawnCreatureView(Drasatia.Sim.Combat.Unit unit, Vector3 pos)
        {
            var def = unit.Creature;
            var figure = CharacterAssembler.BuildCreature(catalog, Db, def);
            // Scaling is applied only when the look's scale differs from 1 by more than 0.01.
            if (Mathf.Abs(def.Look.Scale - 1f) > 0.01f) figure.transform.localScale *= def.Look.Scale;
            var view = CreateView(unit, figure, def.Look.IdleClip, def.Look.MoveClip, def.Look.MoveClip,
                def.Look.HitClip, def.Look.DeathClip, pos);
            if (_coop != null)
            {
                view.Replicated = true;     // der Host denkt, nicht wir
            }
            else view.Brain = new MonsterBrain(unit);
            view.name = $"{def.Id}_{unit.Id}";
            return view;
        }

        /// <summary>
        /// Creates the holder object, initialises its view with the given clip names and registers
        /// it under the unit id, replacing any earlier view with that id.
        /// </summary>
        private UnitView CreateView(Drasatia.Sim.Combat.Unit unit, GameObject figure,
            string idle, string walk, string run, string hit, string death, Vector3 pos)
        {
            var holder = new GameObject("Unit_" + unit.Id);
            holder.transform.position = pos;
            var view = holder.AddComponent<UnitView>();
            view.Init(unit, figure, catalog, idle, walk, run, hit, death);
            // Warping is done only when the agent is already on the NavMesh.
            if (view.Agent.isOnNavMesh) view.Agent.Warp(pos);
            _views[unit.Id] = view;
            return view;
        }

        // ------------------------------------------------------------------ Takt

        private void Update()
        {
            // Per frame: fixed-step simulation, steering, co-op movement, event handling, position
            // polls, due timers, respawn countdown and autosave.
            float dt = Time.deltaTime;
            _clock += dt;
            // Frame time is capped at 0.25 s before accumulating, so a long stall runs at most 5
            // ticks. Example: a 1 s frame adds 0.25 and runs 5 steps, while _clock still advances
            // by the full second.
            _acc += Mathf.Min(dt, 0.25f);
            while (_acc >= Step)
            {
                _acc -= Step;
                // Im Gruppenspiel denkt der Host für die Kreaturen.
                if (_coop == null)
                    foreach (var v in _views.Values.ToList())
                        if (v.Brain != null && !v.Unit.IsDead) v.Brain.Think(Battle, Step);
                Battle.Tick(Step);
            }

            // Steering uses the real frame time every frame, while brains decide only on
            // simulation ticks.
            foreach (var v in _views.Values)
                if (v.Brain != null && !v.Unit.IsDead)
                {
                    Vector3? go = v.Brain.Destination.HasValue ? UnitView.ToWorld(v.Brain.Destination.Value) : null;
                    v.Steer(go, dt);
                    var tgt = Battle.Get(v.Unit.TargetId);
                    // Attacking creatures are turned toward their current target's position.
                    if (tgt != null && v.Brain.State == BrainState.Attack) v.Face(UnitView.ToWorld(tgt.Position));
                }

            // A living co-op client streams its position and heading to the host every frame.
            if (_coop != null && Player != null && !Player.Unit.IsDead)
                _coop.UpdateMove(dt, Player.Unit.Position, Player.transform.eulerAngles.y);

            HandleEvents();
            CheckAreas();
            CheckDoors();
            CheckWaystones();
            // Entering combat while mounted forces a dismount.
            if (Mount != null && Mount.IsMounted && Player != null && Battle.InCombat(Player.Unit))
            {
                Mount.Dismount();
                RaiseBanner("Vom Pferd gestiegen – Kampf!");
            }
            // Walks the timers backwards so removals do not skip entries. Each action runs after
            // its removal, and any timers it adds are appended past the current index, so they
            // wait for a later frame.
            for (int i = _timers.Count - 1; i >= 0; i--)
                if (_timers[i].at <= _clock) { var a = _timers[i].action; _timers.RemoveAt(i); a(); }

            // Clamped at zero so the displayed countdown never goes negative.
            if (Player != null && Player.Unit.IsDead) RespawnCountdown = Mathf.Max(0f, RespawnCountdown - dt);

            // Spielstand regelmäßig sichern.
            _autosave += dt;
            // Saves every 30 s of frame time, but only while a player exists and is alive.
            if (_autosave > 30f && Player != null && !Player.Unit.IsDead)
            {
                _autosave = 0f;
                GameSession.SaveNow(Player.transform.position);
            }
        }

        /// <summary>Führt eine Aktion nach der angegebenen Zeit im Spieltakt aus.</summary>
        private void After(float seconds, Action a) => _timers.Add((_clock + seconds, a));

        /// <summary>
        /// Drains all simulation events once per frame. A solo player or host publishes them to the
        /// co-op session if one exists, then shows each event.
        /// </summary>
        private void HandleEvents()
        {
            var events = Battle.DrainEvents();
            if (_coop == null) CoopSession.Current?.Publish(Time.deltaTime, events);

            int playerId = Player != null ? Player.Unit.Id : -1;
            foreach (var e in events)
            {
                // In server mode only deaths and newly spawned owned units matter; every other
                // event is skipped after that.
                if (ServerMode)
                {
                    if (e.Kind == EventKind.Death) OnDeath(e, ViewOf(e.TargetId));
                    else if (e.Kind == EventKind.Spawned)
                    {
                        var m = Battle.Get(e.TargetId);
                        if (m != null && m.OwnerId != 0 && !_views.ContainsKey(m.Id))
                            SpawnCreatureView(m, UnitView.ToWorld(m.Position));
                    }
                    continue;
                }
                // Erfahrung und Stufenaufstieg zählen nur für den eigenen Spieler.
                if ((e.Kind == EventKind.XpGained || e.Kind == EventKind.LevelUp)
                    && e.TargetId != playerId) continue;
                var src  = ViewOf(e.SourceId);
                var dst = ViewOf(e.TargetId);
                CombatEventSeen?.Invoke(e, src, dst);

                switch (e.Kind)
                {
                    case EventKind.SkillUsed:
                        OnSkillUsed(e, src, dst);
                        break;

                    case EventKind.AttackUsed:
                        // Creature basic attacks: face the event position, play the attack clip,
                        // and for ranged attacks fire a projectile of at least speed 10.
                        if (src == null) break;
                        src.Face(UnitView.ToWorld(e.Position));
                        src.PlayAction(catalog.FindClip(src.Unit.Creature.Look.AttackClip), 1.3f);
                        var atk = src.Unit.Creature.Attack;
                        if (atk.IsRanged && dst != null)
                            Fx.Projectile(src.transform.position + Vector3.up * 1.4f,
                                dst.transform.position + Vector3.up * dst.Height * 0.6f,
                                SkillVisuals.ColorOf(atk.School), Mathf.Max(10f, atk.ProjectileSpeed));
                        break;

                    case EventKind.Damage:
                        // The damage number, hit reaction and impact are delayed until the
                        // projectile would arrive; position, text and colour are captured now.
                        float d = DelayFor(e, src, dst);
                        Vector3 p = dst != null ? dst.transform.position + Vector3.up * dst.Height
                                                : UnitView.ToWorld(e.Position);
                        bool mine = dst != null && dst == Player;
                        // Damage to the local player is red, other crits are gold and the rest
                        // white; crits add "!" and show larger.
                        Color c = mine ? new Color(1f, .3f, .25f) : e.Crit ? new Color(1f, .85f, .3f) : Color.white;
                        int amt = Mathf.RoundToInt(e.Amount);
                        string txt = amt + (e.Crit ? "!" : "");
                        After(d, () =>
                        {
                            FloatingText?.Invoke(p, txt, c, e.Crit ? 1.5f : 1f);
                            // A target that died meanwhile does not play its hit animation.
                            if (dst != null && !dst.Unit.IsDead) dst.PlayHit();
                            if (dst != null) SchoolFx.Impact(dst.transform.position + Vector3.up * dst.Height * .6f,
                                e.School, e.Crit ? 1.4f : 1f);
                        });
                        break;

                    case EventKind.Heal:
                        if (dst != null && FloatingText != null)
                            FloatingText(dst.transform.position + Vector3.up * dst.Height, "+" + Mathf.RoundToInt(e.Amount), new Color(.4f, 1f, .45f), 1f);
                        break;

                    case EventKind.Miss:
                    case EventKind.Dodge:
                        if (dst != null && FloatingText != null)
                            FloatingText(dst.transform.position + Vector3.up * dst.Height,
                                e.Kind == EventKind.Miss ? "Verfehlt" : "Ausgewichen", new Color(.75f, .75f, .75f), .8f);
                        break;

                    case EventKind.Absorbed:
                        if (dst != null && FloatingText != null)
                            FloatingText(dst.transform.position + Vector3.up * dst.Height, "Absorbiert", new Color(.6f, .85f, 1f), .8f);
                        break;

                    case EventKind.XpGained:
                        if (Player != null && FloatingText != null)
                            FloatingText(Player.transform.position + Vector3.up * (Player.Height + .4f),
                                $"+{Mathf.RoundToInt(e.Amount)} EP", new Color(.75f, .55f, 1f), .9f);
                        break;

                    case EventKind.LevelUp:
                        {
                            // The event amount holds the new level; skills with exactly that
                            // required level are listed as newly available from a teacher.
                            int lv = Mathf.RoundToInt(e.Amount);
                            var offer = Battle.TrainerOffer(Player?.Unit, null)
                                .Where(k => k.RequiredLevel == lv).Select(k => k.Name.De).ToList();
                            Banner?.Invoke($"Stufe {lv} erreicht" +
                                (offer.Count > 0 ? " – beim Lehrer: " + string.Join(", ", offer) : ""));
                            if (Player != null)
                            {
                                Fx.Ring(Player.transform.position, new Color(1f, .8f, .35f), 3f, .8f);
                                Fx.Burst(Player.transform.position + Vector3.up, new Color(1f, .85f, .4f), 60, 4f, .15f, 1.2f);
                            }
                            // A co-op client does not save here; its level changes are saved in
                            // OnCoopXp.
                            if (_coop != null) break;
                            GameSession.SaveNow(Player.transform.position);
                            break;
                        }

                    case EventKind.Death:
                        OnDeath(e, dst);
                        break;

                    case EventKind.Yell:
                        // For yells the event's SkillId field carries the shouted text.
                        if (src != null) FloatingText?.Invoke(src.transform.position + Vector3.up * (src.Height + .8f), e.SkillId, new Color(1f, .45f, .35f), 1.1f);
                        Banner?.Invoke((src?.Unit.Name) + ": „" + e.SkillId + "“");
                        break;

                    case EventKind.LootDropped:
                        {
                            // The event amount holds the drop id; a drop Battle no longer knows
                            // creates no view.
                            var drop = Battle.GetDrop(Mathf.RoundToInt(e.Amount));
                            if (drop == null) break;
                            _loot[drop.Id] = LootView.Create(drop);
                            break;
                        }
                    case EventKind.LootPicked:
                    case EventKind.LootExpired:
                        int dropId = Mathf.RoundToInt(e.Amount);
                        // The view is destroyed only when Battle has really lost the drop, so an
                        // event that does not remove it keeps the view.
                        if (Battle.GetDrop(dropId) == null && _loot.TryGetValue(dropId, out var lootView))
                        {
                            _loot.Remove(dropId);
                            if (lootView != null) UnityEngine.Object.Destroy(lootView.gameObject);
                        }
                        if (e.Kind == EventKind.LootPicked && Player != null && e.SourceId == playerId)
                            FloatingText?.Invoke(Player.transform.position + Vector3.up * (Player.Height + .6f),
                                "Beute aufgehoben", new Color(1f, .85f, .4f), .8f);
                        break;

                    case EventKind.Spawned:
                        // Only units with a nonzero OwnerId that have no view yet get one here.
                        var m = Battle.Get(e.TargetId);
                        if (m != null && m.OwnerId != 0 && !_views.ContainsKey(m.Id))
                        {
                            var mv = SpawnCreatureView(m, UnitView.ToWorld(m.Position));
                            Fx.Ring(mv.transform.position, new Color(.5f, .9f, .8f), 1.5f, .6f);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Seconds until a hit should appear. Uses the skill's projectile speed, or a ranged
        /// creature's attack speed of at least 10; zero speed gives a fixed 0.08 s. Example: 12
        /// units at speed 20 gives 0.6 s.
        /// </summary>
        private float DelayFor(CombatEvent e, UnitView src, UnitView dst)
        {
            if (src == null || dst == null) return 0f;
            float spd = 0f;
            // A known skill decides the speed even if it is 0; the creature branch is used only
            // when the event has no known skill.
            if (e.SkillId != null && Db.TrySkill(e.SkillId, out var s)) spd = s.Combat.ProjectileSpeed;
            else if (src.Unit.Creature != null && src.Unit.Creature.Attack.IsRanged)
                spd = Mathf.Max(10f, src.Unit.Creature.Attack.ProjectileSpeed);
            if (spd <= 0f) return 0.08f;
            return Vector3.Distance(src.transform.position, dst.transform.position) / spd;
        }

        /// <summary>
        /// Plays the caster's animation and visuals for a skill event. The clip depends on skill
        /// and class, and the colour on the skill's school.
        /// </summary>
        private void OnSkillUsed(CombatEvent e, UnitView src, UnitView dst)
        {
            // The local player casting while mounted is dismounted first.
            if (src != null && src == Player && Mount != null && Mount.IsMounted)
                Mount.Dismount();
            if (src == null || !Db.TrySkill(e.SkillId, out var skill)) return;

            var classId = src.Unit.Sheet?.Class.Id ?? "";
            var (clip, rate) = SkillVisuals.ClipFor(skill, classId);
            var target = UnitView.ToWorld(e.Position);
            if (dst != null && dst != src) src.Face(dst.transform.position);
            else if (skill.Target == SkillTarget.Ground) src.Face(target);
            src.PlayAction(catalog.FindClip(clip), rate);

            // Die Farbe kommt aus der Schule der Fertigkeit.
            Drasatia.Sim.School school = SkillVisuals.SchoolOf(skill);
            Color col = SkillVisuals.ColorOf(school);
            var c = skill.Combat;
            // Spell-scaled damage or any heal counts as magic and gets a glow at the caster's
            // hand.
            bool magic = c.Damage?.Scale == ScaleKind.Spell || c.Heal != null;
            Vector3 casterHand = src.transform.position + Vector3.up * src.Height * 0.75f
                               + src.transform.forward * 0.4f;
            if (magic) SchoolFx.CastGlow(casterHand, school);
            // Magische Sofort-Treffer bekommen eine leuchtende Kugel, Geschosse fliegen
            // in der Farbe ihrer Schule.
            if (school == Drasatia.Sim.School.Arcane && dst != null && c.ProjectileSpeed <= 0f)
                SchoolFx.Bolt(casterHand, dst.transform.position + Vector3.up * dst.Height * 0.6f, col, 0.18f);
            else if (c.ProjectileSpeed > 0f && dst != null)
                Fx.Projectile(casterHand, dst.transform.position + Vector3.up * dst.Height * 0.6f, col, c.ProjectileSpeed);
            if (skill.Target == SkillTarget.Area)
            {
                Fx.Ring(src.transform.position, col, c.Radius, .6f);
                SchoolFx.Impact(src.transform.position + Vector3.up * .8f, school, 1.3f);
            }
            // Eine Fertigkeit mit eigener Choreografie ersetzt den gewöhnlichen Bodeneffekt.
            bool signature = SignatureFx.Play(skill.Id,
                src.transform.position, casterHand,
                dst != null ? dst.transform.position : target,
                c.Radius, dst != null ? dst.Height : 1.8f);
            // Ground skills without a signature effect get a blast 0.3 s later, with a radius of
            // at least 1.
            if (skill.Target == SkillTarget.Ground && !signature)
                After(.3f, () => SchoolFx.GroundBlast(target, school, Mathf.Max(1f, c.Radius)));
            // Self and ally skills mark the receiver, or the caster when there is no target view;
            // heals get a holy impact, other skills a burst in the school colour.
            if (skill.Target == SkillTarget.Self || skill.Target == SkillTarget.Ally)
            {
                Vector3 holder = (dst ?? src).transform.position;
                if (c.Heal != null)
                    SchoolFx.Impact(holder + Vector3.up * .8f, Drasatia.Sim.School.Holy, 1.2f);
                else
                    Fx.Burst(holder + Vector3.up, col, 24, 2f, .12f, .8f);
                Fx.Ring(holder, col, 1.2f, .5f);
            }
        }


        /// <summary>
        /// Decides who handles a death. On a co-op client only the local player's countdown starts,
        /// and everything else belongs to the host. Otherwise companions and the player are revived
        /// after RespawnDelay, and creatures are cleared after CorpseTime.
        /// </summary>
        private void OnDeath(CombatEvent e, UnitView dead)
        {
            if (dead == null) return;
            if (dead == Player && _coop != null)
            {
                // Die Wiederbelebung kommt vom Host – hier läuft nur der Zähler.
                RespawnCountdown = RespawnDelay; PlayerDeathChanged?.Invoke(true);
                return;
            }
            if (_coop != null) return;                   // der Tod und der Ausweichpunkt gehören dem Host
            // Mitspieler fällt: er steht wieder auf, nachdem der Zähler abgelaufen ist.
            if (dead != Player && dead.Unit.IsPlayer)
            {
                var remote = dead.Unit;
                After(RespawnDelay, () =>
                {
                    // The companion is revived only if its unit still exists, as it may have left
                    // during the delay.
                    if (Battle.Get(remote.Id) != null) Battle.Revive(remote, ToVec(CoopSpawnPoint()), .5f);
                });
                return;
            }
            if (dead == Player)
            {
                RespawnCountdown = RespawnDelay; PlayerDeathChanged?.Invoke(true);
                After(RespawnDelay, () =>
                {
                    // The local player comes back 2.5 units in front of the soul stone, or at the
                    // origin without one.
                    Vector3 at = _soulStone != null ? _soulStone.position + _soulStone.forward * 2.5f : Vector3.zero;
                    Battle.Revive(Player.Unit, ToVec(at), .5f);
                    Fx.Ring(at, new Color(.5f, .85f, 1f), 2.5f, 1f);
                    PlayerDeathChanged?.Invoke(false);
                });
                return;
            }

            int id = dead.Unit.Id;
            // Corpse removal takes the view and unit out at once; the spawn point then waits its
            // remaining time, so the total from death is respawnSeconds when that is at least 8.
            // Example: 30 s gives 8 + 22.
            After(CorpseTime, () =>
            {
                _views.Remove(id);
                Battle.Remove(id);
                if (dead != null) Destroy(dead.gameObject);

                // Kreaturen eines Spawnpunkts kehren nach dessen Wartezeit zurück.
                if (_homeOf.TryGetValue(id, out var sp))
                {
                    _homeOf.Remove(id);
                    After(Mathf.Max(0f, sp.respawnSeconds - CorpseTime), () => SpawnFrom(sp));
                }
            });
        }

        /// <summary>Wo ein Gefährte aufwacht: beim Seelenstein, falls es einen gibt –
        /// sonst neben dem eigenen Spieler.</summary>
        public Vector3 CoopSpawnPoint()
        {
            // A random sideways offset of up to 1.5 units keeps companions reviving at the soul
            // stone from standing in one spot.
            if (_soulStone != null)
                return _soulStone.position + _soulStone.forward * 2.5f
                     + _soulStone.right * UnityEngine.Random.Range(-1.5f, 1.5f);
            return Player != null ? Player.transform.position + Vector3.right * 2f : Vector3.zero;
        }

        /// <summary>
        /// Adds a host-side view for a joining companion; a unit id that already has a view is
        /// ignored.
        /// </summary>
        public void AddRemotePlayer(Drasatia.Sim.Combat.Unit unit, SavedCharacter save)
        {
            if (_views.ContainsKey(unit.Id)) return;
            var figure = CharacterAssembler.BuildPlayer(catalog, Db, save.Sheet, save.Appearance, null);
            var view = CreateView(unit, figure, "Idle_Loop", "Walk_Loop", "Jog_Fwd_Loop",
                "Hit_Chest", "Death01", UnitView.ToWorld(unit.Position));
            view.Replicated = true;
            view.name = "Mitspieler_" + save.Sheet.Name;
            if (!ServerMode) Fx.Ring(view.transform.position, new Color(.5f, .85f, 1f), 2f, .8f);
        }

        /// <summary>
        /// Removes the companion's view and its simulation unit; unknown ids do nothing.
        /// </summary>
        public void RemoveRemotePlayer(int unitId)
        {
            if (!_views.TryGetValue(unitId, out var v)) return;
            _views.Remove(unitId);
            Battle.Remove(unitId);
            if (v != null) Destroy(v.gameObject);
        }

        /// <summary>Zeigt einen Mitspieler mit seiner aktuellen Ausrüstung.</summary>
        public void RefreshRemoteLook(int unitId, SavedCharacter save)
        {
            // Updates only other players' figures, rebuilding on every call without the look-key
            // check.
            if (!_views.TryGetValue(unitId, out var v) || v == Player) return;
            v.ReplaceFigure(CharacterAssembler.BuildPlayer(catalog, Db, save.Sheet, save.Appearance));
        }

        // ------------------------------------------------------------------ Mehrspieler

        private CoopClient _coop;
        // Der Seelenstein – hier kommt man nach dem Ableben wieder zu sich
        private Transform _soulStone;

        /// <summary>
        /// True only when this world runs as a co-op client with a replica Battle.
        /// </summary>
        public bool IsCoopClient => _coop != null;

        public static bool ServerMode => DedicatedServer.IsActive;

        /// <summary>Nach dem Sichern erfahren die Mitspieler vom neuen Stand.</summary>
        private void OnSaved()
        {
            // After a save a client sends its sheet to the host, while a host broadcasts its own;
            // without co-op nothing is sent.
            var co = Net.CoopSession.Current;
            if (co == null) return;
            if (_coop != null) _coop.SendSheet(GameSession.Current);
            else co.Host?.BroadcastLocalSheet();
        }

        /// <summary>
        /// Every handler added here must be removed in UnwireCoopClient. The sheet is sent right
        /// away so the host knows this player's current state.
        /// </summary>
        private void WireCoopClient()
        {
            _coop.Snapshot += OnCoopSnapshot;
            _coop.PlayerInfo += OnCoopPlayerInfo;
            _coop.PlayerGone += OnCoopPlayerGone;
            _coop.KillCredit += OnCoopKill;
            _coop.XpGained += OnCoopXp;
            _coop.Reward += OnCoopReward;
            _coop.SkillFailed += OnCoopSkillFailed;
            _coop.SendSheet(GameSession.Current);
        }

        private void UnwireCoopClient()
        {
            _coop.Snapshot -= OnCoopSnapshot;
            _coop.PlayerInfo -= OnCoopPlayerInfo;
            _coop.PlayerGone -= OnCoopPlayerGone;
            _coop.KillCredit -= OnCoopKill;
            _coop.XpGained -= OnCoopXp;
            _coop.Reward -= OnCoopReward;
            _coop.SkillFailed -= OnCoopSkillFailed;
            // The replica link is cleared only if it still points at this world's Battle.
            if (_coop.Replica == Battle) _coop.Replica = null;
        }

        /// <summary>
        /// Applies snapshot changes to views. Added units without a view get one; companions use
        /// their saved appearance or the default, and creatures get elite marks from their rank.
        /// Removed units lose their views, and revived ones bring the local player back.
        /// </summary>
        private void OnCoopSnapshot(Drasatia.Sim.Net.SnapshotChanges ch)
        {
            foreach (var u in ch.Added)
            {
                if (_views.ContainsKey(u.Id)) continue;
                if (Player != null && u.Id == Player.Unit.Id) continue;   // die eigene Stufe lebt im Sheet
                if (u.IsPlayer)
                {
                    _coop.Players.TryGetValue(u.Id, out var save);
                    var look = CharacterAssembler.BuildPlayer(catalog, Db, u.Sheet,
                        save?.Appearance ?? Appearance.Default);
                    var v = CreateView(u, look, "Idle_Loop", "Walk_Loop", "Jog_Fwd_Loop",
                        "Hit_Chest", "Death01", UnitView.ToWorld(u.Position));
                    v.Replicated = true;
                    v.name = "Mitspieler_" + u.Name;
                }
                else
                {
                    var v = SpawnCreatureView(u, UnitView.ToWorld(u.Position));
                    if (u.Rank != EliteRank.Normal) MarkElite(v, u.Rank);
                }
            }
            foreach (var id in ch.Removed)
            {
                // The local player's view is never destroyed by a snapshot; it waits for the
                // revive.
                if (Player != null && id == Player.Unit.Id) continue;      // Wiederbelebung setzt auf
                if (!_views.TryGetValue(id, out var v)) continue;
                _views.Remove(id);
                if (v != null) Destroy(v.gameObject);
            }
            foreach (var u in ch.Revived)
            {
                if (Player == null || u.Id != Player.Unit.Id) continue;
                // Only the local player is moved on revival; the warp puts the agent at the host's
                // position.
                Player.Agent.Warp(UnitView.ToWorld(u.Position));
                Fx.Ring(Player.transform.position, new Color(.5f, .85f, 1f), 2.5f, 1f);
                PlayerDeathChanged?.Invoke(false);
            }
        }

        private void OnCoopPlayerInfo(int unitId, SavedCharacter save)
        {
            RefreshRemoteLook(unitId, save);
        }

        private void OnCoopPlayerGone(int unitId)
        {
            if (!_views.TryGetValue(unitId, out var v)) return;
            // The local player's own view is kept even if the host reports this id as gone.
            if (v == Player) return;       // nur der eigene Sitz geht, wenn wir ihn selbst räumen
            _views.Remove(unitId);
            Battle.Remove(unitId);
            if (v != null) Destroy(v.gameObject);
        }

        private void OnCoopKill(string creatureId) => Quests.OnKill(creatureId, _questRng);

        /// <summary>
        /// Applies host-granted XP to the sheet; stats are refreshed without refilling, and the
        /// game is saved only when the level changed.
        /// </summary>
        private void OnCoopXp(long amount)
        {
            if (Sheet == null) return;
            int before = Sheet.Level;
            Sheet.AddXp(amount);
            if (Sheet.Level != before)
            {
                Battle.RefreshPlayerStats(Player.Unit, fill: false);
                GameSession.SaveNow(Player.transform.position);
            }
        }

        /// <summary>
        /// Adds host-granted gold and items directly to the sheet and saves.
        /// </summary>
        private void OnCoopReward(long gold, List<Item> items)
        {
            if (Sheet == null) return;
            if (gold > 0) Sheet.Gear.AddGold(gold);
            foreach (var it in items) Sheet.Gear.AddToBag(it);
            if (Player != null)
                FloatingText?.Invoke(Player.transform.position + Vector3.up * (Player.Height + .6f),
                    "Beute aufgehoben", new Color(1f, .85f, .4f), .8f);
            GameSession.SaveNow(Player.transform.position);
        }

        private void OnCoopSkillFailed(Drasatia.Sim.Combat.CastResult r, string skillId)
        {
            // Unser eigener Einwand (Wiederaufladung, Mangel) ist vor Ort schon sichtbar.
            if (Player != null && r != Drasatia.Sim.Combat.CastResult.Cooldown
                && r != Drasatia.Sim.Combat.CastResult.NotEnoughResource)
                FloatingText?.Invoke(Player.transform.position + Vector3.up * (Player.Height + .5f),
                    "Nicht möglich", new Color(.8f, .8f, .8f), .7f);
        }

        // ----------------------------------------------------------------- Koordinaten

        public static Vec3 ToVec(Vector3 v) => new Vec3(v.x, v.y, v.z);

    }
}
