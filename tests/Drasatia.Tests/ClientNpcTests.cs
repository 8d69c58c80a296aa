/*
 * End-to-end tests with the village NPCs: dialog, quests, vendor, trainer, bank, inn, skill tree
 * and bag. Most tests start from a save made by `Client.Saved`, walk right in steps of 0.55 s to
 * stand before a chosen NPC, press f, and click menu entries by their exact label. Afterwards they
 * check the printed screens and reload the save, so that gold, items, ranks and quest state are
 * known to have been written.
 */
using System.Text.RegularExpressions;
using Drasatia.Sim;
using Xunit;

namespace Drasatia.Tests;

/// <summary>Die Leute im Dorf, gespielt im Player-Stand-in. Der Held erscheint bei (0, 2,5); die NPCs stehen
/// 3 m vor ihm in einer Reihe, je 3 m (0,55 s Gehen) nach rechts: Brann, Ilsa, Harald, Gerda, Tobin, Lyra.</summary>
public class ClientNpcTests
{
    static readonly Item Sword = Shipped.Make("short_sword");
    /// <summary>
    /// A level 4 hero with 100 gold and the short sword in the bag, used by the vendor, bank and
    /// bag tests.
    /// </summary>
    static string WithSword() => Client.Saved(4, 100, s => s.Sheet.Gear.AddToBag(Sword));

    [Fact]
    public void Talk_FOpensTheDialog()
    {
        var r = Client.New("key f", "screen", "click Auf Wiedersehen", "screen");
        // Screen 0 is Brann's dialog with his quest offered under "!". Screen 1, after saying
        // goodbye, no longer shows him.
        Assert.Contains("Brann  Dorfältester\nGut, dass du kommst.", Client.Screen(r, 0));
        Assert.Contains("!  Die Ghulplage\nAuf Wiedersehen", Client.Screen(r, 0));
        Assert.DoesNotContain("Dorfältester", Client.Screen(r, 1));
    }

    [Fact]
    public void Quests_AcceptJournalAndTracker()
    {
        // Screens 0 to 3 are the quest text, the world after accepting (notice and tracker), the
        // journal, and the journal after abandoning.
        var r = Client.New("key f", "click !  Die Ghulplage", "screen", "click Annehmen", "key escape", "screen", "key l", "screen", "click Aufgabe abbrechen", "screen");
        Assert.Contains("• Ghule erschlagen 0/5\nBelohnung: 150 EP, 10 Gold", Client.Screen(r, 0));
        Assert.Contains("Neue Aufgabe: Die Ghulplage", Client.Screen(r, 1));
        Assert.Contains("Die Ghulplage\n  • Ghule erschlagen 0/5", Client.Screen(r, 1));        // Verfolger
        Assert.Contains("AUFGABEN (L)\nDie Ghulplage", Client.Screen(r, 2));                     // Tagebuch
        Assert.Contains("Abgabe bei: Brann", Client.Screen(r, 2));
        Assert.Contains("Keine offenen Aufgaben.", Client.Screen(r, 3));
        Assert.Equal(QuestStatus.Active, Client.Load(r.DataDir).Quests.Single(q => q.Id == "ghoul_plague").Status);
    }

    [Fact]
    public void Quests_KillsCountTowardTheQuest()
    {
        // The saved quest already counts 4 of 5 ghouls, so a single kill makes it ready to hand
        // in.
        var dir = Client.Saved(level: 10, edit: s => { s.Hotbar.AddRange(Client.StrikeOn1); s.Quests.Add(new QuestRecord("ghoul_plague", QuestStatus.Active, [4])); });
        using var p = Client.Start(dir);
        Assert.Contains("Die Ghulplage\n  • Ghule erschlagen 4/5", Client.Step(p));
        p.Send("hold s 3.3");
        // Strikes repeat until the tracker switches from the kill count to the hand-in line.
        Assert.Contains("Die Ghulplage\n  Abgabe bei Brann", Client.Repeat(p, 20, s => s.Contains("Abgabe bei Brann"), "key 1", "wait 0.5"));
        Client.Clean(p.Finish());
    }

