/*
 * Tests the co-op network layer, where a CoopHost owns the authoritative Battle and each
 * CoopClient keeps a replica Battle marked IsReplica. The Party helper connects clients through an
 * in-memory LoopbackHub. One Pump polls the host, publishes the battle's drained events, then
 * polls the given clients, so a request sent before a Pump is answered within it. The tests cover
 * joining and refusal, timed movement updates, casts and refusals, loot and rewards, chat
 * cleaning, loot mode, and a real TCP transport on loopback.
 */
using System.Diagnostics;
using System.Net;
using Drasatia.Data;
using Drasatia.Net;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using Xunit;

namespace Drasatia.Tests;

public class CoopTests
{
    /// <summary>
    /// One shared content database serves every hero, host and replica in these tests.
    /// </summary>
    static readonly ContentDb Db = Shipped.Db;

    /// <summary>
    /// Each hero is a fresh draft with only its name set and the default appearance.
    /// </summary>
    static SavedCharacter Hero(string name)
    {
        var draft = new CharacterDraft(Db);
        draft.SetName(name);
        return new SavedCharacter(draft.Create(), Appearance.Default);
    }

    /// <summary>
    /// LocalSheet reads the sheet of the same save that is later passed to Join.
    /// </summary>
    static CoopClient Client(ITransport t, SavedCharacter save) =>
        new(t, Db) { Replica = new Battle(Db, new SeededRandom(1)) { IsReplica = true }, LocalSheet = () => save.Sheet };

    /// <summary>Eine Kampffähigkeit, die der Held gleich einsetzen kann.</summary>
    static string Attack(Unit me) => Db.Skills.Where(s => me.RankOf(s.Id) > 0 && s.Target == SkillTarget.Enemy
        && s.Combat.Damage != null && s.Cost <= me.ResourceValue).OrderBy(s => s.Cooldown).First().Id;

    /// <summary>Host mit eigenem Kampf über LoopbackHub; Pump bringt alles einmal hin und zurück.</summary>
    sealed class Party
    {
        /// <summary>
        /// A fixed seed keeps the host battle's rolls the same from run to run.
        /// </summary>
        public readonly Battle B = new(Db, new SeededRandom(7));
        public readonly LoopbackHub Hub = new();
        public readonly CoopHost Host;
        public readonly List<string> HostChat = new();
        /// <summary>
        /// Holds the latest rejection reason heard by any client that joined through this party.
        /// </summary>
        public string? Rejected;

        public Party()
        {
            // Every joiner spawns at (3, 0, 4), and the movement and skill tests measure from this
            // point.
            Host = new CoopHost(Hub.Host, B, Db) { Scene = "Sandbox", SpawnPoint = () => new Vec3(3, 0, 4) };
            Host.Chat += (who, text) => HostChat.Add(who + ": " + text);
        }

        public CoopClient Join(string name)
        {
            var save = Hero(name);
            var c = Client(Hub.Connect(), save);
            // The handler is attached before Join so a refusal that arrives during the following
            // Pump is not missed.
            c.Rejected += r => Rejected = r;
            c.Join(save);
            Pump(c);
            return c;
        }

        public void Pump(params CoopClient[] clients)
        {
            // The host reads requests first, then publishes the events of this step, then the
            // clients read, so one call completes a full round trip.
            Host.Poll();
            // DrainEvents empties the battle's event queue, so each event is published once.
            Host.Publish(0.2f, B.DrainEvents());
            foreach (var c in clients) c.Poll();
        }
    }

    [Fact]
    public void Join_welcomes_with_scene_and_spawn_and_rejects_a_full_party_or_another_version()
    {
        var p = new Party();
        var a = p.Join("Alrik");
        Assert.True(a.Welcomed);
        Assert.Equal("Sandbox", a.Scene);
        Assert.Equal(new Vec3(3, 0, 4), a.Spawn);
        Assert.Equal("Alrik", p.B.Get(a.LocalUnitId).Name);

        // Alrik and these three make four, which the later check equates with MaxPlayers.
        var d = new[] { "Brida", "Corwin", "Dana" }.Select(p.Join).ToList()[^1];
        Assert.Equal(3, d.Players.Count);                         // die schon da sind
        // The fifth joiner is refused, and the count of remotes stays at MaxPlayers.
        var full = p.Join("Eike");
        Assert.False(full.Welcomed);
        Assert.Contains("voll", p.Rejected);
        Assert.Equal(CoopProtocol.MaxPlayers, p.Host.Remotes.Count());

        // A second party, so the version check starts with nobody joined.
        var q = new Party();
        ITransport t = q.Hub.Connect();
        var old = Client(t, Hero("Alt"));
        string? why = null;
        old.Rejected += r => why = r;
        // The Join message is built by hand with Version - 1, an int followed by the encoded save,
        // because CoopClient.Join would send the current version.
        t.Send(0, CoopProtocol.Begin(Msg.Join).Int(CoopProtocol.Version - 1).Str(SaveCodec.Write(Hero("Alt"))).ToArray());
        q.Pump(old);
        Assert.False(old.Welcomed);
        Assert.Contains("Andere Spielversion", why);
        Assert.Empty(q.Host.Remotes);
    }

