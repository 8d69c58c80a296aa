/*
 * Drives the combat simulation on the shipped game data. Each test gets a hero and a battle from
 * the Shipped helpers, spawns creatures, casts skills or runs a MonsterBrain, and advances time
 * only through Tick. It then checks unit state and the events returned by DrainEvents. A bare
 * DrainEvents call is used to discard earlier events, so where the drains sit decides which events
 * a later assertion sees. The Run helper steps a brain, its movement and the battle together in
 * 0.1 s slices.
 */
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using Xunit;
using static Drasatia.Tests.Shipped;

namespace Drasatia.Tests;

public class BattleTests
{
    [Fact]
    public void Fight_uses_a_skill_deals_damage_kills_and_the_xp_levels_the_hero()
    {
        var s = Hero();
        // Leaves the hero exactly one level-1 ghoul kill short of the next level, so this one kill
        // must raise it to level 2.
        s.AddXp(s.XpToNext - Rules.KillXp(1, 1));
        var (b, p) = Arena(s);
        var ghoul = b.SpawnCreature("ghoul", 1, new Vec3(2, 0, 0));
        Assert.Equal(CastResult.Ok, b.UseSkill(p.Id, "blade_strike", ghoul.Id));
        // No Tick lies between the two casts, so the second cast meets the global cooldown.
        Assert.Equal(CastResult.GlobalCooldown, b.UseSkill(p.Id, "blade_strike", ghoul.Id));
        Slay(b, p, ghoul);

        var ev = b.DrainEvents();
        Assert.Contains(ev, e => e.Kind == EventKind.SkillUsed && e.SkillId == "blade_strike");
        Assert.True(ev.Where(e => e.Kind == EventKind.Damage && e.TargetId == ghoul.Id).Sum(e => e.Amount) >= ghoul.MaxHp);
        Assert.Contains(ev, e => e.Kind == EventKind.Death && e.TargetId == ghoul.Id && e.SourceId == p.Id);
        Assert.Equal(Rules.KillXp(1, 1), ev.Single(e => e.Kind == EventKind.XpGained).Amount);
        Assert.Contains(ev, e => e.Kind == EventKind.LevelUp && e.Amount == 2);
        // The level-up also leaves the hero at full health.
        Assert.Equal((2, p.MaxHp), (s.Level, p.Hp));
        b.Tick(1);
        // After a Tick the dead ghoul is no longer a valid target.
        Assert.Equal(CastResult.NoTarget, b.UseSkill(p.Id, "blade_strike", ghoul.Id));
    }

    /// <summary>
    /// Runs at most 3000 steps of 0.1 s, which is 300 simulated seconds, and checks the condition
    /// before each step. The final assert turns a timeout into a failed test instead of an endless
    /// loop.
    /// </summary>
    static void Run(Battle b, MonsterBrain m, Func<bool> until)
    {
        for (int i = 0; i < 3000 && !until(); i++)
        {
            m.Think(b, 0.1f);
            // The brain only chooses a destination; the loop itself moves the unit toward it.
            if (m.Destination is { } d) b.MoveTowards(m.Unit, d, 0.1f);
            b.Tick(0.1f);
        }
        Assert.True(until());
    }

