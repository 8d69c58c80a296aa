using Xunit;

namespace Drasatia.Tests;

/// <summary>Unterwegs in der Welt, gespielt im Player-Stand-in. Der Held erscheint bei (0, 2,5) vor dem Seelenstein
/// und läuft 5,5 m/s; die Tür nach Aschenhain steht bei (0, 20), der Wegstein bei (-6, 0).</summary>
public class ClientWorldTests
{
    [Fact]
    public void Move_WasdWalksAndQeTurnsTheCamera()
    {
        var r = Client.New("hold w 1", "screen", "hold q 1", "hold w 1", "screen", "hold e 2", "hold d 1", "screen");
        Assert.Contains("\n0, 8\n", Client.Screen(r, 0));
        Assert.Contains("\n-6, 8\n", Client.Screen(r, 1));   // Q dreht die Kamera um 90° nach links, W läuft nun nach -x
        Assert.Contains("\n-6, 3\n", Client.Screen(r, 2));   // E zurück und weiter: D läuft nach -z
    }

    [Fact]
    public void Autosave_StoresThePosition()
    {
        var r = Client.New("hold w 1", "wait 31");
        Assert.Equal(8f, Client.Load(r.DataDir).PosZ, 0.5f);
    }

    [Fact]
    public void Door_LeadsToTheOtherZoneAndBack()
    {
        var r = Client.New("hold w 3.5", "screen", "hold s 1.2", "screen");
        Assert.Contains("\n0, 27\n", Client.Screen(r, 0));   // durch die Tür bei z = 20, angekommen bei z = 24 in Aschenhain
        Assert.Contains("\n0, 23\n", Client.Screen(r, 1));   // durch Aschenhains Tür zurück
        Assert.Equal("Sandbox", Client.Load(r.DataDir).Scene);
    }

    [Fact]
    public void Waystones_DiscoverAndTravel()
    {
        var dir = Client.Saved(level: 4, gold: 100);
        var r = Client.Play(dir, "hold a 1.1", "screen", "hold d 1.1", "hold w 3.5", "hold a 1.1", "hold s 4.4", "key f", "screen", "click Grauweiler Marktplatz 3 G", "screen");
        Assert.Contains("Wegstein entdeckt: Grauweiler Marktplatz", Client.Screen(r, 0));
        Assert.Contains("Aschenhain, Gruftpfad  (hier)", Client.Screen(r, 1));
        Assert.Contains("\n-6, 2\n", Client.Screen(r, 2));
        var s = Client.Load(dir);
        Assert.Equal(("Sandbox", 97L), (s.Scene, s.Sheet.Gear.Gold));
        Assert.Equal(["ashvale_crypt", "greywell"], s.Waystones.Order());
    }

    [Fact]
    public void Mount_RidesFaster()
    {
        var r = Client.New("key h", "screen", "hold w 1", "key h", "screen");
        Assert.Contains("Aufgesessen – du reitest schneller", Client.Screen(r, 0));
        Assert.Contains("\n0, 12\n", Client.Screen(r, 1));
        Assert.Contains("Abgesessen", Client.Screen(r, 1));
    }

    [Fact]
    public void Maps_MinimapAndWorldMap()
    {
        var r = Client.New("screen", "key m", "screen", "key m", "screen");
        Assert.Contains("\nN\n0, 3\n", Client.Screen(r, 0));
        Assert.Contains("GRAUWEILER  (M)", Client.Screen(r, 1));
        Assert.DoesNotContain("GRAUWEILER", Client.Screen(r, 2));
    }

    [Fact]
    public void Ambience_DayNightWeatherGrassCandlesAndAudioRun()
    {
        var r = Client.New("wait 3", "hold w 3.5", "wait 3", "quit");
        Assert.Equal("Ashvale", Client.Load(r.DataDir).Scene);   // beide Zonen liefen ohne Fehler (Client.Clean)
    }
}
