using Drasatia.Sim;
using Xunit;

namespace Drasatia.Tests;

/// <summary>Titelbildschirm und Charaktererschaffung, gespielt im Player-Stand-in.</summary>
public class ClientCreationTests
{
    [Fact]
    public void Title_ListsContinuesAndDeletesHeroes()
    {
        var dir = Client.Saved(level: 3);
        // A second hero in scene Ashvale shows that continuing keeps each save's own scene.
        Client.Store(dir).Save("bera", new SavedCharacter(new CharacterSheet("Bera", Shipped.Db.Race("elyr"), Shipped.Db.Class("ranger"), Gender.Female), Appearance.Default) { Scene = "Ashvale" });
        // Screens 0, 1 and 2 are the hero list before the delete, after the delete, and in the
        // world as Bera.
        var r = PlayerRun.RunIn(dir, [], "screen", "click Löschen: Alrik", "screen", "click Fortsetzen: Bera", "hold w 1", "screen");
        Assert.Contains("Alrik – Stufe 3", Client.Screen(r, 0));
        Assert.Contains("Bera – Stufe 1", Client.Screen(r, 0));
        Assert.DoesNotContain("Alrik", Client.Screen(r, 1));
        Assert.Contains("Bera  St. 1", Client.Screen(r, 2));
        // Deleting a hero also removes its save file, not only its entry in the list.
        Assert.False(File.Exists(Path.Combine(dir, "saves", "alrik.json")));
        Assert.Equal("Ashvale", Client.Store(dir).Load("bera").Scene);
    }

    [Fact]
    public void Creation_ChoicesAndNameChecks_SaveTheHeroAndEnterTheWorld()
    {
        // "type x" gives a one-letter name, so the first create click must fail and screen 0 must
        // show the length message.
        var r = PlayerRun.Run([], "click Neuer Charakter", "click Elyr", "click Frau", "click Lichtwächter", "slide 1.05", "click 3",
            "click Lang", "click Rot", "click Ohne", "type x", "screen", "click Charakter erschaffen", "type Lyra", "click Charakter erschaffen", "screen");
        Assert.Contains("Der Name muss 3 bis 24 Zeichen lang sein.", Client.Screen(r, 0));
        // The refused click shows up as a `? ` line in the output, not on a screen.
        Assert.Contains("? no active button: Charakter erschaffen", r.Output);   // gesperrt, solange der Name nicht taugt
        Assert.Contains("[DRASATIA] Gespeichert: lyra (Lyra)", r.Output);
        Assert.Contains("Lyra  St. 1", Client.Screen(r, 1));
        Assert.Contains("Mana 166/166", Client.Screen(r, 1));
        var s = Client.Store(r.DataDir).Load("lyra");
        Assert.Equal(("elyr", "lightwarden", Gender.Female, "Sandbox"), (s.Sheet.Race.Id, s.Sheet.Class.Id, s.Sheet.Gender, s.Scene));
        // The slider value 1.05 is stored as the height scale, and the clicked options appear as
        // the stored indices.
        Assert.Equal(new Appearance(1.05f, 2, 2, 3, 2), s.Appearance);
    }

    [Fact]
    public void Creation_LockedClassIsRefused()
    {
        var r = PlayerRun.Run([], "click Neuer Charakter", "click Kharrum", "click Schattenklinge", "screen", "type Borin", "click Charakter erschaffen");
        // The locked class lists the races that may take it.
        Assert.Contains("Gesperrt: Schattenklinge (Aldriner/Elyr/Gorran)", Client.Screen(r, 0));
        // The refused click leaves the draft's default class, so the hero is saved as a
        // bladesmaster.
        Assert.Equal("bladesmaster", Client.Store(r.DataDir).Load("borin").Sheet.Class.Id);
    }

    [Fact]
    public void Creation_PresetAndRandomLook()
    {
        var r = PlayerRun.Run([], "click Neuer Charakter", "click Wanderer", "type Alrik", "click Charakter erschaffen");
        Assert.Equal(new Appearance(1f, 0, 1, 2, 1), Client.Load(r.DataDir).Appearance);
        r = PlayerRun.Run([], "click Neuer Charakter", "click Zufall", "type Alrik", "click Charakter erschaffen");
        // The random look only has to differ from the default height scale of 1.
        Assert.NotEqual(1f, Client.Load(r.DataDir).Appearance.HeightScale);
    }
}