    [Fact]
    public void Brain_chases_on_the_ground_plane_attacks_and_leashes_home()
    {
        var (b, p) = Arena(Hero());
        p.Position = new Vec3(0, 3, 0);                       // höher: zählt nicht
        var ghoul = b.SpawnCreature("ghoul", 1, new Vec3(6, 0, 0));
        var brain = new MonsterBrain(ghoul);
        Run(b, brain, () => brain.State == BrainState.Chase);
        Assert.Equal(p.Id, ghoul.TargetId);
        Run(b, brain, () => brain.State == BrainState.Attack);
        Assert.Equal(0f, ghoul.Position.Y);
        // The ghoul stays on Y = 0 and stops 1.5 to 2 units away in the XZ plane, so the hero's
        // height plays no part in reaching melee reach.
        Assert.InRange(Vec3.DistanceXZ(ghoul.Position, p.Position), 1.5f, 2f);
        Assert.Contains(b.DrainEvents(), e => e.Kind == EventKind.AttackUsed && e.SourceId == ghoul.Id);
        Assert.Equal(CastResult.Ok, b.UseSkill(p.Id, "blade_strike", ghoul.Id));

        p.Position = new Vec3(-60, 0, 0);                     // weit weg gelockt: hinterher, bis die Leine reißt
        Run(b, brain, () => brain.State == BrainState.Return);
        float leash = Db.Creature("ghoul").LeashRadius;
        // The chase ends within one unit of the creature's leash radius from its Home.
        Assert.InRange(Vec3.DistanceXZ(ghoul.Position, ghoul.Home), leash - 1, leash + 1);
        // The hero's earlier blade strike still shows, so the ghoul turns back wounded; on
        // reaching Idle it is healed and its target is cleared.
        Assert.True(ghoul.Hp < ghoul.MaxHp);
        Run(b, brain, () => brain.State == BrainState.Idle);
        Assert.True(Vec3.DistanceXZ(ghoul.Position, ghoul.Home) < 1f);
        Assert.Equal((ghoul.MaxHp, 0), (ghoul.Hp, ghoul.TargetId));
    }

    [Fact]
    public void Loot_drops_and_a_full_bag_leaves_the_item_lying()
    {
        var s = Hero();
        var (b, p) = Arena(s);
        // A chance of 1 makes both the item drop and the gold drop certain.
        b.ItemDropChance = b.GoldDropChance = 1;
        Slay(b, p, b.SpawnCreature("ghoul", 1, new Vec3(2, 0, 0)));
        var drop = Assert.Single(b.Drops);
        var loot = Assert.Single(drop.Items);
        Assert.True(drop.Gold > 0);

        p.Position = new Vec3(20, 0, 0);
        Assert.False(b.PickUp(p.Id, drop.Id));                // zu weit
        p.Position = drop.Position;
        while (!s.Gear.BagFull) s.Gear.AddToBag(Make("silver_ring"));
        b.DrainEvents();
        Assert.True(b.PickUp(p.Id, drop.Id));                 // nur das Gold
        Assert.Equal(0, drop.Gold);
        Assert.True(s.Gear.Gold > 0);
        Assert.False(b.PickUp(p.Id, drop.Id));                // nichts bewegt: Beute bleibt
        Assert.Same(drop, b.GetDrop(drop.Id));
        // Only the gold pickup raises LootPicked; the refused pickup raises nothing.
        Assert.Single(b.DrainEvents(), e => e.Kind == EventKind.LootPicked);

        s.Gear.Drop(s.Gear.Bag[0]);
        // Freeing one bag slot lets the item go in, and the emptied drop disappears.
        Assert.True(b.PickUp(p.Id, drop.Id));
        Assert.Contains(loot, s.Gear.Bag);
        Assert.Null(b.GetDrop(drop.Id));
    }

    [Fact]
    public void Round_robin_reserves_a_drop_and_unpicked_loot_expires()
    {
        var (b, p) = Arena(Hero());
        var q = b.SpawnPlayer(new CharacterSheet("Brunhild", Db.Race("aldriner"), Db.Class("bladesmaster"), Gender.Female), new Vec3(1, 0, 0));
        b.LootMode = LootMode.RoundRobin;
        b.ItemDropChance = b.GoldDropChance = 1;
        Slay(b, p, b.SpawnCreature("ghoul", 1, new Vec3(2, 0, 0)));
        var drop = Assert.Single(b.Drops);
        // Picks whichever of the two heroes does not own the reserved drop.
        var other = drop.OwnerId == p.Id ? q : p;
        Assert.NotEqual(0, drop.OwnerId);
        Assert.False(b.PickUp(other.Id, drop.Id));
        b.Tick(Battle.LootReserveSeconds);
        // Once LootReserveSeconds have passed, the non-owner may take the drop.
        Assert.True(b.PickUp(other.Id, drop.Id));

        Slay(b, p, b.SpawnCreature("ghoul", 1, new Vec3(2, 0, 0)));
        var next = Assert.Single(b.Drops);
        Assert.NotEqual(drop.OwnerId, next.OwnerId);          // reihum
        b.Tick(Battle.LootLifetime);
        Assert.Empty(b.Drops);
        // A drop left for LootLifetime vanishes, and the LootExpired event carries the drop's id
        // in Amount.
        Assert.Contains(b.DrainEvents(), e => e.Kind == EventKind.LootExpired && e.Amount == next.Id);
    }

