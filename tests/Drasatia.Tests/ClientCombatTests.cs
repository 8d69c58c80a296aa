using System.Text.RegularExpressions;
using Drasatia.Sim;
using Xunit;

namespace Drasatia.Tests;

/// <summary>Kampf, gespielt im Player-Stand-in. Der Held erscheint bei (0, 2,5) vor dem Seelenstein und läuft
/// 5,5 m/s; drei Ghule lagern bei (0, -16) (3,3 s Gehen nach hinten), Wölfe und Wegelagerer 24 m links und rechts davon.</summary>
public class ClientCombatTests
{
    static string[] Repeat(int n, params string[] lines) => Enumerable.Repeat(lines, n).SelectMany(l => l).ToArray();

    static string Fighter(int level) => Client.Saved(level, edit: s => s.Hotbar.AddRange(Client.StrikeOn1));

    const string FullLife = @"Ghul  St\. \d\nLeben (\d+)/\1\s", Alive = @"Ghul  St\. \d\n";

    [Fact]
    public void TabTargetsAndSkillsFire()
    {
        using var p = Client.Start(Fighter(1));
        Assert.Matches(FullLife, Client.Step(p, "hold s 2", "key tab"));
        p.Send("key 1", "wait 1");
        Client.Repeat(p, 10, s => !Regex.IsMatch(s, FullLife), "key 1", "wait 1");   // bis ein Hieb trifft
        var after = Client.Step(p, "key right", "wait 1");
        Assert.DoesNotMatch(FullLife, after);                                         // getroffen
        Assert.Matches(@"RMB\nSchlachtruf\n\d+\.\d s", after);                      // mit der Wut der Hiebe gerufen
        Client.Clean(p.Finish());
    }

    [Fact]
    public void Fight_KillsGiveXpAndLoot()
    {
        var dir = Fighter(4);   // gegen Ghule der Stufe 1–2 gibt es ab Stufe 10 keine EP mehr
        using var p = Client.Start(dir);
        p.Send("hold s 3.3");
        // Hiebe, dann ein paar Schritte um die Stelle, bis der Spielstand (beim Aufheben gesichert) die Beute hält
        Client.Repeat(p, 15, _ => Looted(Client.Load(dir)), [.. Repeat(4, "key 1", "wait 0.5"),
            "hold s 0.3", "hold w 0.6", "hold s 0.3", "hold a 0.3", "hold d 0.6", "hold a 0.3", "hold w 0.3", "hold s 0.6"]);
        Client.Clean(p.Finish());
        var s = Client.Load(dir);
        Assert.True(s.Sheet.Xp > 0);
        Assert.True(Looted(s));
    }

    static bool Looted(SavedCharacter s) => s.Sheet.Gear.Gold > 0 || s.Sheet.Gear.Bag.Count > 0;

    [Fact]
    public void Creatures_RespawnAfterTheyDie()
    {
        using var p = Client.Start(Fighter(10));
        p.Send("hold s 3.3");
        // Taste 1 nimmt den nächsten Ghul in Reichweite; dreimal nacheinander keiner mehr: das Lager ist leer.
        int none = 0;
        Client.Repeat(p, 60, s => (none = Regex.IsMatch(s, Alive) ? 0 : none + 1) == 3, "key 1", "wait 0.5");
        // Von (0, 5) aus reicht Tab (30 m) nur bis zum Ghullager.
        Assert.DoesNotMatch(Alive, Client.Step(p, "hold w 4", "key tab"));         // keiner lebt mehr (höchstens „– tot“)
        Assert.Matches(FullLife, Client.Step(p, "wait 20", "key tab"));
        Client.Clean(p.Finish());
    }

    [Fact]
    public void Death_RevivesAtTheSoulStone()
    {
        // Im Ghullager stehen bleiben, bis die Ghule den Helden fällen.
        var r = Client.New(["hold s 2.6", .. Repeat(45, "wait 1", "screen"), "wait 7", "screen"]);
        int dead = Enumerable.Range(0, 45).First(i => Client.Screen(r, i).Contains("Du bist gefallen."));
        Assert.Matches(@"Wiederbelebung in [1-6] s", Client.Screen(r, dead));
        Assert.Contains("Alrik  St. 1 – tot\nLeben 0/168", Client.Screen(r, dead));
        var back = Client.Screen(r, ^1);
        Assert.DoesNotContain("gefallen", back);
        Assert.Contains("\n0, 3\n", back);
    }

    [Fact]
    public void Hud_FramesHotbarAndFloatingTexts()
    {
        var r = Client.New("screen", "hold s 2.6", "wait 4", "key r", "screen");
        var hud = Client.Screen(r, 0);
        Assert.Contains("Alrik  St. 1\nLeben 168/168   Wut 0/100", hud);
        Assert.Contains("LMB\nKlingenhieb\nRMB\nSchlachtruf\n1\nStahlwirbel\n2\n–", hud);
        hud = Client.Screen(r, 1);                                  // von Ghulen getroffen, dann Zweiter Atem (R)
        Assert.Matches(@"\n\+\d+\n", hud);                          // die Heilung steigt als Zahl auf
        Assert.Matches(@"R\nZweiter Atem\n1\d\d\.\d s", hud);
    }
}