    [Fact]
    public void Quests_TurnInPaysTheReward()
    {
        var dir = Client.Saved(edit: s => s.Quests.Add(new QuestRecord("ghoul_plague", QuestStatus.Ready, [5])));
        var r = Client.Play(dir, "key f", "click ?  Die Ghulplage", "click Abschließen", "screen");
        Assert.Contains("+10 Gold", Client.Screen(r, 0));
        var s = Client.Load(dir);
        // The 150 XP reward lifts a level 1 hero to level 2 with 50 left over, so level 1 needs
        // 100 XP.
        Assert.Equal((QuestStatus.Done, 10L, 2, 50L), (s.Quests.Single(q => q.Id == "ghoul_plague").Status, s.Sheet.Gear.Gold, s.Sheet.Level, s.Sheet.Xp));
    }

    [Fact]
    public void Vendor_BuySellAndBuyback()
    {
        var dir = WithSword();
        // Sell button label: item name, level and sell price. Clicked once it sells the sword.
        // Clicked again on the same label it buys the sword back.
        string sell = $"click {Sword.Name} St. {Sword.Level} {Pricing.SellPrice(Sword)} G";
        using var p = PlayerRun.Start([], dir);
        // One 0.55 s step to the right reaches the second NPC, the vendor.
        p.Send("click Fortsetzen: Alrik", "hold d 0.55", "key f", "click $  Handeln", "screen");
        Assert.True(p.WaitFor("=== end ==="), p.Output);
        // The first output line in the "name  St. level   price G" form is taken as the ware to
        // buy.
        var ware = Regex.Match(p.Output, @"\n(\S.*)  St\. (\d+)   (\d+) G\n");                // das erste Stück der Ware
        p.Send("click " + ware.Groups[1].Value + " St. " + ware.Groups[2].Value + " " + ware.Groups[3].Value + " G", sell, "screen", sell, "screen");
        var r = p.Finish();
        Assert.Contains($"Verkauft: {Sword.Name} für {Pricing.SellPrice(Sword)} Gold", Client.Screen(r, 1));
        Assert.Contains("RÜCKKAUF", Client.Screen(r, 1));
        Assert.Contains("Gekauft: " + Sword.Name, Client.Screen(r, 2));
        var s = Client.Load(dir);
        // Selling the sword and buying it back cancel each other out, so only the ware's price
        // leaves the 100 gold. The bag then holds the ware and the sword.
        Assert.Equal((100 - long.Parse(ware.Groups[3].Value), 2), (s.Sheet.Gear.Gold, s.Sheet.Gear.Bag.Count));
    }

    [Fact]
    public void Trainer_TeachesAndRespecs()
    {
        // Two steps (1.1 s) reach the trainer. Whirling steel costs 6 gold at level 3.
        var r = Client.Play(Client.Saved(level: 4, gold: 100), "hold d 1.1", "key f", "click +  Unterweisung", "click Stahlwirbel Stufe 3 6 G", "screen",
            "key k", "click + Stärke", "click Umskillen Ränge und Attribute zurück – kostenlos", "screen");
        Assert.Contains("Gelernt: Stahlwirbel. Leg sie im Fertigkeitsbaum (K) auf eine Taste.", Client.Screen(r, 0));
        Assert.Contains("Fertigkeiten und Attribute zurückgesetzt", Client.Screen(r, 1));
        var s = Client.Load(r.DataDir).Sheet;
        // 94 gold is 100 minus 6. The trained rank stays at 1 after respec, and the Str point
        // returns, restoring all 6 attribute points of level 4.
        Assert.Equal((94L, 1, 6, 0), (s.Gear.Gold, s.SkillRanks["whirling_steel"], s.UnspentAttributePoints, s.Allocated.Str));
    }