    [Fact]
    public void Casts_are_refused_for_the_right_reason()
    {
        var (b, p) = Arena(Hero());
        var far = b.SpawnCreature("ghoul", 1, new Vec3(30, 0, 0));
        Assert.Equal(CastResult.UnknownSkill, b.UseSkill(p.Id, "fireball"));
        Assert.Equal(CastResult.Passive, b.UseSkill(p.Id, "iron_hide"));
        Assert.Equal(CastResult.NotLearned, b.UseSkill(p.Id, "whirling_steel"));
        Assert.Equal(CastResult.NotEnoughResource, b.UseSkill(p.Id, "battle_shout"));   // Wut beginnt leer
        Assert.Equal(CastResult.InvalidTarget, b.UseSkill(p.Id, "blade_strike", p.Id));
        // A ghoul 30 units away is beyond blade_strike's reach.
        Assert.Equal(CastResult.OutOfRange, b.UseSkill(p.Id, "blade_strike", far.Id));
    }

    [Fact]
    public void Auras_tick_and_expire_stealth_drops_aggro_and_a_shield_takes_hits_first()
    {
        var (b, p) = Arena(Hero("elyr", "shadowblade"));
        var ghoul = b.SpawnCreature("ghoul", 3, new Vec3(2, 0, 0));
        Assert.Equal(CastResult.Ok, b.UseSkill(p.Id, "death_mark", ghoul.Id));
        // death_mark makes the ghoul target the caster and raises its damage taken by 15%.
        Assert.Equal((p.Id, 1.15f), (ghoul.TargetId, ghoul.DamageTakenFactor));
        b.Tick(1);
        // As in the first test, an immediate second cast would meet the global cooldown; the
        // one-second Tick comes first.
        Assert.Equal(CastResult.Ok, b.UseSkill(p.Id, "elyr_veil"));
        Assert.Equal(0, ghoul.TargetId);
        var brain = new MonsterBrain(ghoul);
        brain.Think(b, 0.1f);
        // The veil clears the ghoul's target, so its brain stays Idle.
        Assert.Equal(BrainState.Idle, brain.State);
        for (int i = 0; i < 20; i++) b.Tick(0.5f);
        var ev = b.DrainEvents();
        // Twenty ticks of 0.5 s make 10 s, in which death_mark deals eight damage ticks, and three
        // auras expire.
        Assert.Equal(8, ev.Count(e => e.Kind == EventKind.Damage && e.SkillId == "death_mark"));
        Assert.Empty(ghoul.Auras);
        Assert.Equal(3, ev.Count(e => e.Kind == EventKind.AuraExpired));

        var s = Hero("aldriner", "lightwarden");
        while (s.Level < 4) s.AddXp(s.XpToNext);
        // The hero is raised to level 4 and given gold so that Train can teach sanctuary.
        s.Gear.AddGold(1000);
        (b, p) = Arena(s);
        Assert.Equal(Battle.TrainResult.Ok, b.Train(p, "sanctuary"));
        Assert.Equal(CastResult.Ok, b.UseSkill(p.Id, "sanctuary"));
        ghoul = b.SpawnCreature("ghoul", 1, new Vec3(1, 0, 0));
        float hp = p.Hp;
        Assert.True(b.CreatureAttack(ghoul.Id, p.Id));
        ev = b.DrainEvents();
        // The shield absorbs the whole attack: an Absorbed event is raised, no Damage event, and
        // the hero's HP is unchanged.
        Assert.DoesNotContain(ev, e => e.Kind == EventKind.Damage);
        Assert.Contains(ev, e => e.Kind == EventKind.Absorbed && e.TargetId == p.Id);
        Assert.Equal(hp, p.Hp);
    }

