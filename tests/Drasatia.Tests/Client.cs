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

    public static FileSaveStore Store(string dir) => new(Path.Combine(dir, "saves"), Shipped.Db);
    public static SavedCharacter Load(string dir) => Store(dir).Load("alrik");

    /// <summary>Die Texte der n-ten Bildschirmausgabe (`screen`, von hinten gezählt mit ^n), ohne Leerzeilen.</summary>
    public static string Screen(PlayerRun r, Index n) =>
        Regex.Replace(r.Output.Split("=== screen ===").Skip(1).Select(b => b.Split("=== end ===")[0]).ToArray()[n], @"\n\s*\n", "\n");

    /// <summary>Jede Zeile wurde verstanden, kein Fehler gemeldet, das Spiel endete selbst.</summary>
    static PlayerRun Clean(PlayerRun r)
    {
        Assert.True(r.ExitCode == 0, $"Exit {r.ExitCode}\n{r.Output}\n{r.Error}");
        Assert.False(("\n" + r.Output).Contains("\n? ") || r.Output.Contains("Error:"), r.Output);
        return r;
    }
}
