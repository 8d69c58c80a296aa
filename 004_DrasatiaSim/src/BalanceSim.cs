/*
 * Builds a levelled, equipped character and runs a fixed-step fight against spawned creatures so
 * that values can be tuned. SetupPlayer levels the sheet, spends its points, equips rolled items,
 * buys training and ranks skills, then hands back the battle and the player unit. Fight drives
 * that battle in 0.1 s steps until the player dies, no enemy is left or 240 s pass. Each step runs
 * the player's skill choice or movement, then the creature and pet brains, then Battle.Tick and
 * the damage tally. The static Last* fields are overwritten by every Fight call and hold only the
 * most recent fight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasatia.Sim.Combat;

namespace Drasatia.Sim
{
    /// <summary>Was zurückblieb.</summary>
    public readonly struct FightResult
    {
        public bool Won { get; }
        public float Seconds { get; }
        public float HpLeft { get; }
        public FightResult(bool won, float seconds, float hpLeft)
        {
            Won = won; Seconds = seconds; HpLeft = hpLeft;
        }
        /// <summary>
        /// HpLeft is a fraction from 0 to 1, and the P0 format prints it as a whole percent, so
        /// 0.42 becomes 42.
        /// </summary>
        public override string ToString() => $"{(Won ? "Sieg" : "Niederlage")} nach {Seconds:0.0} s, {HpLeft:P0} Leben";
    }

    /// <summary>Lässt eine ausgerüstete Figur gegen Kreaturen kämpfen, um Werte abzustimmen.</summary>
    public static class BalanceSim
    {
        /// <summary>
        /// The fight time limit and each movement call are measured in these steps, so the 240 s
        /// limit is about 2400 iterations.
        /// </summary>
        public const float Step = 0.1f;

        /// <summary>
        /// Set at the end of Fight from the player unit, so it reflects the gear and ranks of the
        /// latest simulated fight only.
        /// </summary>
        public static float LastPlayerMaxHp;
        /// <summary>
        /// Share of steps in which nothing was cast although the global cooldown was free; for
        /// example, 30 such steps out of 600 give 0.05.
        /// </summary>
        public static float LastIdleShare;

        /// <summary>Erlittener Schaden je Quelle im letzten Kampf.</summary>
        public static readonly Dictionary<string, float> LastDamageBySource = new Dictionary<string, float>();

        public static (Battle, Unit) SetupPlayer(ContentDb db, string raceId, string classId, int level, int seed)
        {
            // The same generator feeds both the item rolls and the battle, so one seed reproduces
            // both the gear and the fight.
            var rng = new SeededRandom((ulong)seed + 17UL);
            var sheet = new CharacterSheet("Sim", db.Race(raceId), db.Class(classId), Gender.Male);
            // Each pass grants exactly the current requirement, so each AddXp call raises exactly
            // one level.
            while (sheet.Level < level)
            {
                sheet.AddXp(sheet.XpToNext);
            }

            int spent = 0;
            // Every third point (spent = 2, 5, 8, …) goes into Sta and the rest into the class
            // primary; six points give four primary and two Sta.
            while (sheet.UnspentAttributePoints > 0)
            {
                sheet.TrySpendAttributePoint(spent % 3 == 2 ? Attr.Sta : sheet.Class.Primary);
                spent++;
            }

            // Bases are visited in db order, and once a slot is filled later bases for that slot
            // are skipped, so the first fitting base wins.
            foreach (var itemBase in db.Items.Bases)
            {
                if (sheet.Gear.Equipped.Keys.Any(k => itemBase.Slots.Contains(k))) continue;
                // Bows are kept only for the ranger class, and other weapon-slot bases with a
                // weapon type must match the class main-hand or off-hand weapon.
                if (itemBase.Weapon == "bow" && classId != "ranger") continue;
                bool weaponSlot = itemBase.Slots.Contains(ItemSlot.MainHand) || itemBase.Slots.Contains(ItemSlot.OffHand);
                if (weaponSlot && itemBase.Weapon != null &&
                    itemBase.Weapon != sheet.Class.MainHand && itemBase.Weapon != sheet.Class.OffHand) continue;
                var item = ItemGenerator.Roll(db.Items, level, rng, itemBase.Id, "magic");
                // An item is equipped only when the bag accepts it; a rejected item leaves its
                // slot free for a later base.
                if (sheet.Gear.AddToBag(item))
                {
                    sheet.Gear.Equip(item);
                }
            }

            var battle = new Battle(db, rng);
            var player = battle.SpawnPlayer(sheet, new Vec3(0f, 0f, 0f));
            // The large gold grant comes before the trainer loop so that the training purchases
            // below have gold to draw on.
            sheet.Gear.AddGold(100000L);
            foreach (var offered in battle.TrainerOffer(player, null))
            {
                battle.Train(player, offered.Id, null);
            }

            var skills = db.SkillsOfClass(classId).Where(s => s.RequiredLevel <= level).ToList();
            // Skills are ranked round-robin; the cap of 200 rounds ends the loop even when every
            // TryRankUp fails while points remain.
            for (int round = 0; sheet.UnspentSkillPoints > 0 && round < 200; round++)
            {
                foreach (var skill in skills)
                {
                    if (sheet.UnspentSkillPoints > 0) battle.TryRankUp(player, skill.Id);
                }
            }
            battle.RefreshPlayerStats(player, true);
            return (battle, player);
        }

        public static FightResult Fight(ContentDb db, string raceId, string classId, int level,
                                        string creatureId, int creatureLevel, int count = 1, int seed = 1,
                                        EliteRank rank = EliteRank.Normal, EliteTrait trait = EliteTrait.None)
        {
            // Cleared first so the tally holds only this fight's damage.
            LastDamageBySource.Clear();
            var (battle, player) = SetupPlayer(db, raceId, classId, level, seed);
            // Ranged creatures start 9 units away and others 2.2, so melee foes begin close to the
            // player.
            float startDistance = db.Creature(creatureId).Attack.IsRanged ? 9f : 2.2f;

            var foes = new List<(Unit unit, MonsterBrain brain)>();
            for (int i = 0; i < count; i++)
            {
                // Each further foe is shifted 0.8 along both x and z; the third one (i = 2) stands
                // at (start + 1.6, 0, 1.6).
                var foe = battle.SpawnCreature(creatureId, creatureLevel,
                    new Vec3(startDistance + i * 0.8f, 0f, i * 0.8f), 0, 0f);
                foe.TargetId = player.Id;
                if (rank != EliteRank.Normal)
                {
                    battle.Promote(foe, rank, trait);
                }
                foes.Add((foe, new MonsterBrain(foe)));
            }

            // Only ranked actives are used, ordered by longest cooldown first, so long-cooldown
            // skills are tried before short ones in every step.
            var actives = db.SkillsOfClass(classId)
                .Where(s => s.Kind == SkillKind.Active && player.RankOf(s.Id) > 0)
                .OrderByDescending(s => s.Cooldown)
                .ToList();

            float time = 0f;
            int idleTicks = 0;
            int ticks = 0;
            // The value of time after the loop is the fight length reported in the result.
            for (; time < 240f && !player.IsDead; time += Step)
            {
                // The nearest living enemy by XZ distance becomes the target anew each step, so
                // the player switches as soon as another foe is closer.
                var enemies = battle.Units
                    .Where(u => u.Team != player.Team && !u.IsDead)
                    .OrderBy(u => Vec3.DistanceXZ(u.Position, player.Position))
                    .ToList();
                if (enemies.Count == 0) break;
                var target = enemies[0];

                bool acted = false;
                foreach (var skill in actives)
                {
                    // Pure heals, those with heal and no damage, are skipped while the player is
                    // above 55 % health.
                    if (skill.Combat.Heal != null && skill.Combat.Damage == null && player.HpFraction > 0.55f) continue;
                    // Enemy skills aim at the target, Ally skills at the player, and all other
                    // kinds get id 0; the target's position is always passed.
                    int targetId = skill.Target == SkillTarget.Enemy ? target.Id
                                 : skill.Target == SkillTarget.Ally ? player.Id : 0;
                    // Only the first skill that returns Ok is cast in a step.
                    if (battle.UseSkill(player.Id, skill.Id, targetId, target.Position) == CastResult.Ok)
                    {
                        acted = true;
                        break;
                    }
                }

                ticks++;
                // Steps spent waiting out the global cooldown do not count as idle.
                if (!acted && player.Gcd <= 0f) idleTicks++;
                if (!acted)
                {
                    // Reach is the shortest range among the actives, with a range of 0 counted as
                    // 2; the player walks while farther than max(1.6, 0.9 × reach), so a shortest
                    // range of 5 means walking beyond 4.5.
                    float reach = actives.Count > 0
                        ? actives.Min(s => s.Combat.Range > 0f ? s.Combat.Range : 2f)
                        : 2f;
                    if (Vec3.DistanceXZ(player.Position, target.Position) > Math.Max(1.6f, reach * 0.9f))
                    {
                        battle.MoveTowards(player, target.Position, Step);
                    }
                }

                // Enemy summons are owned units on another team that are not among the spawned
                // foes; a new MonsterBrain is built for each of them every step.
                var enemySummons = battle.Units
                    .Where(x => x.OwnerId != 0 && x.Team != player.Team && foes.All(f => !ReferenceEquals(f.unit, x)))
                    .Select(x => (x, new MonsterBrain(x)));
                // The list is built before the loop, so units that appear during Think are not
                // visited until the next step.
                foreach (var (unit, brain) in foes.Concat(enemySummons).ToList())
                {
                    if (unit.IsDead) continue;
                    brain.Think(battle, Step);
                    // Foes move only when more than 0.3 from their destination.
                    if (brain.Destination.HasValue &&
                        Vec3.DistanceXZ(unit.Position, brain.Destination.Value) > 0.3f)
                    {
                        battle.MoveTowards(unit, brain.Destination.Value, Step);
                    }
                }

                // Pets also get a new brain every step, and they move whenever a destination is
                // set, with no distance threshold.
                foreach (var pet in battle.Units.Where(x => x.OwnerId == player.Id && !x.IsDead).ToList())
                {
                    var petBrain = new MonsterBrain(pet);
                    petBrain.Think(battle, Step);
                    if (petBrain.Destination.HasValue)
                    {
                        battle.MoveTowards(pet, petBrain.Destination.Value, Step);
                    }
                }

                battle.Tick(Step);
                foreach (var ev in battle.DrainEvents())
                {
                    if (ev.Kind == EventKind.Damage && ev.TargetId == player.Id)
                    {
                        // Damage is filed under the source creature's id; a source with no unit or
                        // no creature is filed under "?".
                        string source = battle.Get(ev.SourceId)?.Creature?.Id ?? "?";
                        LastDamageBySource[source] =
                            (LastDamageBySource.TryGetValue(source, out float sum) ? sum : 0f) + ev.Amount;
                    }
                }
            }

            LastPlayerMaxHp = player.MaxHp;
            LastIdleShare = ticks > 0 ? (float)idleTicks / ticks : 0f;
            // A fight that hits the time limit with enemies still alive counts as a loss.
            bool won = !player.IsDead && battle.Units.All(u => u.Team == player.Team || u.IsDead);
            return new FightResult(won, time, player.IsDead ? 0f : player.HpFraction);
        }

        /// <summary>
        /// Takes the first race in db order that allows the class; First throws when none does.
        /// </summary>
        public static string RaceFor(ContentDb db, string classId) =>
            db.Races.First(r => r.AllowedClassIds.Contains(classId)).Id;

        /// <summary>Gebiete mit Stufe, gewöhnlichen Kreaturen und Boss.</summary>
        public static readonly (string Zone, int Level, string[] Creatures, string Boss)[] Zones =
        {
            ("Aschenhain", 3, new[] { "ghoul", "ash_wolf", "crypt_cultist" }, "crypt_lord"),
            ("Aschenhain", 7, new[] { "bandit_cutthroat", "thorn_wight", "ashclaw_warrior" }, "bandit_chief"),
            ("Glutsand", 12, new[] { "sand_raider", "ember_spirit", "sand_mummy" }, "ashkara"),
            ("Kaltgrat", 16, new[] { "ridge_raider", "frost_cursed", "grim_bear" }, "frost_jarl"),
            ("Moorwirr", 20, new[] { "bog_corpse", "mire_brute", "swamp_witch" }, "bog_queen"),
            ("Sturzschlund", 24, new[] { "crystal_husk", "spore_bearer", "ember_smith" }, "abyss_lord"),
            ("Weißöde", 28, new[] { "ice_reaver", "frost_revenant", "ice_witch" }, "ice_empress"),
        };
    }
}
