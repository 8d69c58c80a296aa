using System.Net;
using System.Net.Sockets;
using Drasatia.Data;
using Drasatia.Sim;
using Xunit;

namespace Drasatia.Tests;

/// <summary>
/// Die Koop-Jobs des Clients, wie ein Spieler sie macht: ein Server (<c>-server PORT -scene Sandbox</c>) und
/// die Spieler als Kindprozesse des Player-Stand-ins, jeder mit eigenem Datenordner, über 127.0.0.1.
/// </summary>
public sealed class ClientCoopTests : IClassFixture<ClientCoopTests.Party>
{
    /// <summary>Ein Server und zwei Helden, die ihm von der Kommandozeile aus beitreten (<c>-coop-join</c>).</summary>
    public sealed class Party : IDisposable
    {
        public readonly int Port = FreePort();
        internal readonly PlayerRun Server, Alrik, Brida;

        public Party()
        {
            Server = PlayerRun.Start(new[] { "-server", Port.ToString(), "-scene", "Sandbox" });
            try
            {
                Assert.True(Server.WaitFor($"Koop-Host auf Port {Port}", 60), Server.Output + Server.Error);
                Alrik = Hero("Alrik", "Klingenmeister", "-coop-join", Address);
                Brida = Hero("Brida", "Lichtwächter", "-coop-join", Address);
                Assert.True(Server.WaitFor("Koop: Alrik ist der Gruppe beigetreten", 60)
                    && Server.WaitFor("Koop: Brida ist der Gruppe beigetreten", 60), Server.Output);
            }
            catch { Dispose(); throw; }
        }

        public string Address => "127.0.0.1:" + Port;

        public void Dispose()
        {
            Alrik?.Dispose();
            Brida?.Dispose();
            Server.Dispose();
        }
    }

    readonly Party _p;
    public ClientCoopTests(Party p) => _p = p;

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Startet das Spiel und legt über den Titel („Neuer Charakter“) einen Helden an.</summary>
    static PlayerRun Hero(string name, string klass, params string[] args)
    {
        var p = PlayerRun.Start(args);
        p.Send("click Neuer Charakter", "type " + name, "click " + klass, "click Charakter erschaffen");
        return p;
    }

    static bool Until(Func<bool> ok, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!ok())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(250);
        }
        return true;
    }

    /// <summary>Wartet, bis der Text auf dem Schirm des Spielers steht.</summary>
    static void Sees(PlayerRun p, string text, int seconds = 30)
    {
        string last = "";
        Assert.True(Until(() => (last = Client.Step(p)).Contains(text), seconds), $"„{text}“ fehlt auf dem Schirm:\n{last}");
    }

    [Fact]
    public void DedicatedServer_TakesTwoPlayers_WhoSeeEachOtherInThePartyFrames()
    {
        // Der eigene Name steht im eigenen HUD; den des anderen zeigt nur der Gruppenrahmen.
        Sees(_p.Alrik, "Brida  St. ");
        Sees(_p.Brida, "Alrik  St. ");
        _p.Brida.Send("key f9");
        Sees(_p.Brida, "In der Gruppe (Sandbox).");
        Sees(_p.Brida, "Mitspieler: Alrik");
        _p.Brida.Send("key f9");
    }

    [Fact]
    public void Chat_EnterThenText_ReachesTheOtherPlayerAndTheServerLog()
    {
        _p.Alrik.Send("key enter", "type Hallo Brida, komm her!");
        Assert.True(_p.Server.WaitFor("Chat Alrik: Hallo Brida, komm her!", 20), _p.Server.Output);
        Sees(_p.Brida, "Alrik: Hallo Brida, komm her!");
    }

    [Fact]
    public void Fight_ACreatureTheServerSimulates_AndPickUpItsLoot()
    {
        var a = _p.Alrik;
        // Der Grundangriff liegt auf der linken Maus; im Fertigkeitenbaum (K) kommt er auf Taste 1.
        a.Send("key k", "click Klingenhieb", "click Auf 1", "key k");
        var store = new FileSaveStore(Path.Combine(a.DataDir, "saves"), Shipped.Db);
        SavedCharacter s = null;
        int round = 0;
        // Tab wählt den nächsten Gegner, 1 läuft hin und schlägt zu; Kampf und Beute rechnet der Server. Die Beute
        // liegt, wo der Gegner fiel: ein paar Schritte um die Stelle sammeln sie ein (die Maus trifft im Stand-in
        // nichts), und der Spielstand hält fest, was der Server dem Helden gutgeschrieben hat.
        bool looted = Until(() =>
        {
            if (Client.Step(a).Contains("– tot")) a.Send("hold s 0.3", "hold w 0.6", "hold s 0.3", "hold a 0.3", "hold d 0.6", "hold a 0.3", "key tab");
            else a.Send(round++ % 40 == 0 ? "key tab" : "", "key 1");
            s = store.Load("alrik");
            return s.Sheet.Gear.Gold > 0 || s.Sheet.Gear.Bag.Count > 0;
        }, 100);
        Assert.True(looted, Client.Step(a));
        Assert.True(s.Sheet.Xp > 0 || s.Sheet.Level > 1);
    }

    [Fact]
    public void JoinAndLeave_ThroughTheF9Panel()
    {
        using var c = Hero("Cora", "Waldläufer");
        Assert.True(c.WaitFor("Gespeichert: cora", 60), c.Output);
        c.Send("key f9", "type " + _p.Address, "click Beitreten");
        Assert.True(_p.Server.WaitFor("Koop: Cora ist der Gruppe beigetreten", 30), _p.Server.Output);
        Sees(c, "In der Gruppe (Sandbox).");
        Sees(c, "Alrik  St. ");

        c.Send("click Gruppe verlassen");
        Assert.True(_p.Server.WaitFor("Koop: Cora hat die Gruppe verlassen", 30), _p.Server.Output);
        Sees(c, "Allein unterwegs.");
        Sees(_p.Brida, "Cora hat die Gruppe verlassen.");
    }

    [Fact]
    public void HostFromTheCommandLine_TakesAJoiner_AndSwitchesTheLootRule()
    {
        int port = FreePort();
        using var host = Hero("Hagen", "Klingenmeister", "-coop-host", port.ToString());
        Assert.True(host.WaitFor($"Koop-Host auf Port {port}", 60), host.Output);
        using var joiner = Hero("Dora", "Lichtwächter", "-coop-join", "127.0.0.1:" + port);
        Assert.True(host.WaitFor("Koop: Dora ist der Gruppe beigetreten", 60), host.Output + joiner.Output);
        Sees(host, "Dora  St. ");
        Sees(joiner, "Hagen  St. ");

        host.Send("key f9", "click Beute: frei für alle (umschalten)");
        Sees(host, "Beute wird jetzt reihum verteilt.");
        Sees(host, "Beute: reihum (umschalten)");
        joiner.Send("key f9");
        Sees(joiner, "Beute: reihum");
    }
}