    [Fact]
    public void Move_is_sent_each_interval_and_reaches_the_host_and_the_other_players()
    {
        var p = new Party();
        var a = p.Join("Alrik");
        var b = p.Join("Brida");
        // The first 0.05 s update sends nothing and the second one does, so the send interval lies
        // above 0.05 s and at most 0.1 s.
        a.UpdateMove(0.05f, new Vec3(6, 0, 8), 90f);
        p.Pump(a, b);
        Assert.Equal(new Vec3(3, 0, 4), p.B.Get(a.LocalUnitId).Position);   // vor dem Takt nichts

        a.UpdateMove(0.05f, new Vec3(6, 0, 8), 90f);
        p.Pump(a, b);
        Assert.Equal(new Vec3(6, 0, 8), p.B.Get(a.LocalUnitId).Position);
        Assert.Equal(90f, p.Host.RemoteOf(a.LocalUnitId)!.Yaw);
        // The other client's replica already shows the new position, so the host relays the move
        // within the same Pump.
        Assert.Equal(new Vec3(6, 0, 8), b.Replica!.Get(a.LocalUnitId).Position);
    }

    [Fact]
    public void Skill_of_the_client_is_resolved_by_the_hosts_battle_and_a_refusal_comes_back()
    {
        var p = new Party();
        var c = p.Join("Alrik");
        Unit me = p.B.Get(c.LocalUnitId);
        // The foe stands one metre from the joiner's spawn at (3, 0, 4).
        Unit foe = p.B.SpawnCreature("ghoul", 1, new Vec3(4, 0, 4));
        string skill = Attack(me);
        // Pumping lets the replica learn of the foe, and draining its events afterwards leaves
        // only the cast's events for the checks below.
        p.Pump(c);
        c.Replica!.DrainEvents();

        c.UseSkill(skill, foe.Id, foe.Position);
        p.Pump(c);
        // The cooldown on the host's unit shows that the host's battle resolved the cast.
        Assert.True(me.GlobalCooldown > 0);
        Assert.True(c.Replica.Get(c.LocalUnitId).GlobalCooldown > 0);        // die Kopie zählt mit
        var seen = c.Replica.DrainEvents();
        Assert.Contains(seen, e => e.Kind == EventKind.SkillUsed && e.SourceId == me.Id && e.SkillId == skill);
        // A damage, miss or dodge event all count, because whether the hit lands depends on the
        // battle's random rolls.
        Assert.Contains(seen, e => e.TargetId == foe.Id && e.Kind is EventKind.Damage or EventKind.Miss or EventKind.Dodge);

        var failed = new List<(CastResult, string)>();
        c.SkillFailed += (r, s) => failed.Add((r, s));
        // Asks the host battle directly why a repeat cast would fail right now; the client must
        // receive the same reason.
        CastResult again = p.B.CanUse(me, skill, foe.Id, foe.Position, out _);
        Assert.NotEqual(CastResult.Ok, again);
        c.UseSkill(skill, foe.Id, foe.Position);
        // An unknown skill id is answered with UnknownSkill.
        c.UseSkill("no_such_skill", foe.Id, foe.Position);
        p.Pump(c);
        // Both refusals come back in the order the requests were sent.
        Assert.Equal(new[] { (again, skill), (CastResult.UnknownSkill, "no_such_skill") }, failed);
    }

