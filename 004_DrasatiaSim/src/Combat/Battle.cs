/*
 * Battle keeps every unit and loot drop of one fight in id-keyed dictionaries and moves them
 * forward only through Tick(dt). It reports what happened as CombatEvent objects, which collect in
 * an internal buffer until DrainEvents hands them out. Commands such as UseSkill and
 * CreatureAttack check their preconditions and then feed damage into ResolveHit, which rolls hit,
 * dodge and crit through the shared IRandom, applies armor and passes the result to ApplyDamage.
 * ApplyDamage drains absorb shields, lowers HP and calls Kill at zero, and Kill hands out loot
 * through DropLoot and XP through GrantXp. Player stats are rebuilt by RefreshPlayerStats after
 * any sheet, rank or level change. With IsReplica set, Tick only counts down timers, and units and
 * drops arrive with ids supplied through SpawnReplica and AddReplicaDrop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasatia.Sim.Combat
{
    /// <summary>
    /// Deterministische Kampf-Simulation. Kennt weder Zeit noch Grafik –
    /// nur Delta-Zeiten. Eingaben sind Kommandos, Ausgaben sind Ereignisse.
    /// </summary>
    public sealed class Battle
    {
        /// <summary>
        /// Base global cooldown, divided by 1 + AttackSpeedBonus in UseSkill and MarkUsed; with a
        /// bonus of 0.25 it becomes 0.8 s.
        /// </summary>
        public const float GlobalCooldown = 1.0f;
        /// <summary>
        /// A unit counts as in combat while Time minus its LastCombatTime is under 5 s. Enter
        /// refreshes that timestamp on every hit and hostile aura.
        /// </summary>
        public const float OutOfCombatDelay = 5.0f;
        /// <summary>
        /// Applied before armor reduction, so a 100-point hit that crits becomes 150 and is then
        /// reduced by armor.
        /// </summary>
        public const float CritMultiplier = 1.5f;
        /// <summary>
        /// Search radius around the previous chain victim for the next jump. Each jump also
        /// multiplies damage by 0.75.
        /// </summary>
        public const float ChainRadius = 6f;
        /// <summary>
        /// Area and ground skills hit at most the 8 enemies nearest the center. Chain jumps are not
        /// limited by this.
        /// </summary>
        public const int MaxAreaTargets = 8;              // harte Obergrenze für Flächeneffekte

        private readonly ContentDb _db;
        /// <summary>
        /// Every random roll in the simulation goes through this generator. Adding, removing or
        /// reordering a Next() call shifts every later roll for the same seed.
        /// </summary>
        private readonly IRandom _rng;
        /// <summary>
        /// Dead units stay in this dictionary because Kill only flags them. Only Remove deletes an
        /// entry, and SpawnReplica overwrites one.
        /// </summary>
        private readonly Dictionary<int, Unit> _units = new();
        /// <summary>
        /// Filled by Emit and Inject, and emptied only by DrainEvents.
        /// </summary>
        private readonly List<CombatEvent> _events = new();
        /// <summary>
        /// Id for the next locally spawned unit. SpawnReplica raises it past any externally
        /// supplied id so the two never collide.
        /// </summary>
        private int _nextId = 1;

        /// <summary>
        /// Simulated seconds summed from Tick. LastCombatTime, ExpiresAt and ReservedUntil are all
        /// compared against this clock.
        /// </summary>
        public float Time { get; private set; }
        public IEnumerable<Unit> Units => _units.Values;
        public ContentDb Content => _db;

        // ── Beute ────────────────────────────────────────────────────────────
        public const float LootLifetime = 120f;       // Sekunden
        /// <summary>
        /// Living players within this XZ distance of the corpse share XP and loot, together with
        /// any living player attacker at any distance.
        /// </summary>
        public const float GroupRange = 40f;
        /// <summary>
        /// Seconds a round-robin drop stays reserved for its chosen owner.
        /// </summary>
        public const float LootReserveSeconds = 30f;
        public LootMode LootMode { get; set; }
        /// <summary>
        /// Grows by one for each reserved drop and is taken modulo the group size, so consecutive
        /// kills rotate through the Id-sorted group.
        /// </summary>
        private int _roundRobin;

        /// <summary>
        /// Chance of a random item, used only when the creature's rank yields no guaranteed rarity.
        /// </summary>
        public float ItemDropChance { get; set; } = 0.45f;
        /// <summary>
        /// Compared against one Next() value per kill; if it passes, gold is rolled.
        /// </summary>
        public float GoldDropChance { get; set; } = 0.75f;

        /// <summary>
        /// Drop ids count from 1, and AddReplicaDrop raises this past external ids.
        /// </summary>
        private int _nextDrop = 1;
        private readonly Dictionary<int, LootDrop> _drops = new();
        /// <summary>
        /// Maximum XZ distance between a player and a drop for PickUp.
        /// </summary>
        public const float PickupRange = 4f;

        public IEnumerable<LootDrop> Drops => _drops.Values;
        /// <summary>
        /// Returns null for an unknown or already removed drop id.
        /// </summary>
        public LootDrop GetDrop(int id) => _drops.TryGetValue(id, out var d) ? d : null;

        public Battle(ContentDb db, IRandom rng)
        {
            // Both dependencies are required; a null argument throws immediately.
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _rng = rng ?? throw new ArgumentNullException(nameof(rng));
        }

        /// <summary>
        /// Returns null for unknown ids, and most callers treat null as "no such unit".
        /// </summary>
        public Unit Get(int id) => _units.TryGetValue(id, out var u) ? u : null;

        public List<CombatEvent> DrainEvents()
        {
            // Returns a new list and clears the buffer, so each event is delivered once and the
            // caller owns the returned list.
            var copy = new List<CombatEvent>(_events);
            _events.Clear();
            return copy;
        }

        private void Emit(CombatEvent e) => _events.Add(e);

        // ── Spawning / Entfernen ────────────────────────────────────────────

        public Unit SpawnPlayer(CharacterSheet sheet, Vec3 position)
        {
            // Player units have no creature definition and take their resource kind from the
            // class; the unit starts at the sheet's level.
            var u = new Unit(_nextId++, Team.Players, sheet.Name, sheet.Level, sheet, null,
                             sheet.Class.Resource, 0)
            {
                Position = position,
                Home = position,
                BaseMoveSpeed = 5.5f
            };
            // fill: true sets HP to the new maximum. Rage starts at 0, while every other resource
            // starts full.
            RefreshPlayerStats(u, fill: true);
            _units[u.Id] = u;
            // Source and target are both the new player.
            Emit(new CombatEvent(EventKind.Spawned, u.Id, u.Id, 0, false, School.Physical, null, position));
            return u;
        }

        public Unit SpawnCreature(string creatureId, int level, Vec3 position, int ownerId = 0, float lifetime = 0)
        {
            var c = _db.Creature(creatureId);
            // Clamps the level to 1..Rules.LevelCap; a requested level of 0 becomes 1.
            level = Math.Max(1, Math.Min(Rules.LevelCap, level));
            var owner = ownerId != 0 ? Get(ownerId) : null;
            // A summon joins its owner's team. If the owner id does not resolve to a unit, the
            // summon falls back to Monsters.
            var team = owner?.Team ?? Team.Monsters;

            // Creatures always use Energy as their resource and take the German display name.
            var u = new Unit(_nextId++, team, c.Name.De, level, null, c, ResourceKind.Energy, ownerId)
            {
                Position = position,
                Home = position,
                BaseMoveSpeed = c.Speed,
                Lifetime = lifetime,
                MaxHp = c.MaxHpAt(level),
                Armor = c.Armor + 4 * (level - 1),
                CritChance = 0.05f,
                DodgeChance = 0.03f
            };
            // Creatures start at full HP. Unlike players, they get fixed 5% crit and 3% dodge and
            // 4 extra armor per level above 1, so base armor 10 at level 5 becomes 26.
            u.Hp = u.MaxHp;
            _units[u.Id] = u;
            // The Spawned event names the owner as source, which is 0 for a wild creature.
            Emit(new CombatEvent(EventKind.Spawned, ownerId, u.Id, 0, false, School.Physical, null, position));
            return u;
        }

        /// <summary>Entfernt eine Einheit OHNE Seiteneffekt (kein Tod, keine Beute). Für Phasenwechsel am Boden.</summary>
        public void Remove(int id) => _units.Remove(id);

        /// <summary>
        /// When true, Tick skips all gameplay and only counts down GCD, cooldowns and aura
        /// durations.
        /// </summary>
        public bool IsReplica { get; set; }
        public float ReplicaTime { get; internal set; }

        /// <summary>Beim Client: Einheit mit autoritativer Id anlegen.</summary>
        public Unit SpawnReplica(int id, CharacterSheet sheet, CreatureDef c, int ownerId,
                                 int level, Vec3 pos)
        {
            var owner = ownerId != 0 ? Get(ownerId) : null;
            // A sheet makes the unit a player. Otherwise it takes the owner's team, or Monsters
            // when there is no owner.
            var team = sheet != null ? Team.Players : owner?.Team ?? Team.Monsters;
            // Only identity, team, position and speed are set here. HP, armor and the other stats
            // stay at the Unit defaults, and no Spawned event is emitted.
            var u = new Unit(id, team, sheet != null ? sheet.Name : c.Name.De, level, sheet, c,
                sheet != null ? sheet.Class.Resource : ResourceKind.Energy, ownerId)
            {
                Position = pos, Home = pos,
                BaseMoveSpeed = sheet != null ? 5.5f : c.Speed
            };
            // Overwrites any existing unit with the same id.
            _units[id] = u;
            // An incoming id of 40 forces local ids to start at 41 or higher.
            _nextId = Math.Max(_nextId, id + 1);
            return u;
        }

        /// <summary>
        /// Adds an externally received event to the same buffer without applying any of its
        /// effects.
        /// </summary>
        public void Inject(CombatEvent e) => _events.Add(e);

        /// <summary>
        /// Sets GCD and cooldown exactly as UseSkill does but spends no resource and applies no
        /// effects. An unknown skill id is ignored.
        /// </summary>
        public void MarkUsed(Unit u, string skillId)
        {
            if (u == null || !_db.TrySkill(skillId, out var skill)) return;
            u.Gcd = GlobalCooldown / (1f + u.AttackSpeedBonus);
            // A 10 s cooldown with an attack speed bonus of 0.25 is stored as 8 s.
            if (skill.Cooldown > 0) u.Cooldowns[skillId] = skill.Cooldown / (1f + u.AttackSpeedBonus);
        }

        public LootDrop AddReplicaDrop(int id, Vec3 pos, long gold, IEnumerable<Item> items,
                                       int ownerId = 0, float reservedFor = 0f)
        {
            // ExpiresAt is float.MaxValue, so the expiry loop in Tick never removes this drop; it
            // leaves only through RemoveDrop or PickUp.
            var d = new LootDrop(id, pos, float.MaxValue)
                { Gold = gold, OwnerId = ownerId, ReservedUntil = Time + reservedFor };
            if (items != null) d.Items.AddRange(items);
            _drops[id] = d;
            // Keeps locally generated drop ids above every replicated one.
            _nextDrop = Math.Max(_nextDrop, id + 1);
            return d;
        }
        public bool RemoveDrop(int id) => _drops.Remove(id);

        /// <summary>
        /// Ersetzt das Datenblatt eines Spielers zur LAUFZEIT (Inventar/Skill/Equip).
        /// Das Unit-Objekt bleibt – Kampfstatus, Cooldowns und Auren bleiben erhalten.
        /// Abgelehnt für Gegner und ohne Datenblatt.
        /// </summary>
        public void ReplaceSheet(Unit u, CharacterSheet sheet)
        {
            // Non-players and a null sheet are ignored silently.
            if (u == null || !u.IsPlayer || sheet == null) return;
            u.Sheet = sheet;
            // The unit's rank dictionary becomes the sheet's own, so later rank changes on the
            // unit are visible through the sheet.
            u.Ranks = sheet.SkillRanks;        // ggf. neu aufgebaut
            // fill is false, so the HP fraction is kept; for example, 40 of 80 HP becomes 50 of a
            // new 100.
            RefreshPlayerStats(u, false);
        }

        /// <summary>
        /// Hebt eine Normal-Kreatur auf einen höheren Rang.
        /// Nur Normale werden hochgestuft – Wächter (IsBoss) lassen sich nicht verändern.
        /// </summary>
        public bool Promote(Unit u, EliteRank rank, EliteTrait trait = EliteTrait.None)
        {
            // Only wild creatures qualify; summons (OwnerId != 0) and players are refused.
            if (u?.Creature == null || u.IsPlayer || u.OwnerId != 0) return false;
            if (u.Creature.IsBoss) return false;               // Wächter
            // Refusing Normal is what makes MaybePromote report Normal when the roll gives no
            // upgrade.
            if (rank == EliteRank.Normal) return false;

            u.Rank = rank;
            // Only Champions keep a trait; any other rank discards the rolled trait.
            u.Trait = rank == EliteRank.Champion ? trait : EliteTrait.None;
            // The rank factors multiply the current values, so promoting a unit twice stacks them.
            u.MaxHp *= Elites.HpFactor(rank);
            u.DamageFactor *= Elites.DamageFactor(rank);
            // Genau EIN Leitmotiv je Champion.
            switch (u.Trait)
            {
                // Each trait adds its own multiplier on top of the rank factors; Tough, for
                // example, gives another ×1.4 HP and ×1.5 armor.
                case EliteTrait.Swift:   u.BaseMoveSpeed *= 1.35f; break;
                case EliteTrait.Tough:   u.MaxHp *= 1.4f; u.Armor *= 1.5f; break;
                case EliteTrait.Frenzied: u.BaseAttackSpeed += 0.4f; break;
                case EliteTrait.Mighty:  u.DamageFactor *= 1.15f; break;
            }
            // The unit is refilled to its new maximum, so promoting a damaged creature also heals
            // it.
            u.Hp = u.MaxHp;
            return true;
        }

        /// <summary>
        /// Würfelt, ob die Kreatur mit einem höheren Rang auftritt.
        /// Gibt den gewürfelten Rang zurück. Deterministisch über den Battle-RNG.
        /// </summary>
        public EliteRank MaybePromote(Unit u)
        {
            // Two rolls are always drawn, even when Promote refuses, so the random stream advances
            // the same way whatever the unit is.
            var (rank, trait) = Elites.Roll(_rng.Next(), _rng.Next());
            if (!Promote(u, rank, trait)) return EliteRank.Normal;
            return rank;
        }

        /// <summary>Datenblatt eines Spielers nach Level/Gear/Skill-Änderung neu berechnen.</summary>
        public void RefreshPlayerStats(Unit u, bool fill = false)
        {
            var s = u.Sheet;
            var d = s.Derived;
            // The HP fraction is captured before MaxHp changes so it can be reapplied afterwards.
            // A unit with MaxHp 0 counts as full.
            float hpFraction = u.MaxHp > 0 ? u.Hp / u.MaxHp : 1f;
            u.Level = s.Level;
            // Percentage passives are summed; two ranks of 5% give ×1.10 on the derived MaxHp.
            u.MaxHp = d.MaxHp * (1f + PassiveSum(u, PassiveStat.MaxHpPct));
            u.MaxResource = d.MaxResource;
            // Gear armor is truncated to int before Rules.Armor combines it with Agi. The result
            // is then scaled by ArmorPct passives.
            u.Armor = Rules.Armor((int)s.Gear.Total(ItemStat.Armor), s.Attributes.Agi)
                      * (1f + PassiveSum(u, PassiveStat.ArmorPct));
            // Crit passives add flat chance. Dodge takes the derived value unchanged.
            u.CritChance = d.CritChance + PassiveSum(u, PassiveStat.CritChance);
            u.DodgeChance = d.DodgeChance;

            // Neue Fähigkeiten automatisch lernen, sobald Level/Voraussetzung stimmen (ohne Trainer)
            foreach (var sk in _db.Skills)
                if ((sk.ClassId == s.Class.Id || sk.RaceId == s.Race.Id) && !Rules.NeedsTrainer(sk) &&
                    sk.RequiredLevel <= s.Level && u.RankOf(sk.Id) == 0)
                    u.Ranks[sk.Id] = 1;

            // The auto-learn loop above runs before the fill, so newly learned passives already
            // count in the HP written here.
            if (fill)
            {
                u.Hp = u.MaxHp;
                // A Rage user starts empty; every other resource is filled to max.
                u.ResourceValue = s.Class.Resource == ResourceKind.Rage ? 0 : u.MaxResource;
            }
            else
            {
                // Keeps the old fraction but never drops below 1 HP or exceeds the new max.
                u.Hp = Math.Min(u.MaxHp, Math.Max(1, hpFraction * u.MaxHp));
            }
            // Trims the resource when MaxResource shrank, for example after a respec.
            u.ResourceValue = Math.Min(u.ResourceValue, u.MaxResource);
        }

        /// <summary>Verteilt einen Fähigkeitenpunkt in den Baum. Liefert true bei Erfolg.</summary>
        public bool TryRankUp(Unit u, string skillId)
        {
            // Only class skills can be ranked here; racial skills are not learnable through
            // points.
            if (!u.IsPlayer || !_db.TrySkill(skillId, out var sk)) return false;
            if (sk.ClassId != u.Sheet.Class.Id) return false;              // nur eigene Klasse erlernbar
            if (sk.RequiredLevel > u.Level) return false;
            int cur = u.RankOf(skillId);
            if (cur >= sk.MaxRank) return false;
            // The first rank of a trainer skill must come from Train. Later ranks may use points.
            if (cur == 0 && Rules.NeedsTrainer(sk)) return false;           // erster Rang nur beim Trainer
            foreach (var req in sk.Requires)
                if (u.RankOf(req) == 0) return false;
            // The skill point is spent only after every other check has passed, so a refused
            // rank-up costs nothing.
            if (!u.Sheet.TrySpendSkillPoint()) return false;

            u.Ranks[skillId] = cur + 1;
            // Rebuilds stats so that passive ranks take effect immediately.
            RefreshPlayerStats(u);
            return true;
        }

        /// <summary>
        /// Stellt eine Einheit VOLLSTÄNDIG her – auf MaxHp/MaxResource und
        /// ohne Aufstieg-Nebeneffekte. Wut bleibt unverändert.
        /// </summary>
        public void RestoreFull(Unit u)
        {
            // Dead units are skipped; Revive is the way back.
            if (u == null || u.IsDead) return;
            u.Hp = u.MaxHp;
            // Rage is left untouched, since a full Rage bar is not its resting state.
            if (u.Resource != ResourceKind.Rage) u.ResourceValue = u.MaxResource;
        }

        /// <summary>Trainer bieten nur die lernbaren Fähigkeiten ihrer Klasse an.</summary>
        public TrainResult CanTrain(Unit u, string skillId, NpcDef trainer = null)
        {
            // The checks run in a fixed order, and the first failing one decides the result; a
            // known skill reports Known even if the level is also too low.
            if (u == null || !u.IsPlayer || !_db.TrySkill(skillId, out var sk)) return TrainResult.Unknown;
            if (sk.ClassId != u.Sheet.Class.Id) return TrainResult.WrongClass;
            // With no trainer given, any class skill counts as taught.
            if (trainer != null && !trainer.Teaches(sk.ClassId)) return TrainResult.NotTaught;
            if (u.RankOf(skillId) > 0) return TrainResult.Known;
            if (sk.RequiredLevel > u.Level) return TrainResult.TooLow;
            foreach (var req in sk.Requires)
                if (u.RankOf(req) == 0) return TrainResult.MissingRequirement;
            // Gold is only compared here; Train spends it.
            if (u.Sheet.Gear.Gold < Rules.TrainCost(sk.RequiredLevel)) return TrainResult.NotEnoughGold;
            return TrainResult.Ok;
        }

        public TrainResult Train(Unit u, string skillId, NpcDef trainer = null)
        {
            // Train repeats the full CanTrain check, so it is safe to call without checking first.
            var r = CanTrain(u, skillId, trainer);
            if (r != TrainResult.Ok) return r;
            var sk = _db.Skill(skillId);
            // Cost depends on the skill's required level, not on the player's level.
            u.Sheet.Gear.SpendGold(Rules.TrainCost(sk.RequiredLevel));
            // Training sets rank 1 directly and spends no skill point.
            u.Ranks[skillId] = 1;                               // beim Trainer: kein Punkt nötig
            RefreshPlayerStats(u);
            return TrainResult.Ok;
        }

        /// <summary>Was der Trainer anbietet: alle noch nicht erlernten Trainer-Fähigkeiten der Klasse.</summary>
        public List<SkillDef> TrainerOffer(Unit u, NpcDef trainer = null)
        {
            var list = new List<SkillDef>();
            // Non-players and a null unit get an empty list.
            if (u == null || !u.IsPlayer) return list;
            foreach (var sk in _db.Skills)
                if (sk.ClassId == u.Sheet.Class.Id && Rules.NeedsTrainer(sk) && u.RankOf(sk.Id) == 0)
                    if (trainer == null || trainer.Teaches(sk.ClassId))
                        list.Add(sk);
            // Sorts by required level, then by ordinal id, so the offer order is stable across
            // runs and cultures.
            list.Sort((a, b) => a.RequiredLevel == b.RequiredLevel
                ? string.CompareOrdinal(a.Id, b.Id) : a.RequiredLevel.CompareTo(b.RequiredLevel));
            return list;
        }

        /// <summary>Umverteilung: alle Klassenpunkte zurück gegen Goldgebühr.</summary>
        public bool Respec(Unit u)
        {
            // Respec is refused in combat; InCombat compares the unit's last combat time with
            // Time.
            if (u == null || !u.IsPlayer || InCombat(u)) return false;
            long cost = Rules.RespecCost(u.Level);
            // Gold is spent before anything is reset, so a player without enough gold changes
            // nothing.
            if (!u.Sheet.Gear.SpendGold(cost)) return false;
            // Baum UND Grundwerte zurücksetzen – "alles wieder freigeben".
            u.Sheet.ResetSkillRanks();
            u.Sheet.ResetAttributes();
            RefreshPlayerStats(u);
            // Rebuilding stats keeps the HP fraction; this line additionally caps HP at the new
            // maximum.
            u.Hp = Math.Min(u.Hp, u.MaxHp);
            return true;
        }

        /// <summary>Summe der passiven Skill-Punkte eines bestimmten Effekttyps.</summary>
        private float PassiveSum(Unit u, PassiveStat stat)
        {
            // Adds PerRank × rank for every ranked skill whose passive targets this stat; ranks 2
            // and 1 with 0.05 each give 0.15. Ranked ids that are not in the database are skipped.
            float sum = 0f;
            foreach (var kv in u.Ranks)
            {
                if (_db.TrySkill(kv.Key, out var sk) &&
                    sk.Combat.Passive != null && sk.Combat.Passive.Stat == stat)
                    sum += sk.Combat.Passive.PerRank * kv.Value;
            }
            return sum;
        }

        /// <summary>
        /// target is set only for Enemy, Ally and self skills; Ground skills leave it null.
        /// </summary>
        public CastResult CanUse(Unit u, string skillId, int targetId, Vec3 point, out Unit target)
        {
            target = null;
            // The order of the checks decides which reason is returned; a stunned caster on
            // cooldown reports Stunned.
            if (u == null || u.IsDead) return CastResult.Dead;
            if (u.IsStunned) return CastResult.Stunned;
            if (!_db.TrySkill(skillId, out var skill)) return CastResult.UnknownSkill;
            if (skill.Kind == SkillKind.Passive) return CastResult.Passive;
            if (u.RankOf(skillId) == 0) return CastResult.NotLearned;
            if (u.CooldownRemaining(skillId) > 0) return CastResult.Cooldown;
            if (u.Gcd > 0) return CastResult.GlobalCooldown;
            // The 0.0001 tolerance lets float rounding pass a cost that exactly matches the
            // remaining resource.
            if (u.ResourceValue + 0.0001f < skill.Cost) return CastResult.NotEnoughResource;

            var c = skill.Combat;
            switch (skill.Target)
            {
                case SkillTarget.Enemy:
                    target = Get(targetId);
                    if (target == null || target.IsDead) return CastResult.NoTarget;
                    if (target.Team == u.Team) return CastResult.InvalidTarget;
                    // Range checks use XZ distance plus 0.5; a range of 5 accepts up to 5.5.
                    if (Vec3.DistanceXZ(u.Position, target.Position) > c.Range + 0.5f) return CastResult.OutOfRange;
                    break;
                case SkillTarget.Ally:
                    target = Get(targetId);
                    // A missing, dead or hostile ally target falls back to the caster, so
                    // self-casting always works.
                    if (target == null || target.IsDead || target.Team != u.Team) target = u;
                    if (Vec3.DistanceXZ(u.Position, target.Position) > c.Range + 0.5f) return CastResult.OutOfRange;
                    break;
                case SkillTarget.Ground:
                    if (Vec3.DistanceXZ(u.Position, point) > c.Range + 0.5f) return CastResult.OutOfRange;
                    break;
                default:
                    // Self and Area skills use the caster as the target.
                    target = u;
                    break;
            }
            return CastResult.Ok;
        }

        /// <summary>Fähigkeit einsetzen. Ressourcen und Cooldown werden bei Erfolg sofort verbraucht.</summary>
        public CastResult UseSkill(int casterId, string skillId, int targetId = 0, Vec3 point = default)
        {
            var u = Get(casterId);
            var check = CanUse(u, skillId, targetId, point, out var target);
            if (check != CastResult.Ok) return check;

            var skill = _db.Skill(skillId);
            var combat = skill.Combat;
            int rank = u.RankOf(skillId);

            // Cost is paid before Gain is added. Gain is scaled by ResourceGainPct and capped at
            // MaxResource.
            u.ResourceValue -= skill.Cost;
            if (skill.Gain > 0) GainResource(u, skill.Gain);
            u.Gcd = GlobalCooldown / (1f + u.AttackSpeedBonus);
            if (skill.Cooldown > 0) u.Cooldowns[skillId] = skill.Cooldown / (1f + u.AttackSpeedBonus);

            // The event position is the ground point, else the target's position, else the
            // caster's.
            Emit(new CombatEvent(EventKind.SkillUsed, u.Id, target?.Id ?? 0, 0, false,
                 School.Physical, skillId,
                 skill.Target == SkillTarget.Ground ? point : target?.Position ?? u.Position));
            // Jede SCHÄDIGENDE Aktion bricht die Tarnung.
            if (combat.Damage != null || combat.Effects.Any(e => !e.IsBeneficial))
                BreakStealth(u);

            // Zielauflösung
            var targets = new List<Unit>();
            // Enemy skills hit only the checked target. Ally and self skills leave the list empty.
            if (skill.Target == SkillTarget.Enemy) targets.Add(target);
            else if (skill.Target == SkillTarget.Area || skill.Target == SkillTarget.Ground)
            {
                // Area skills center on the caster; Ground skills center on the chosen point.
                Vec3 center = skill.Target == SkillTarget.Ground ? point : u.Position;
                // EnemiesNear is sorted by distance, so the cap keeps the 8 nearest.
                targets.AddRange(EnemiesNear(u, center, combat.Radius).Take(MaxAreaTargets));
            }

            // Schaden
            if (combat.Damage != null)
            {
                float factor = 1f;
                foreach (var t in targets)
                    DealSkillDamage(u, t, skill, rank, factor);
                // Chains start only from a single-target hit; area hits never chain.
                if (combat.Chain > 0 && targets.Count == 1)
                {
                    Unit prev = targets[0];
                    var hit = new HashSet<int> { prev.Id };
                    for (int i = 0; i < combat.Chain; i++)
                    {
                        // The factor compounds per jump: 0.75 on the first, 0.5625 on the second,
                        // 0.42 on the third.
                        factor *= 0.75f;
                        // The next victim is the nearest enemy of the caster around the previous
                        // victim that has not yet been hit. The chain ends early when none is
                        // left.
                        var next = EnemiesNear(u, prev.Position, ChainRadius).FirstOrDefault(e => !hit.Contains(e.Id));
                        if (next == null) break;
                        DealSkillDamage(u, next, skill, rank, factor);
                        hit.Add(next.Id);
                        prev = next;
                    }
                }
            }

            // Heilung
            if (combat.Heal != null)
            {
                // A Pct heal is a share of the recipient's MaxHp, with 0.2 healing 200 of 1000.
                // Otherwise the heal is rolled, scaled and multiplied by level and rank like
                // damage.
                float amount = combat.Heal.Pct > 0
                    ? combat.Heal.Pct * (target ?? u).MaxHp
                    : Roll(combat.Heal.Min, combat.Heal.Max) * Scale(u, combat.Heal.Scale) * RankLevel(u, rank);
                Heal(u, target ?? u, amount, skillId);
            }

            // Auren – Schadens-Auren wirken nur auf Gegner, Heilende auf Verbündete
            foreach (var e in combat.Effects)
            {
                // Beneficial effects go to a friendly target or else the caster. Harmful ones go
                // to the resolved targets, or to a hostile single target, skipping anyone already
                // killed by this cast.
                if (e.IsBeneficial)
                    ApplyAura(target != null && target.Team == u.Team ? target : u, e, u, skillId, rank);
                else
                    foreach (var t in (targets.Count > 0 ? targets : (target != null && target.Team != u.Team ? new List<Unit> { target } : targets)).Where(v => !v.IsDead))
                        ApplyAura(t, e, u, skillId, rank);
            }

            // Beschwörung: lebt für die angegebene Dauer und übernimmt das Ziel des Beschwörers
            if (combat.Summon != null)
            {
                // Without a ground point, the summon appears at a (1, 0, 1) offset from the
                // caster.
                var pos = skill.Target == SkillTarget.Ground ? point : u.Position + new Vec3(1, 0, 1);
                // The summon uses the caster's level and, through the owner id, joins the caster's
                // team.
                var pet = SpawnCreature(combat.Summon.CreatureId, u.Level, pos, u.Id, combat.Summon.Duration);
                pet.TargetId = u.TargetId;
            }
            return CastResult.Ok;
        }

        /// <summary>
        /// Lazily evaluated; each enumeration rechecks death, team and distance at that moment.
        /// </summary>
        private IEnumerable<Unit> EnemiesNear(Unit u, Vec3 center, float radius)
            => _units.Values.Where(o => !o.IsDead && o.Team != u.Team &&
                                        Vec3.DistanceXZ(o.Position, center) <= radius)
                            .OrderBy(o => Vec3.DistanceXZ(o.Position, center));

        /// <summary>Stufenabhängiger Multiplikator einer Fähigkeit.</summary>
        private float RankLevel(Unit u, int rank) => (1f + 0.12f * (u.Level - 1)) * (1f + 0.15f * (Math.Max(1, rank) - 1));

        /// <summary>Skalierung einer Fähigkeit nach Nahkampf/Fernkampf/Magie. Kreaturen mit 1.0.</summary>
        private float Scale(Unit u, ScaleKind s)
        {
            // Creatures always scale by 1.
            if (!u.IsPlayer) return 1f;
            var d = u.Sheet.Derived;
            // Spell scaling and any unlisted kind use spell power in percent; 40 spell power gives
            // ×1.4.
            return s switch
            {
                ScaleKind.Melee => d.MeleeMultiplier,
                ScaleKind.Ranged => d.RangedMultiplier,
                _ => 1f + d.SpellPower / 100f
            };
        }

        /// <summary>
        /// Interpolates min..max with one Next() value; 10..20 with 0.3 gives 13.
        /// </summary>
        private float Roll(float min, float max) => min + (max - min) * _rng.Next();

        private void DealSkillDamage(Unit src, Unit dst, SkillDef sk, int rank, float factor)
        {
            var dmg = sk.Combat.Damage;
            // DamagePct on gear is in percent; a gear total of 15 adds 0.15.
            float gearBonus = src.IsPlayer ? src.Sheet.Gear.Total(ItemStat.DamagePct) / 100f : 0f;
            // Level 10, rank 3 gives (1 + 0.12 × 9) × (1 + 0.15 × 2) ≈ 2.70 for the level-and-rank
            // factor.
            float amount = Roll(dmg.Min, dmg.Max) * Scale(src, dmg.Scale) * RankLevel(src, rank) * factor *
                           (1f + PassiveSum(src, PassiveStat.DamagePct) + gearBonus);
            // Spell-scaled damage cannot be dodged but can still miss.
            ResolveHit(src, dst, amount, dmg.School, sk.Id, canDodge: dmg.Scale != ScaleKind.Spell);
        }

        /// <summary>Kreaturenangriff: kein GCD der Spieler, eigener Takt.</summary>
        public bool CreatureAttack(int attackerId, int targetId)
        {
            var a = Get(attackerId);
            var t = Get(targetId);
            // Only creature units may call this. Stunned or dead attackers fail.
            if (a?.Creature == null || a.IsDead || a.IsStunned) return false;
            if (t == null || t.IsDead || t.Team == a.Team) return false;
            // Creatures pace themselves with AttackTimer instead of the player GCD.
            if (a.AttackTimer > 0) return false;
            var atk = a.Creature.Attack;
            if (Vec3.DistanceXZ(a.Position, t.Position) > atk.Range + 0.5f) return false;

            // An interval of 2 s with a bonus of 0.25 gives 1.6 s.
            a.AttackTimer = atk.Interval / (1f + a.AttackSpeedBonus);
            Emit(new CombatEvent(EventKind.AttackUsed, a.Id, t.Id, 0, false, School.Physical, null, t.Position));
            // Each level above 1 adds PerLevel to the roll before DamageFactor, which Promote may
            // have raised.
            float amount = (Roll(atk.Min, atk.Max) + atk.PerLevel * (a.Level - 1)) * a.DamageFactor;
            // Only physical creature attacks can be dodged.
            ResolveHit(a, t, amount, atk.School, null, canDodge: atk.School == School.Physical);
            return true;
        }

        /// <summary>Treffer: Verfehlen → Ausweichen → Krit → Rüstung → Schadensfaktor des Ziels.</summary>
        private void ResolveHit(Unit src, Unit dst, float amount, School school, string skillId, bool canDodge)
        {
            // Both sides enter combat even if the hit misses.
            Enter(src);
            Enter(dst);
            // Damage from a summon is credited to its owner, so the owner can earn XP and loot.
            dst.Attackers.Add(src.OwnerId != 0 ? src.OwnerId : src.Id);
            // A creature without a target turns on the unit that attacked it, not the owner.
            if (dst.Creature != null && dst.TargetId == 0) dst.TargetId = src.Id;

            // Hit chance drops 2% per level the defender is above the attacker; 5 levels above
            // gives 0.85, and it never exceeds 0.95.
            float hitChance = 0.95f - 0.02f * Math.Max(0, dst.Level - src.Level);
            // Miss, dodge and crit each consume a roll in this order, and a miss ends the hit
            // before the dodge roll.
            if (_rng.Next() > hitChance) { Emit(new CombatEvent(EventKind.Miss, src.Id, dst.Id, 0, false, school, skillId, dst.Position)); return; }
            if (canDodge && _rng.Next() < dst.DodgeChance) { Emit(new CombatEvent(EventKind.Dodge, src.Id, dst.Id, 0, false, school, skillId, dst.Position)); return; }

            bool crit = _rng.Next() < src.CritChance;
            if (crit) amount *= CritMultiplier;

            if (school == School.Physical)
            {
                // Armor 100 against a level 10 attacker gives 100 / (100 + 50 + 150) ≈ 0.33.
                // Reduction is capped at 75%.
                float reduction = MathF.Min(0.75f, dst.Armor / (dst.Armor + 50f + 15f * src.Level));
                amount *= 1f - reduction;
            }
            // The target's damage-taken factor applies after armor to every school.
            amount *= dst.DamageTakenFactor;
            ApplyDamage(src, dst, amount, crit, school, skillId);
        }

        private void ApplyDamage(Unit src, Unit dst, float amount, bool crit, School school, string skillId)
        {
            // Rounded and floored at 1, so even a fully reduced hit deals at least 1 before
            // shields.
            amount = Math.Max(1, MathF.Round(amount));
            // Absorptionsschild absorbiert zuerst
            foreach (var shield in dst.AurasInternal.Where(a => a.Spec.Type == EffectType.Absorb).ToList())
            {
                float take = Math.Min(shield.Value, amount);
                shield.Value -= take; amount -= take;
                if (take > 0) Emit(new CombatEvent(EventKind.Absorbed, src.Id, dst.Id, take, false, school, skillId, dst.Position));
                if (shield.Value <= 0) RemoveAura(dst, shield);
                // A fully absorbed hit emits no Damage event, grants no Rage or lifesteal, and
                // cannot kill.
                if (amount <= 0) return;
            }

            dst.Hp -= amount;
            Emit(new CombatEvent(EventKind.Damage, src.Id, dst.Id, amount, crit, school, skillId, dst.Position));
            // Wut-Spieler gewinnen Ressource durch erlittenen Schaden
            if (dst.Resource == ResourceKind.Rage && dst.IsPlayer) GainResource(dst, 3f);

            // Lifesteal heals a share of damage after shields; 0.1 on a 200-point hit heals 20.
            if (src.Lifesteal > 0)
                Heal(src, src, amount * src.Lifesteal, skillId);

            if (dst.Hp <= 0) Kill(dst, src);
        }

        /// <summary>
        /// Heals on dead targets or non-positive amounts do nothing.
        /// </summary>
        private void Heal(Unit src, Unit dst, float amount, string skillId)
        {
            if (dst.IsDead || amount <= 0) return;
            float before = dst.Hp;
            // The heal is rounded and capped at MaxHp. The event reports only what was actually
            // restored.
            dst.Hp = Math.Min(dst.MaxHp, dst.Hp + MathF.Round(amount));
            float actual = dst.Hp - before;
            if (actual > 0) Emit(new CombatEvent(EventKind.Heal, src.Id, dst.Id, actual, false, School.Physical, skillId, dst.Position));
        }

        private void GainResource(Unit u, float amount)
        {
            // ResourceGainPct passives scale every gain; 0.2 turns 3 Rage into 3.6.
            amount *= 1f + PassiveSum(u, PassiveStat.ResourceGainPct);
            u.ResourceValue = Math.Min(u.MaxResource, u.ResourceValue + amount);
        }

        private void ApplyAura(Unit target, EffectSpec e, Unit src, string skillId, int rank)
        {
            // DoT values scale with level, rank and spell power. Absorb values scale with level
            // and rank only. Other effects use their raw amount.
            float amount = e.Type == EffectType.Dot
                ? e.Amount * RankLevel(src, rank) * Scale(src, ScaleKind.Spell)
                : e.Type == EffectType.Absorb ? e.Amount * RankLevel(src, rank) : e.Amount;

            // gleiche Aura auffrischen
            var existing = target.AurasInternal.FirstOrDefault(a => a.SkillId == skillId && a.SourceId == src.Id && a.Spec.Type == e.Type);
            // A reapplied aura from the same skill, source and type resets duration and value and
            // emits no new event.
            if (existing != null) { existing.Remaining = e.Duration; existing.Value = amount; return; }

            var aura = new Aura(e, src.Id, skillId, amount);
            target.AurasInternal.Add(aura);
            // Entering stealth makes every hostile unit that targets the stealthed unit drop its
            // target.
            if (e.Type == EffectType.Stealth)
                foreach (var o in _units.Values)
                    if (o.TargetId == target.Id && o.Team != target.Team) o.TargetId = 0;

            // Harmful auras start combat and credit the attacker just like a hit.
            if (!e.IsBeneficial)
            {
                Enter(src); Enter(target);
                if (target.Creature != null && target.TargetId == 0) target.TargetId = src.Id;
                target.Attackers.Add(src.OwnerId != 0 ? src.OwnerId : src.Id);
            }
            Emit(new CombatEvent(EventKind.AuraApplied, src.Id, target.Id, amount, false, School.Physical, skillId, target.Position));
        }

        private void RemoveAura(Unit u, Aura a)
        {
            u.AurasInternal.Remove(a);
            // Reported with the aura's source and skill so clients can match it to the AuraApplied
            // event.
            Emit(new CombatEvent(EventKind.AuraExpired, a.SourceId, u.Id, 0, false, School.Physical, a.SkillId, u.Position));
        }

        private void BreakStealth(Unit u)
        {
            // The ToList snapshot allows RemoveAura to edit the list while stealth auras are being
            // collected.
            foreach (var a in u.AurasInternal.Where(x => x.Spec.Type == EffectType.Stealth).ToList()) RemoveAura(u, a);
        }

        private void Enter(Unit u) => u.LastCombatTime = Time;
        /// <summary>
        /// Revive sets LastCombatTime to -999, so a revived unit is immediately out of combat.
        /// </summary>
        public bool InCombat(Unit u) => Time - u.LastCombatTime < OutOfCombatDelay;

        private void Kill(Unit dead, Unit killer)
        {
            // All auras are cleared on death, so a pending DoT tick cannot hit the corpse again.
            dead.Hp = 0; dead.IsDead = true;
            dead.AurasInternal.Clear();
            Emit(new CombatEvent(EventKind.Death, killer?.Id ?? 0, dead.Id, 0, false, School.Physical, null, dead.Position));
            // Every unit targeting the dead one loses its target.
            foreach (var u in _units.Values) if (u.TargetId == dead.Id) u.TargetId = 0;

            // Spieler und beschworene Kreaturen geben nichts her
            if (dead.Creature == null || dead.OwnerId != 0) return;

            // XP und Beute nur, wenn Spieler beteiligt waren
            if (!dead.Attackers.Any(id => Get(id)?.IsPlayer == true)) return;
            // Only living player attackers count here, resolved through Get so that removed units
            // drop out.
            var attackers = dead.Attackers.Select(Get).Where(p => p != null && p.IsPlayer && !p.IsDead).ToList();
            // Union removes units that are both near and attackers. Sorting by Id fixes the order
            // used by the round-robin and by the XP loop.
            var group = Units.Where(p => p.IsPlayer && !p.IsDead && Vec3.DistanceXZ(p.Position, dead.Position) <= GroupRange)
                             .Union(attackers).OrderBy(p => p.Id).ToList();
            // Loot is dropped before XP, so the drop exists before any level-up events.
            DropLoot(dead, group);

            // The per-member share comes from the group size and is applied to each member's own
            // kill XP.
            double share = Rules.GroupXpShare(group.Count);
            foreach (var p in group)
            {
                // Each member's XP uses that player's level against the creature's level, then the
                // creature's XP factor, the rank factor and the share.
                int gained = (int)Math.Round(Rules.KillXp(p.Level, dead.Level) * dead.Creature.XpFactor
                                             * Elites.XpFactor(dead.Rank) * share);
                // Any rested bonus is taken from the sheet only when some XP was gained.
                if (gained > 0) GrantXp(p, gained + p.Sheet.TakeRestedBonus(gained), dead.Id, dead.Position);
                // Fires for every group member, even when the rounded XP was 0.
                KillCredit?.Invoke(p, dead);
            }
            foreach (var p in attackers)
            {
                // ResourceOnKill passives reward only living attackers, not bystanders in range.
                float bonus = PassiveSum(p, PassiveStat.ResourceOnKill);
                if (bonus > 0) GainResource(p, bonus);
            }
        }

        /// <summary>Ein Ausruf einer Einheit – reines Ereignis ohne Spielwirkung.</summary>
        public void Yell(Unit u, string text)
            => Emit(new CombatEvent(EventKind.Yell, u.Id, 0, 0, false, School.Physical, text, u.Position));

        /// <summary>Wird beim Tod einer Kreatur für jeden beteiligten Spieler ausgelöst (Spieler, Kreatur).
        /// Gedacht für Chat-/Log-Hooks im Client.</summary>
        public event Action<Unit, Unit> KillCredit;

        /// <summary>Gibt einem Spieler XP und behandelt Aufstiege. Liefert die Anzahl der Aufstiege.</summary>
        public int GrantXp(Unit p, long xp, int sourceId = 0, Vec3 at = default)
        {
            // Non-players, null and non-positive amounts are ignored and return 0.
            if (p == null || !p.IsPlayer || xp <= 0) return 0;
            var src = sourceId == 0 ? p.Position : at;
            Emit(new CombatEvent(EventKind.XpGained, sourceId, p.Id, xp, false, School.Physical, null, src));
            // AddXp returns how many levels were gained; several levels at once produce one
            // refresh and one LevelUp event.
            int levels = p.Sheet.AddXp(xp);
            if (levels > 0)
            {
                RefreshPlayerStats(p);
                // A level-up refills HP, and the resource unless it is Rage.
                p.Hp = p.MaxHp;
                if (p.Resource != ResourceKind.Rage) p.ResourceValue = p.MaxResource;
                Emit(new CombatEvent(EventKind.LevelUp, p.Id, p.Id, p.Level, false, School.Physical, null, p.Position));
            }
            return levels;
        }

        // ── Beute ───────────────────────────────────────────────────────────
        private void DropLoot(Unit dead, IReadOnlyList<Unit> group)
        {
            var cat = _db.Items;
            // A drop id is consumed even if the drop ends up empty and is discarded.
            var drop = new LootDrop(_nextDrop++, dead.Position, Time + LootLifetime);

            // Gruppenregel: reihum wird die Beute einem Gruppenmitglied reserviert
            if (LootMode == LootMode.RoundRobin && group.Count > 1)
            {
                // Round-robin reservation applies only to groups of two or more; a solo kill stays
                // unreserved.
                drop.OwnerId = group[_roundRobin++ % group.Count].Id;
                drop.ReservedUntil = Time + LootReserveSeconds;
            }

            // Gold is (2..6) × level; at level 10 a roll of 0.5 gives 40.
            if (_rng.Next() < GoldDropChance)
                drop.Gold = (long)Math.Round((2f + _rng.Next() * 4f) * dead.Level);

            // Rarität: veränderte Kreaturen garantieren einen Gegenstand.
            var rarity = Elites.LootRarity(dead.Rank);
            // A rarity from the creature's rank guarantees one item; otherwise ItemDropChance
            // decides. Both need at least one item base.
            if (cat.Bases.Count > 0 && rarity != null)
                drop.Items.Add(ItemGenerator.Roll(cat, dead.Level, _rng, null, rarity));
            else if (cat.Bases.Count > 0 && _rng.Next() < ItemDropChance)
                drop.Items.Add(ItemGenerator.Roll(cat, dead.Level, _rng, null, null));

            // Veränderte Kreaturen: mehr Gold.
            if (dead.Rank != EliteRank.Normal)
                drop.Gold = (long)Math.Round(drop.Gold * 2f + dead.Level * 3);

            // Wächter liefern eines ihrer Uniques.
            var uniques = dead.Creature.IsBoss && dead.OwnerId == 0
                ? cat.UniquesFrom(dead.Creature.Id).ToList() : null;
            // The modulo guards the index against a roll that lands exactly on the list length.
            if (uniques != null && uniques.Count > 0)
                drop.Items.Add(ItemGenerator.RollUnique(cat, uniques[(int)(_rng.Next() * uniques.Count) % uniques.Count],
                                                        dead.Level, _rng));

            // Drops with neither gold nor items are not stored and emit no event.
            if (drop.Gold == 0 && drop.Items.Count == 0) return;
            _drops[drop.Id] = drop;
            Emit(new CombatEvent(EventKind.LootDropped, dead.Id, 0, drop.Id, false, School.Physical, null, drop.Position));
        }

        /// <summary>Spieler sammelt Beute ein.</summary>
        public bool PickUp(int playerId, int dropId)
        {
            var p = Get(playerId);
            // Dead players cannot pick up.
            if (p == null || !p.IsPlayer || p.IsDead) return false;
            if (!_drops.TryGetValue(dropId, out var d)) return false;
            if (Vec3.DistanceXZ(p.Position, d.Position) > PickupRange) return false;
            // While reserved for someone else, a drop cannot be taken.
            if (d.IsReservedForOther(playerId, Time)) return false;

            bool moved = d.Gold > 0;
            // Gold always transfers in full.
            if (d.Gold > 0) { p.Sheet.Gear.AddGold(d.Gold); d.Gold = 0; }
            foreach (var it in d.Items.ToList())
                if (p.Sheet.Gear.AddToBag(it)) { d.Items.Remove(it); moved = true; }
            // Nothing moved (no gold, full bag) means failure, and the drop is unchanged.
            if (!moved) return false;

            // leere Beute nach Einsammeln entfernen
            if (d.Items.Count == 0) _drops.Remove(dropId);

            // The event is emitted even when the drop was removed, using its last position.
            Emit(new CombatEvent(EventKind.LootPicked, p.Id, p.Id, dropId, false, School.Physical, null, d.Position));
            return true;
        }

        // ── Revival ─────────────────────────────────────────────────────────

        /// <summary>Spieler an einem Ort mit einem Anteil seiner Lebenspunkte wiederbeleben.</summary>
        public void Revive(Unit u, Vec3 position, float hpFraction)
        {
            u.IsDead = false;
            u.Position = position;
            // Always at least 1 HP; a fraction of 0.5 on 200 MaxHp gives 100.
            u.Hp = Math.Max(1, u.MaxHp * hpFraction);
            u.AurasInternal.Clear();
            u.Attackers.Clear();
            u.TargetId = 0;
            // -999 puts the unit out of combat at once, so regeneration starts right away.
            u.LastCombatTime = -999;
            // Non-Rage resources return at the same fraction as HP.
            if (u.Resource != ResourceKind.Rage) u.ResourceValue = u.MaxResource * hpFraction;
            Emit(new CombatEvent(EventKind.Revived, u.Id, u.Id, 0, false, School.Physical, null, position));
        }

        // ── Zeitfluss ───────────────────────────────────────────────────────

        public void Tick(float dt)
        {
            // Time advances before anything else, so expiry and combat checks see the new clock.
            Time += dt;

            // Replicas only count down timers: no expiry, regeneration, DoT damage, lifetime or
            // events.
            if (IsReplica)
            {
                foreach (var u in _units.Values)
                {
                    u.Gcd = Math.Max(0f, u.Gcd - dt);
                    foreach (var k in u.Cooldowns.Keys.ToList())
                    {
                        var v = u.Cooldowns[k] - dt;
                        // Cooldowns at or below 0 are removed, so CooldownRemaining reports 0 for
                        // them.
                        if (v <= 0f) u.Cooldowns.Remove(k); else u.Cooldowns[k] = v;
                    }
                    foreach (var a in u.AurasInternal)
                        a.Remaining = Math.Max(0f, a.Remaining - dt);
                }
                return;
            }

            // Beute verfällt nach 120 s
            foreach (var d in _drops.Values.Where(d => d.ExpiresAt <= Time).ToList())
            {
                _drops.Remove(d.Id);
                Emit(new CombatEvent(EventKind.LootExpired, 0, 0, d.Id, false, School.Physical, null, d.Position));
            }

            // A snapshot is needed because Kill and SpawnCreature may change the dictionary during
            // the loop.
            foreach (var u in _units.Values.ToList())
            {
                if (u.IsDead) continue;
                u.Gcd = Math.Max(0, u.Gcd - dt);
                u.AttackTimer = Math.Max(0, u.AttackTimer - dt);
                foreach (var k in u.Cooldowns.Keys.ToList()) { var v = u.Cooldowns[k] - dt; if (v <= 0) u.Cooldowns.Remove(k); else u.Cooldowns[k] = v; }
                TickAuras(u, dt);
                // A DoT tick may have killed the unit, so regeneration and lifetime are skipped
                // for it.
                if (u.IsDead) continue;
                Regenerate(u, dt);

                // beschworene Einheiten verschwinden nach Ablauf
                if (u.Lifetime > 0)
                {
                    // Only units with a positive Lifetime expire; a Lifetime of 0 means permanent.
                    u.Lifetime -= dt;
                    // Expiry kills without a killer, so the event source is 0; summons give no
                    // loot.
                    if (u.Lifetime <= 0) Kill(u, null);
                }
            }
        }

        /// <summary>
        /// The ToList snapshot protects the loop from RemoveAura and ApplyDamage editing the aura
        /// list.
        /// </summary>
        private void TickAuras(Unit u, float dt)
        {
            foreach (var a in u.AurasInternal.ToList())
            {
                if (a.Spec.Type == EffectType.Dot)
                {
                    a.TickAccumulator += dt;
                    // DoTs tick once per whole second of accumulated time; a dt of 2.5 fires two
                    // ticks and carries 0.5.
                    while (a.TickAccumulator >= 1f && !u.IsDead)
                    {
                        a.TickAccumulator -= 1f;
                        var src = Get(a.SourceId) ?? u;
                        // The damage-taken factor is applied here, and ApplyDamage only rounds and
                        // shields, so DoTs ignore armor, miss and crit.
                        ApplyDamage(src, u, a.Value * u.DamageTakenFactor, false, a.Spec.School, a.SkillId);
                    }
                    // A tick killed the unit; Kill already cleared its auras.
                    if (u.IsDead) break;
                }
                a.Remaining -= dt;
                // The Contains check skips auras that were already removed, such as a shield used
                // up this tick.
                if (a.Remaining <= 0 && u.AurasInternal.Contains(a)) RemoveAura(u, a);
            }
        }

        private void Regenerate(Unit u, float dt)
        {
            bool inCombat = InCombat(u);
            if (u.IsPlayer)
            {
                var sheet = u.Sheet;
                switch (u.Resource)
                {
                    case ResourceKind.Mana:
                        // Mana regeneration depends on max mana, Wis and combat state and is
                        // scaled by ManaRegenPct passives.
                        float mpPerSec = Rules.ManaRegenPerSecond((int)u.MaxResource, sheet.Attributes.Wis, inCombat)
                                         * (1f + PassiveSum(u, PassiveStat.ManaRegenPct));
                        u.ResourceValue = Math.Min(u.MaxResource, u.ResourceValue + mpPerSec * dt);
                        break;
                    case ResourceKind.Rage:
                        // Rage decays by 4 per second out of combat and never drops below 0.
                        if (!inCombat) u.ResourceValue = Math.Max(0, u.ResourceValue - 4f * dt);
                        break;
                    default:
                        // Every other player resource regenerates 12 per second, in or out of
                        // combat.
                        u.ResourceValue = Math.Min(u.MaxResource, u.ResourceValue + 12f * dt);
                        break;
                }
                // Out of combat, players regain 3% of MaxHp per second.
                if (!inCombat) u.Hp = Math.Min(u.MaxHp, u.Hp + u.MaxHp * 0.03f * dt);       // Rast-Regeneration
            }
            else if (!inCombat && u.Hp < u.MaxHp && u.TargetId == 0)
            {
                // Creatures heal 10% per second only when out of combat, damaged and without a
                // target.
                u.Hp = Math.Min(u.MaxHp, u.Hp + u.MaxHp * 0.10f * dt);                      // Kreaturen heilen außerhalb des Kampfes
            }
        }

        // ── Bewegung (deterministisch, nur Pfad/Ziel) ───────────────────────
        public void MoveTowards(Unit u, Vec3 destination, float dt)
        {
            // Moves in XZ at MoveSpeed × dt per call.
            u.Position = Vec3.MoveTowardsXZ(u.Position, destination, u.MoveSpeed * dt);
        }

        /// <summary>
        /// Returned by CanTrain and Train; only Ok means the skill was or can be learned.
        /// </summary>
        public enum TrainResult { Ok, Unknown, WrongClass, Known, TooLow, MissingRequirement, NotEnoughGold, NotTaught }
    }
}