    [Fact]
    public void Bank_DepositsAndWithdraws()
    {
        string item = $"click {Sword.Name} St. {Sword.Level}";
        // "quit" saves with the hero standing in front of Gerda, and the next run continues there
        // without walking.
        var r = Client.Play(WithSword(), "hold d 1.65", "key f", "click »  Bankfach öffnen", item, "screen", "quit");
        Assert.Contains($"Gerda – Bankfach 1/40", Client.Screen(r, 0));
        Assert.Contains("Eingelagert: " + Sword.Name, Client.Screen(r, 0));
        // Depositing moves the sword from the bag (now 0 items) to the bank (now 1 item).
        Assert.Equal((0, 1), (Client.Load(r.DataDir).Sheet.Gear.Bag.Count, Client.Load(r.DataDir).Sheet.Gear.Bank.Count));
        r = Client.Play(r.DataDir, "key f", "click »  Bankfach öffnen", item, "screen");   // gesichert und fortgesetzt vor Gerda
        Assert.Contains("Abgehoben: " + Sword.Name, Client.Screen(r, 0));
        Assert.Equal((1, 0), (Client.Load(r.DataDir).Sheet.Gear.Bag.Count, Client.Load(r.DataDir).Sheet.Gear.Bank.Count));
    }

    [Fact]
    public void Inn_RestsForGold()
    {
        // Four NPCs along (2.2 s) stands at the inn. The 6 gold rest leaves 94 and grants rested
        // XP.
        var r = Client.Play(Client.Saved(level: 4, gold: 100), "hold d 2.2", "key f", "click »  Zimmer und Mahlzeit (6 Gold) – ausruhen", "screen");
        Assert.Contains("Du fühlst dich ausgeruht.", Client.Screen(r, 0));
        var s = Client.Load(r.DataDir).Sheet;
        Assert.Equal(94L, s.Gear.Gold);
        Assert.True(s.RestedXp > 0);
    }

    [Fact]
    public void SkillTree_RanksHotbarAndAttributes()
    {
        var r = Client.Play(Client.Saved(level: 4), "key k", "click Klingenhieb", "click Rang erhöhen", "click Auf 2", "click + Ausdauer", "screen");
        // At level 4 there are 3 skill points and 6 attribute points. One of each is spent, which
        // leaves 2 and 5.
        Assert.Contains("Klingenmeister, Stufe 4 – Fertigkeitspunkte: 2, Attributpunkte: 5", Client.Screen(r, 0));
        Assert.Contains("Klingenhieb\nRang 2/5, ab Stufe 1, Taste 2", Client.Screen(r, 0));
        var s = Client.Load(r.DataDir);
        // "Auf 2" stores the skill at hotbar index 3. Indices 1 and 2 are the right mouse button
        // and key 1, as in `Client.StrikeOn1`.
        Assert.Equal((2, 1, "blade_strike"), (s.Sheet.SkillRanks["blade_strike"], s.Sheet.Allocated.Sta, s.Hotbar[3]));
    }

    [Fact]
    public void Bag_EquipsAndUnequips()
    {
        // The bag entry is clicked by its numbered label, and clicking it equips the sword into
        // the main hand.
        var r = Client.Play(WithSword(), "key i", $"click 1. {Sword.Name} (St. {Sword.Level})", "screen", "quit");
        Assert.Contains("Waffenhand: " + Sword.Name, Client.Screen(r, 0));
        Assert.Equal(Sword.Name, Client.Load(r.DataDir).Sheet.Gear.Equipped[ItemSlot.MainHand].Name);
        r = Client.Play(r.DataDir, "key i", "click Waffenhand: " + Sword.Name, "screen");
        Assert.Contains($"1. {Sword.Name} (St. {Sword.Level})", Client.Screen(r, 0));
        // Clicking the equipped slot puts the sword back as bag entry 1 and leaves no item
        // equipped.
        Assert.Empty(Client.Load(r.DataDir).Sheet.Gear.Equipped);
    }
}