    [Fact]
    public void Kill_by_the_client_drops_loot_it_picks_up_and_the_reward_arrives()
    {
        var p = new Party();
        // Drop chances of 1 make the kill leave gold and items every time.
        p.B.GoldDropChance = 1f;
        p.B.ItemDropChance = 1f;
        var c = p.Join("Alrik");
        // Gold starts at -1 so the check below can tell an arrived reward from none at all.
        string? credit = null; long xp = 0, gold = -1; List<Item>? items = null;
        c.KillCredit += id => credit = id;
        c.XpGained += x => xp += x;
        c.Reward += (g, i) => { gold = g; items = i; };
        Unit me = p.B.Get(c.LocalUnitId);
        Unit foe = p.B.SpawnCreature("ghoul", 1, new Vec3(4, 0, 4));
        string skill = Attack(me);
        // At most 300 rounds of cast, pump, and advancing the host battle by one second, until the
        // foe dies.
        for (int i = 0; i < 300 && !foe.IsDead; i++)
        {
            c.UseSkill(skill, foe.Id, foe.Position);
            p.Pump(c);
            p.B.Tick(1f);
        }
        Assert.True(foe.IsDead);
        Assert.Equal("ghoul", credit);
        Assert.True(xp > 0);
        // The drop appears on the client's replica, and the gold it shows is what the reward must
        // later pay out.
        LootDrop drop = Assert.Single(c.Replica!.Drops);
        long onGround = drop.Gold;
        Assert.True(onGround > 0);

        c.PickUp(drop.Id);
        p.Pump(c);
        Assert.Equal(onGround, gold);
        Assert.NotNull(items);
        Assert.NotEmpty(items);
        // Items are compared through their serialized form.
        Assert.Equal(drop.Items.Select(SaveCodec.WriteItem), items.Select(SaveCodec.WriteItem));
        // Picking up removes the drop from the host battle.
        Assert.Empty(p.B.Drops);
        Assert.Empty(c.Replica.Drops);                            // LootPicked räumt die Kopie
    }

    [Fact]
    public void Chat_is_cleaned_and_relayed_to_the_whole_party()
    {
        var p = new Party();
        var a = p.Join("Alrik");
        var heard = new List<string>();
        a.Chat += (who, text) => heard.Add(who + ": " + text);
        // Per the expected text, the outer spaces are trimmed, the newline becomes a space and
        // angle brackets become ‹ ›.
        a.SendChat("  hallo <b>\nalle  ");
        // A whitespace-only message produces nothing, so exactly two lines are heard.
        a.SendChat(" \n ");
        p.Pump(a);
        // A host message longer than MaxChat is cut to MaxChat characters and arrives under the
        // name "Server".
        p.Host.SendChat(new string('x', CoopProtocol.MaxChat + 10));
        p.Pump(a);
        Assert.Equal(new[] { "Alrik: hallo ‹b› alle", "Server: " + new string('x', CoopProtocol.MaxChat) }, heard);
        Assert.Equal(heard, p.HostChat.Skip(1));                 // zuvor: „Alrik ist der Gruppe beigetreten.“
    }

    [Fact]
    public void Loot_mode_switch_reaches_the_battle_the_clients_and_the_chat()
    {
        var p = new Party();
        var a = p.Join("Alrik");
        Assert.Equal(LootMode.Free, a.LootMode);
        p.Host.SetLootMode(LootMode.RoundRobin);
        p.Pump(a);
        Assert.Equal(LootMode.RoundRobin, p.B.LootMode);
        Assert.Equal(LootMode.RoundRobin, a.LootMode);
        // A loot mode change is also announced in the host's chat, as "reihum" or "frei".
        Assert.Contains("reihum", p.HostChat.Last());
        p.Host.SetLootMode(LootMode.Free);
        p.Pump(a);
        Assert.Equal(LootMode.Free, a.LootMode);
        Assert.Contains("frei", p.HostChat.Last());
    }

    [Fact]
    public void Tcp_join_and_chat_on_a_system_port_and_a_closed_port_reports_no_connection()
    {
        var b = new Battle(Db, new SeededRandom(7));
        // Port 0 lets the operating system pick a free port, which is read back through
        // server.Port.
        var server = TcpTransport.Listen(0, IPAddress.Loopback);
        using var host = new CoopHost(server, b, Db) { Scene = "Sandbox" };
        var save = Hero("Alrik");
        using var c = Client(TcpTransport.Connect("127.0.0.1", server.Port), save);
        string? heard = null;
        c.Chat += (who, text) => heard = who + ": " + text;
        c.Join(save);
        // TCP delivers asynchronously, so Until keeps polling both sides until the welcome
        // arrives.
        Until(() => c.Welcomed, host, c);
        Assert.Equal("Sandbox", c.Scene);
        c.SendChat("hallo");
        Until(() => heard != null, host, c);
        Assert.Equal("Alrik: hallo", heard);

        // Listening and then disposing yields a port that most likely has no listener; connecting
        // there with a 2000 timeout must throw an IOException with "Keine Verbindung".
        var closed = TcpTransport.Listen(0, IPAddress.Loopback);
        int free = closed.Port;
        closed.Dispose();
        var ex = Assert.Throws<IOException>(() => TcpTransport.Connect("127.0.0.1", free, 2000));
        Assert.Contains("Keine Verbindung", ex.Message);
    }

    /// <summary>
    /// Polls host and client every 5 ms for up to 5 s, then asserts the condition, so a lost
    /// message fails the test instead of hanging it.
    /// </summary>
    static void Until(Func<bool> done, CoopHost host, CoopClient c)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < 5000) { host.Poll(); c.Poll(); Thread.Sleep(5); }
        Assert.True(done());
    }
}