    [Fact]
    public void Elites_drop_better_a_boss_calls_its_phases_and_a_fallen_hero_revives()
    {
        var (b, p) = Arena(Hero());
        var elite = b.SpawnCreature("ghoul", 1, new Vec3(2, 0, 0));
        float hp = elite.MaxHp;
        Assert.True(b.Promote(elite, EliteRank.Elite));
        // Promotion multiplies MaxHp by the rank's HpFactor, compared to three decimal places.
        Assert.Equal(hp * Elites.HpFactor(EliteRank.Elite), elite.MaxHp, 3);
        b.ItemDropChance = b.GoldDropChance = 0;
        Slay(b, p, elite);
        // Both drop chances are 0, yet the elite still leaves exactly one magic item.
        Assert.Equal("magic", Assert.Single(Assert.Single(b.Drops).Items).Rarity.Id);

        var boss = b.SpawnCreature("crypt_lord", 6, new Vec3(2, 0, 0));
        Assert.False(b.Promote(boss, EliteRank.Champion));
        // Strikes until the boss falls to 66% HP or below, capped at 3000 steps.
        for (int i = 0; i < 3000 && boss.HpFraction > 0.66f; i++) { b.UseSkill(p.Id, "blade_strike", boss.Id); b.Tick(0.1f); }
        b.DrainEvents();
        var brain = new MonsterBrain(boss);
        brain.Think(b, 0.1f);
        // The first Think after that threshold enters phase 1. It summons two bone_servant adds
        // owned by the boss and aimed at the hero, and it yells a line carried in SkillId.
        Assert.Equal(1, brain.Phase);
        var adds = b.Units.Where(u => u.OwnerId == boss.Id).ToList();
        Assert.Equal(2, adds.Count);
        Assert.All(adds, a => Assert.Equal((Team.Monsters, p.Id, "bone_servant"), (a.Team, a.TargetId, a.Creature!.Id)));
        Assert.Contains(b.DrainEvents(), e => e.Kind == EventKind.Yell && e.SkillId == "Erhebt euch, meine Diener!");

        for (int i = 0; i < 3000 && !p.IsDead; i++) { b.CreatureAttack(boss.Id, p.Id); b.Tick(0.1f); }
        Assert.True(p.IsDead);
        // A hero's death grants no XP and drops no loot, and the boss can no longer attack the
        // dead hero.
        Assert.DoesNotContain(b.DrainEvents(), e => e.Kind is EventKind.XpGained or EventKind.LootDropped);
        Assert.False(b.CreatureAttack(boss.Id, p.Id));
        b.Revive(p, new Vec3(-20, 0, 0), 0.5f);
        // Revive sets HP to half of MaxHp and places the hero at X = -20, so X + 20 is 0.
        Assert.Equal((false, p.MaxHp * 0.5f, 0f), (p.IsDead, p.Hp, p.Position.X + 20));
        Assert.False(b.InCombat(p));
    }

    [Fact]
    public void Balance_sim_fight_returns_a_result()
    {
        // A level-3 ranger against two level-2 ghouls; r.ToString() is the failure message.
        var r = BalanceSim.Fight(Db, BalanceSim.RaceFor(Db, "ranger"), "ranger", 3, "ghoul", 2, count: 2);
        Assert.True(r.Won, r.ToString());
        Assert.InRange(r.Seconds, 0.1f, 240f);
        // The fight must last 0.1 to 240 s and leave the hero with 1% to 100% of its HP.
        Assert.InRange(r.HpLeft, 0.01f, 1f);
        Assert.True(BalanceSim.LastPlayerMaxHp > 0);
    }
}
