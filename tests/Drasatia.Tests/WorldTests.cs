/*
 * Exercises the non-combat world rules against shipped content: gear slots, bag and bank; vendor
 * stock with buyback; quest acceptance, progress, turn-in and save restore; waystone travel checks
 * and inn rest bonus. Each test builds its own hero and systems, so only the loaded content
 * database is shared.
 */
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using Xunit;
using static Drasatia.Tests.Shipped;

namespace Drasatia.Tests;

public class WorldTests
{
    [Fact]
    public void Gear_equips_from_the_bag_swaps_and_banks()
    {
        var g = Hero().Gear;
        Item r1 = Make("silver_ring"), r2 = Make("silver_ring"), r3 = Make("silver_ring"), helm = Make("iron_helm");
        foreach (var i in new[] { r1, r2, r3, helm }) g.AddToBag(i);
        Assert.True(g.Equip(r1) && g.Equip(r2));
        Assert.Equal((r1, r2), (g.Equipped[ItemSlot.Ring1], g.Equipped[ItemSlot.Ring2]));
        // With both ring slots filled, WouldReplace names the Ring1 occupant, the same item the
        // next Equip swaps out.
        Assert.Same(r1, g.WouldReplace(r3));
        Assert.True(g.Equip(r3));                              // beide Plätze belegt: Ring1 tauscht
        // Bag started r1, r2, r3, helm; equipping removed r1, r2 and r3, and the swapped-out r1
        // was appended after helm.
        Assert.Equal(new[] { helm, r1 }, g.Bag);
        Assert.False(g.Equip(r2));                             // nicht im Beutel
        Assert.True(g.Equip(helm));
        // The expected total assumes the equipped rings add no armor.
        Assert.Equal(helm.Armor, g.Total(ItemStat.Armor));

        Assert.True(g.Deposit(r1));
        // After the helm left the bag only r1 remained, so depositing it empties the bag.
        Assert.Equal((0, 1), (g.Bag.Count, g.Bank.Count));
        while (!g.BagFull) g.AddToBag(Make("leather_belt"));
        Assert.False(g.Unequip(ItemSlot.Head));                // voller Beutel: nichts fällt herunter
        Assert.False(g.Withdraw(r1));
        // Depositing frees one bag slot so the withdraw succeeds; the second withdraw fails
        // because r1 is no longer banked.
        Assert.True(g.Deposit(g.Bag[0]) && g.Withdraw(r1) && !g.Withdraw(r1));
        Assert.Contains(r1, g.Bag);
    }

    [Fact]
    public void Vendor_sells_plain_goods_buys_back_at_the_sell_price()
    {
        var s = Hero();
        var stock = VendorStock.Roll(Db.Items, 5, new SeededRandom(4), Db.Npc("merchant_ilsa").Sells);
        Assert.Equal(VendorStock.Size, stock.Items.Count);
        Assert.All(stock.Items, i => Assert.True(i.Rarity.MaxAffixes <= 1));
        var item = stock.Items[0];
        long price = Pricing.BuyPrice(item);
        // A fresh hero starts with zero gold, which the exact-zero check below also relies on.
        Assert.Equal(VendorStock.Result.NotEnoughGold, stock.Buy(s, item));
        s.Gear.AddGold(price);
        Assert.Equal(VendorStock.Result.Ok, stock.Buy(s, item));
        Assert.Equal((0L, VendorStock.Size - 1), (s.Gear.Gold, stock.Items.Count));
        // A bought item leaves the stock, so buying it again is reported as Unknown rather than a
        // price failure.
        Assert.Equal(VendorStock.Result.Unknown, stock.Buy(s, item));

        Assert.Equal(VendorStock.Result.Ok, stock.Sell(s, item));
        Assert.Equal(Pricing.SellPrice(item), s.Gear.Gold);
        Assert.Equal(VendorStock.Result.Unknown, stock.Sell(s, item));
        // Buyback is charged at the sell price just received, bringing gold back to exactly zero.
        Assert.Equal(VendorStock.Result.Ok, stock.Buy(s, stock.Buyback[0]));
        Assert.Equal(0L, s.Gear.Gold);
        Assert.Contains(item, s.Gear.Bag);

        // One sale more than BuybackSize shows the buyback list stays capped at its size.
        for (int i = 0; i < VendorStock.BuybackSize + 1; i++) { var x = Make("leather_belt"); s.Gear.AddToBag(x); stock.Sell(s, x); }
        Assert.Equal(VendorStock.BuybackSize, stock.Buyback.Count);
        s.Gear.AddGold(1_000_000);
        while (!s.Gear.BagFull) s.Gear.AddToBag(Make("leather_belt"));
        // Ample gold was added first so the failure can only come from the full bag.
        Assert.Equal(VendorStock.Result.BagFull, stock.Buy(s, stock.Items[0]));
    }

