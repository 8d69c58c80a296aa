using System.Text.RegularExpressions;
using Drasatia.Data;
using Drasatia.Sim;
using Xunit;

namespace Drasatia.Tests;

/// <summary>Ein Held „Alrik" für die Spielertests: neu erschaffen oder als Spielstand vorbereitet und fortgesetzt.</summary>
static class Client
{
    static readonly string[] Create = { "click Neuer Charakter", "type Alrik", "click Charakter erschaffen" };

    /// <summary>Klingenhieb auf Taste 1 (die linke Maus trifft im Stand-in nichts), Schlachtruf rechts.</summary>
    public static readonly string[] StrikeOn1 = { null, "battle_shout", "blade_strike", null, null, null, null, null };

    /// <summary>Erschafft einen neuen Helden und spielt die Zeilen.</summary>
    public static PlayerRun New(params string[] lines) => Clean(PlayerRun.Run([], [.. Create, .. lines]));

    /// <summary>Legt einen Aldriner-Klingenmeister im frischen Datenordner ab.</summary>
    public static string Saved(int level = 1, long gold = 0, Action<SavedCharacter>? edit = null)
    {
        var dir = PlayerRun.NewDataDir();
        var sheet = CharacterSheet.Restore("Alrik", Shipped.Db.Race("aldriner"), Shipped.Db.Class("bladesmaster"), Gender.Male,
            level, 0, AttributeSet.Zero, (level - 1) * 2, level - 1);
        sheet.Gear.AddGold(gold);
        var save = new SavedCharacter(sheet, Appearance.Default) { Scene = "Sandbox" };
        edit?.Invoke(save);
        Store(dir).Save("alrik", save);
        return dir;
    }

    /// <summary>Setzt den gespeicherten Helden fort und spielt die Zeilen.</summary>
    public static PlayerRun Play(string dir, params string[] lines) => Clean(PlayerRun.RunIn(dir, [], ["click Fortsetzen: Alrik", .. lines]));

    /// <summary>Setzt den gespeicherten Helden fort; weiter mit Step und Repeat, am Ende <c>Clean(p.Finish())</c>.</summary>
    public static PlayerRun Start(string dir)
    {
        var p = PlayerRun.Start([], dir);
        p.Send("click Fortsetzen: Alrik");
        return p;
    }

    /// <summary>Spielt die Zeilen im laufenden Spiel, dann `screen`, und gibt dessen Texte zurück.</summary>
    public static string Step(PlayerRun p, params string[] lines)
    {
        int n = Screens(p);
        p.Send([.. lines, "screen"]);
        var until = DateTime.UtcNow.AddSeconds(60);
        while (Screens(p) == n && DateTime.UtcNow < until) Thread.Sleep(50);
        Assert.True(Screens(p) > n, p.Output);
        return Screen(p, ^1);
    }

    /// <summary>Spielt die Zeilen wieder (Zufall: Verfehlen, Elite-Gegner), bis der Schirm danach passt,
    /// höchstens <c>tries</c>-mal; gibt den letzten Schirm zurück.</summary>
    public static string Repeat(PlayerRun p, int tries, Func<string, bool> done, params string[] lines)
    {
        var s = Step(p, lines);
        for (int i = 1; i < tries && !done(s); i++) s = Step(p, lines);
        return s;
    }

    static int Screens(PlayerRun p) => Regex.Count(p.Output, "=== end ===");

    public static FileSaveStore Store(string dir) => new(Path.Combine(dir, "saves"), Shipped.Db);
    public static SavedCharacter Load(string dir) => Store(dir).Load("alrik");

    /// <summary>Die Texte der n-ten Bildschirmausgabe (`screen`, von hinten gezählt mit ^n), ohne Leerzeilen.</summary>
    public static string Screen(PlayerRun r, Index n) =>
        Regex.Replace(r.Output.Split("=== screen ===").Skip(1).Select(b => b.Split("=== end ===")[0]).ToArray()[n], @"\n\s*\n", "\n");

    /// <summary>Jede Zeile wurde verstanden, kein Fehler gemeldet, das Spiel endete selbst.</summary>
    public static PlayerRun Clean(PlayerRun r)
    {
        Assert.True(r.ExitCode == 0, $"Exit {r.ExitCode}\n{r.Output}\n{r.Error}");
        Assert.False(("\n" + r.Output).Contains("\n? ") || r.Output.Contains("Error:"), r.Output);
        return r;
    }
}
