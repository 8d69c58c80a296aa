/*
 * Loads the shipped game content once per test run and offers helpers that build a hero, a seeded
 * battle with that hero at the origin, a kill loop and freshly rolled items. The content folder is
 * found by walking up from the test binary until a directory holding Drasatia.sln appears.
 */
using Drasatia.Data;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using Xunit;

namespace Drasatia.Tests;

/// <summary>Der mitgelieferte Spielstoff, geladen wie im Spiel, und ein frischer Held dazu.</summary>
static class Shipped
{
    public static readonly string Dir = Find();
    /// <summary>
    /// Static initializers run in textual order, so Dir must stay declared above Db or the loader
    /// would receive null.
    /// </summary>
    public static readonly ContentDb Db = ContentLoader.LoadDirectory(Dir);

    static string Find()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "Drasatia.sln"))) d = d.Parent;
        return Path.Combine(d.FullName, "001_DrasatiaClient", "StreamingAssets", "Content");
    }

    public static CharacterSheet Hero(string race = "aldriner", string cls = "bladesmaster") =>
        new("Alrik", Db.Race(race), Db.Class(cls), Gender.Male);

    public static (Battle B, Unit P) Arena(CharacterSheet sheet, int seed = 3)
    {
        var b = new Battle(Db, new SeededRandom((ulong)seed));
        return (b, b.SpawnPlayer(sheet, Vec3.Zero));
    }

    /// <summary>Schlägt mit dem Klingenhieb zu, bis der Gegner fällt.</summary>
    public static void Slay(Battle b, Unit p, Unit foe)
    {
        // Caps the fight at 600 ticks of 0.1 s, i.e. 60 simulated seconds, so an unkillable foe
        // fails the assertion instead of hanging.
        for (int i = 0; i < 600 && !foe.IsDead; i++) { b.UseSkill(p.Id, "blade_strike", foe.Id); b.Tick(0.1f); }
        Assert.True(foe.IsDead);
    }

    /// <summary>Ein neuer Gegenstand der Grundart.</summary>
    public static Item Make(string baseId, string rarity = "common") => ItemGenerator.Roll(Db.Items, 3, new SeededRandom(9), baseId, rarity);
}