    [Fact]
    public void Quest_is_accepted_progressed_and_turned_in_for_its_reward()
    {
        var s = Hero();
        var log = new QuestLog(Db);
        Assert.Equal(new[] { "ghoul_plague" }, log.Offers("elder_brann", 1).Select(q => q.Id));
        // '!' marks an NPC with an offer; '?' below marks one with a quest ready to hand in.
        Assert.Equal('!', log.MarkerFor("elder_brann", 1));
        Assert.True(log.Accept("ghoul_plague", 1));
        Assert.False(log.Accept("ghoul_plague", 1));
        // Seven kills against a target the assertion puts at five: progress stops at the target.
        for (int i = 0; i < 7; i++) log.OnKill("ghoul", null);
        var st = log.Get("ghoul_plague")!;
        Assert.Equal((QuestStatus.Ready, 5), (st.Status, st.Progress[0]));
        Assert.Equal('?', log.MarkerFor("elder_brann", 1));
        Assert.False(log.TryTurnIn("ghoul_plague", "scout_lyra", s, null, null, out _));
        Assert.True(log.TryTurnIn("ghoul_plague", "elder_brann", s, null, null, out var r));
        // 150 XP lifts level 1 to 2 with 50 left over, so the assertions imply 100 XP for the
        // first level.
        Assert.Equal((150L, 10L, 1), (r.Xp, r.Gold, r.LevelsGained));
        Assert.Equal((2, 50L, 10L), (s.Level, s.Xp, s.Gear.Gold));
        Assert.True(log.IsDone("ghoul_plague"));

        // Accepted only after ghoul_plague is done and at level 2.
        Assert.True(log.Accept("word_to_the_scout", 2));       // braucht die erste
        log.OnTalk("scout_lyra");
        Assert.True(log.TryTurnIn("word_to_the_scout", "scout_lyra", s, null, null, out _));
        Assert.False(log.Accept("into_the_crypt", 1));         // zu niedrig
    }

    [Fact]
    public void Quest_rules_collect_by_chance_full_bag_waits_and_a_save_restores_the_log()
    {
        var s = Hero();
        var log = new QuestLog(Db);
        log.Accept("wolf_pelts", 1);
        log.OnKill("ash_wolf", new FixedRandom(0.9f, 0.1f, 0.1f, 0.1f, 0.1f));
        Assert.Equal(0, log.Get("wolf_pelts")!.Progress[0]);   // 0.9 über der Chance 0.6
        for (int i = 0; i < 4; i++) log.OnKill("ash_wolf", new FixedRandom(0.1f));
        Assert.Equal(QuestStatus.Ready, log.Get("wolf_pelts")!.Status);

        while (!s.Gear.BagFull) s.Gear.AddToBag(Make("leather_belt"));
        // The reward includes an item, so a full bag blocks the turn-in; status stays Ready and no
        // gold is paid.
        Assert.False(log.TryTurnIn("wolf_pelts", "innkeeper_tobin", s, new SeededRandom(1), null, out _));
        Assert.Equal((QuestStatus.Ready, 0L), (log.Get("wolf_pelts")!.Status, s.Gear.Gold));
        s.Gear.Drop(s.Gear.Bag[0]);
        Assert.True(log.TryTurnIn("wolf_pelts", "innkeeper_tobin", s, new SeededRandom(1), null, out var r));
        // Seed 1 fixes the reward roll, so base and rarity are exact.
        Assert.Equal(("leather_boots", "magic"), (r.Item!.Base.Id, r.Item.Rarity.Id));

        log.Accept("ghoul_plague", 1);
        log.OnKill("ghoul", null);
        var back = new QuestLog(Db);
        // Import skips unknown ids such as "gone" and keeps known records from the export.
        back.Import(log.Export().Append(new QuestRecord("gone", QuestStatus.Active, null))
            .Append(new QuestRecord("word_to_the_scout", QuestStatus.Ready, new[] { 0 })));
        Assert.Equal((QuestStatus.Done, 1), (back.Get("wolf_pelts")!.Status, back.Get("ghoul_plague")!.Progress[0]));
        Assert.Null(back.Get("gone"));
        // A stored Ready status is not kept when progress is 0; the quest comes back Active.
        Assert.Equal(QuestStatus.Active, back.Get("word_to_the_scout")!.Status);
    }

    [Fact]
    public void Waystone_travel_needs_a_known_other_stone_and_gold_and_the_inn_rests_for_double_xp()
    {
        var s = Hero();
        var known = new HashSet<string> { "greywell" };
        // An unknown destination id is reported before any discovery check.
        Assert.Equal(Travel.Result.Unknown, Travel.CanTravel(Db, known, "greywell", "atlantis", s));
        Assert.Equal(Travel.Result.NotDiscovered, Travel.CanTravel(Db, known, "greywell", "ashvale_crypt", s));
        known.Add("ashvale_crypt");
        Assert.Equal(Travel.Result.SameStone, Travel.CanTravel(Db, known, "ashvale_crypt", "ashvale_crypt", s));
        // Cost depends on the hero's level, and a fresh hero has no gold.
        Assert.Equal(Travel.Result.NotEnoughGold, Travel.CanTravel(Db, known, "greywell", "ashvale_crypt", s));
        s.Gear.AddGold(Travel.Cost(s.Level));
        Assert.Equal(Travel.Result.Ok, Travel.CanTravel(Db, known, "greywell", "ashvale_crypt", s));
        Assert.Equal("ws_ashvale_crypt", Db.Waystones.Single(w => w.Scene == "Ashvale").SpawnId);

        // Brings gold to exactly InnCost(1), whatever the travel gold left.
        s.Gear.AddGold(Rules.InnCost(1) - s.Gear.Gold);
        Assert.True(s.Gear.SpendGold(Rules.InnCost(1)));       // wie GameWorld.RestAtInn
        s.Rest();
        // Resting grants a rested pool of half the XP needed for the next level.
        Assert.Equal(s.XpToNext / 2, s.RestedXp);
        var (b, p) = Arena(s);
        Slay(b, p, b.SpawnCreature("ghoul", 1, new Vec3(2, 0, 0)));
        // Kill XP is doubled while the rested pool lasts, yet the pool shrinks only by the base
        // kill XP.
        Assert.Equal(2 * Rules.KillXp(1, 1), s.Xp);
        Assert.Equal(s.XpToNext / 2 - Rules.KillXp(1, 1), s.RestedXp);
    }
}
