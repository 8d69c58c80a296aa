using Xunit;

namespace Drasatia.Tests;

/// <summary>Kampf, gespielt im Player-Stand-in. Der Held erscheint bei (0, 2,5) vor dem Seelenstein und läuft
/// 5,5 m/s; drei Ghule lagern bei (0, -16) (3,3 s Gehen nach hinten), Wölfe und Wegelagerer 24 m links und rechts davon.</summary>
public class ClientCombatTests
{
    static string[] Repeat(int n, params string[] lines) => Enumerable.Repeat(lines, n).SelectMany(l => l).ToArray();

    /// <summary>Der Held erschlägt die Ghule im Lager mit Taste 1.</summary>
    static string[] ClearGhouls(int presses) => ["hold s 3.3", .. Repeat(presses, "key 1", "wait 0.5")];

    static string Fighter(int level) => Client.Saved(level, edit: s => s.Hotbar.AddRange(Client.StrikeOn1));

    [Fact]
    public void TabTargetsAndSkillsFire()
    {
        var r = Client.Play(Fighter(1), "hold s 2", "key tab", "screen", "key 1", "wait 1", "key 1", "wait 1", "key right", "wait 1", "screen");
        Assert.Matches(@"Ghul  St\. \d\nLeben (\d+)/\1\s", Client.Screen(r, 0));
        var after = Client.Screen(r, 1);
        Assert.DoesNotMatch(@"Ghul  St\. \d\nLeben (\d+)/\1\s", after);             // getroffen
        Assert.Matches(@"RMB\nSchlachtruf\n\d+\.\d s", after);                      // mit der Wut der Hiebe gerufen
    }

    [Fact]
    public void Fight_KillsGiveXpAndLoot()
    {
        var dir = Fighter(4);   // gegen Ghule der Stufe 1–2 gibt es ab Stufe 10 keine EP mehr
        Client.Play(dir, [.. ClearGhouls(20), "hold s 0.3", "hold w 0.6", "hold s 0.3", "hold a 0.3", "hold d 0.6", "hold a 0.3", "hold w 0.3", "hold s 0.6"]);
        var s = Client.Load(dir);
        Assert.True(s.Sheet.Xp > 0);
        Assert.True(s.Sheet.Gear.Gold > 0 || s.Sheet.Gear.Bag.Count > 0);
    }

    [Fact]
    public void Creatures_RespawnAfterTheyDie()
    {
        // Von (0, 5) aus reicht Tab (30 m) nur bis zum Ghullager.
        var r = Client.Play(Fighter(10), [.. ClearGhouls(16), "hold w 4", "key tab", "screen", "wait 20", "key tab", "screen"]);
        Assert.DoesNotMatch(@"Ghul  St\. \d\n", Client.Screen(r, 0));              // keiner lebt mehr (höchstens „– tot“)
        Assert.Matches(@"Ghul  St\. \d\nLeben (\d+)/\1\s", Client.Screen(r, 1));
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
