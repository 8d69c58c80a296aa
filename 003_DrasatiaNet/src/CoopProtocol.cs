using System;
using System.Collections.Generic;
using System.Linq;
using Drasatia.Data;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using Drasatia.Sim.Net;

namespace Drasatia.Net;

/// <summary>
/// Gemeinsames Koop-Spiel: Der Host ist autoritativ (er simuliert das richtige
/// <see cref="Battle"/> und löst Skills aus), jeder Mitspieler hat eine Kopie, die nur
/// anzeigt (→ spec/coop.md).
/// </summary>
public static class CoopProtocol
{
    /// <summary>
    /// Join compares this number for exact equality, so host and client must carry the same value;
    /// a mismatched client is rejected with both numbers in the message.
    /// </summary>
    public const int Version = 2;
    /// <summary>
    /// This counts the host's own unit as well (see PlayerCount), so a host who plays alongside
    /// leaves room for three remotes.
    /// </summary>
    public const int MaxPlayers = 4;
    /// <summary>Längste Nachricht im Chat.</summary>
    public const int MaxChat = 200;

    /// <summary>
    /// Bereinigt eine Chatzeile: kein Zeilenumbruch, keine spitzen Klammern, die man als
    /// Markup lesen könnte. Leer → null.
    /// </summary>
    public static string CleanChat(string text)
    {
        // A null result means there is nothing to send; every caller skips the message in that
        // case.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Line breaks become spaces before Trim, so a trailing newline disappears rather than
        // leaving a blank.
        string t = text.Replace('\n', ' ').Replace('\r', ' ')
            .Replace("<", "‹").Replace(">", "›").Trim();
        // The cut comes after cleaning and trimming: a 250-character line keeps its first 200
        // characters.
        return t.Length <= MaxChat ? t : t[..MaxChat];
    }

    /// <summary>
    /// Every message starts with one Msg byte, and both Handle methods read that byte first.
    /// </summary>
    public static NetWriter Begin(Msg m) => new NetWriter().Byte((byte)m);
}

/// <summary>
/// Der Host: eine ganz normale, lokale Kampfsimulation der aktuellen Szene. Jeder Spieler
/// ist dort eine echte Einheit; Skills laufen wie im Einzelspiel, Schaden, Ziele und Beute
/// entscheidet der Host.
/// </summary>
public sealed class CoopHost : IDisposable
{
    /// <summary>
    /// Publish sends at most one snapshot per call, because the accumulator resets to 0 instead of
    /// subtracting the interval.
    /// </summary>
    public const float SnapshotInterval = 0.1f;

    private readonly ITransport _t;
    private readonly Battle _b;
    private readonly ContentDb _db;
    /// <summary>
    /// Leftover time is discarded on reset. At a dt of 0.016, six frames make 0.096 and seven make
    /// 0.112, so snapshots go out about every 0.112 s.
    /// </summary>
    private float _acc;

    public string Scene { get; set; }
    /// <summary>Position, an der neue Spieler erscheinen.</summary>
    public Func<Vec3> SpawnPoint { get; set; } = () => Vec3.Zero;
    /// <summary>Der Spielstand des Hosts selbst (er spielt mit); wird seinen Mitspielern gezeigt.</summary>
    public Func<SavedCharacter> LocalSave { get; set; }
    public Func<Unit> LocalUnit { get; set; }

    /// <summary>Mitspieler; der Schlüssel ist die Verbindungs-Id.</summary>
    public sealed class Remote
    {
        public int Conn { get; internal set; }
        public Unit Unit { get; internal set; }
        public SavedCharacter Save { get; internal set; }
        public float Yaw { get; internal set; }
    }
    private readonly Dictionary<int, Remote> _remotes = new();
    public IEnumerable<Remote> Remotes => _remotes.Values;
    /// <summary>
    /// This returns null for the host's own unit and for any non-player unit, because only remotes
    /// are searched.
    /// </summary>
    public Remote RemoteOf(int unitId) => _remotes.Values.FirstOrDefault(r => r.Unit.Id == unitId);
    /// <summary>Spieler insgesamt (auch der des Hosts).</summary>
    public int PlayerCount => _remotes.Count + (LocalUnit?.Invoke() == null ? 0 : 1);

    public event Action<Remote> Joined;
    public event Action<Remote> Left;
    public event Action<Remote> SheetChanged;
    public event Action<string> Log;
    /// <summary>Eine Chatzeile aus der Gruppe: Absender (leer beim Hinweis des Systems) und Text.</summary>
    public event Action<string, string> Chat;

    public CoopHost(ITransport transport, Battle battle, ContentDb db)
    {
        _t = transport; _b = battle; _db = db;
        // Dispose removes this subscription again.
        _b.KillCredit += OnKillCredit;
    }

    public void Poll() => _t.Poll(Handle);

    private void Handle(NetEvent e)
    {
        if (e.Kind == NetEventKind.Disconnected)
        {
            // A disconnect from a connection that never joined, or was rejected, does nothing.
            if (_remotes.TryGetValue(e.Conn, out Remote r))
            {
                // The remote is removed before broadcasting, so the notices go only to those who
                // remain.
                _remotes.Remove(e.Conn);
                _b.Remove(r.Unit.Id);
                Broadcast(CoopProtocol.Begin(Msg.PlayerGone).Int(r.Unit.Id).ToArray());
                Log?.Invoke(r.Save.Sheet.Name + " hat die Gruppe verlassen");
                Broadcast(CoopProtocol.Begin(Msg.ChatLine).Str("").Str(r.Save.Sheet.Name + " hat die Gruppe verlassen.").ToArray());
                Chat?.Invoke("", r.Save.Sheet.Name + " hat die Gruppe verlassen.");
                Left?.Invoke(r);
            }
            return;
        }
        // Data events may carry an empty array, and there would be no type byte to read.
        if (e.Kind != NetEventKind.Data || e.Data == null || e.Data.Length == 0) return;
        try
        {
            var r = new NetReader(e.Data);
            Msg type = (Msg)r.Byte();
            // Join is handled before the membership check, because an unknown connection has to be
            // able to join.
            if (type == Msg.Join) { OnJoin(e.Conn, r); return; }
            // Any other message from a connection that has not joined is ignored.
            if (!_remotes.TryGetValue(e.Conn, out Remote remote)) return;
            switch (type)
            {
                case Msg.Move:
                    Vec3 pos = r.Vec(); float yaw = r.Float();
                    // A dead unit keeps its position and yaw.
                    if (!remote.Unit.IsDead) { remote.Unit.Position = pos; remote.Yaw = yaw; }
                    break;
                case Msg.Skill:
                    string skill = r.Str(); int target = r.Int(); Vec3 point = r.Vec();
                    CastResult cr = _b.UseSkill(remote.Unit.Id, skill, target, point);
                    // Ablehnung nur an den Auslöser (bei Erfolg kommt die Wirkung als Event)
                    if (cr != CastResult.Ok) Send(remote.Conn, CoopProtocol.Begin(Msg.SkillFailed).Byte((byte)cr).Str(skill));
                    break;
                case Msg.PickUp:
                    int dropId = r.Int();
                    // Was in den Beutel wandert, melden wir danach genau diesem Spieler (→ spec/loot.md)
                    Gear g = remote.Unit.Sheet.Gear;
                    // Gold and bag are captured before the pickup, so the reward sent afterwards
                    // is exactly the difference. With 120 gold before and 150 after, the reward is
                    // 30.
                    long goldBefore = g.Gold;
                    var before = new HashSet<Item>(g.Bag);
                    if (_b.PickUp(remote.Unit.Id, dropId))
                    {
                        // Only entries that were not in the bag before count as new.
                        var got = g.Bag.Where(i => !before.Contains(i)).ToList();
                        var rw = CoopProtocol.Begin(Msg.Reward).Long(g.Gold - goldBefore).Int(got.Count);
                        foreach (Item i in got) rw.Str(SaveCodec.WriteItem(i));
                        Send(remote.Conn, rw);
                    }
                    break;
                case Msg.Chat:
                    // The text is cleaned again here, so the host applies the same rules even to
                    // text that arrives uncleaned.
                    string said = CoopProtocol.CleanChat(r.Str());
                    if (said != null) RelayChat(remote.Save.Sheet.Name, said);
                    break;
                case Msg.Sheet:
                    // Read runs before anything changes; if it throws, the catch below logs the
                    // error and the old sheet stays.
                    SavedCharacter s = SaveCodec.Read(r.Str(), _db);
                    _b.ReplaceSheet(remote.Unit, s.Sheet);
                    remote.Save = s;
                    // The sender already has its own sheet.
                    BroadcastExcept(remote.Conn, PlayerMsg(remote.Unit.Id, s));
                    SheetChanged?.Invoke(remote);
                    break;
            }
        }
        catch (Exception ex) when (ex is FormatException or SaveException or KeyNotFoundException)
        {
            Log?.Invoke($"Ungültige Nachricht von Verbindung {e.Conn}: {ex.Message}");
        }
    }

    private void OnJoin(int conn, NetReader r)
    {
        int version = r.Int();
        string data = r.Str();
        // The version is checked before the duplicate check, so a mismatched client is always told
        // why it was refused.
        if (version != CoopProtocol.Version)
        { Reject(conn, $"Andere Spielversion (Host {CoopProtocol.Version}, du {version})"); return; }
        // A repeated Join from a connection that has already joined is ignored.
        if (_remotes.ContainsKey(conn)) return;
        if (PlayerCount >= CoopProtocol.MaxPlayers)
        { Reject(conn, $"Die Gruppe ist voll ({CoopProtocol.MaxPlayers} Spieler)"); return; }
        SavedCharacter save;
        // If the save fails to read, the client is rejected and no unit is spawned.
        try { save = SaveCodec.Read(data, _db); }
        catch (SaveException ex) { Reject(conn, "Spielstand ungültig: " + ex.Message); return; }

        Vec3 spawn = SpawnPoint();
        Unit unit = _b.SpawnPlayer(save.Sheet, spawn);
        var remote = new Remote { Conn = conn, Unit = unit, Save = save };
        _remotes[conn] = remote;

        // Der neue Spieler: wer er ist (seine Einheit) und wo
        Send(conn, CoopProtocol.Begin(Msg.Welcome).Int(unit.Id).Str(Scene).Vec(spawn));
        // und wer schon da ist – zuerst der Host selbst, dann die übrigen Mitspieler
        Unit hostUnit = LocalUnit?.Invoke();
        SavedCharacter hostSave = LocalSave?.Invoke();
        if (hostUnit != null && hostSave != null) Send(conn, PlayerMsg(hostUnit.Id, hostSave));
        foreach (Remote o in _remotes.Values.Where(o => o.Conn != conn)) Send(conn, PlayerMsg(o.Unit.Id, o.Save));
        // Die Übrigen lernen ihn kennen
        BroadcastExcept(conn, PlayerMsg(unit.Id, save));
        // Und was schon am Boden liegt. Die verbleibende Sperrzeit geht mit.
        foreach (LootDrop d in _b.Drops) Send(conn, DropMsg(d));
        // A joiner would otherwise not learn a loot mode that was set before it arrived.
        Send(conn, CoopProtocol.Begin(Msg.LootMode).Byte((byte)_b.LootMode));
        Log?.Invoke(save.Sheet.Name + " ist der Gruppe beigetreten");
        Chat?.Invoke("", save.Sheet.Name + " ist der Gruppe beigetreten.");
        Joined?.Invoke(remote);
    }

    /// <summary>Eine Chatzeile des Hosts selbst an die Gruppe (und ihn selbst).</summary>
    public void SendChat(string text)
    {
        text = CoopProtocol.CleanChat(text);
        // Without a local save, the sender shows as "Server".
        string name = LocalSave?.Invoke()?.Sheet.Name ?? "Server";
        if (text != null) RelayChat(name, text);
    }

    private void RelayChat(string sender, string text)
    {
        // An empty sender marks a system notice, so a player name must never be empty here.
        Broadcast(CoopProtocol.Begin(Msg.ChatLine).Str(sender).Str(text).ToArray());
        Chat?.Invoke(sender, text);
    }

    /// <summary>Setzt die Beuteregel und meldet sie allen Mitspielern.</summary>
    public void SetLootMode(LootMode mode)
    {
        // New joiners receive this value from OnJoin; everyone already present gets it here.
        _b.LootMode = mode;
        Broadcast(CoopProtocol.Begin(Msg.LootMode).Byte((byte)mode).ToArray());
        Chat?.Invoke("", mode == LootMode.RoundRobin ? "Beute wird jetzt reihum verteilt." : "Beute ist jetzt frei für alle.");
    }

    /// <summary>
    /// The connection is not dropped, so a later Join from the same connection is evaluated again.
    /// </summary>
    private void Reject(int conn, string reason) { Send(conn, CoopProtocol.Begin(Msg.Reject).Str(reason)); Log?.Invoke("Abgelehnt: " + reason); }

    /// <summary>
    /// Nach jedem Host-Frame: Ereignisse für die Kopien und alle
    /// <see cref="SnapshotInterval"/> Sekunden ein Bild der Lage.
    /// </summary>
    public void Publish(float dt, IReadOnlyList<CombatEvent> events)
    {
        // While no one is connected, the snapshot timer does not advance either.
        if (_remotes.Count == 0) return;
        if (events != null && events.Count > 0)
        {
            // Die Beute geht zusammen mit ihrem Ereignis, damit sie auch am Boden der
            // Kopien erscheint (ihr Ereignis trägt ihre Anzeigedaten nicht)
            foreach (CombatEvent e in events.Where(e => e.Kind == EventKind.LootDropped))
            {
                // The drop id travels in Amount as a float and is rounded back. If the drop is
                // already gone, no Drop message is sent.
                LootDrop d = _b.GetDrop((int)Math.Round(e.Amount));
                // Drop messages go out before the Events message, so the copy already has the drop
                // when the event arrives.
                if (d != null) Broadcast(DropMsg(d).ToArray());
            }
            var w = CoopProtocol.Begin(Msg.Events);
            Replication.WriteEvents(w, events);
            Broadcast(w.ToArray());
        }
        _acc += dt;
        if (_acc >= SnapshotInterval) { _acc = 0; var s = CoopProtocol.Begin(Msg.Snapshot); Replication.WriteSnapshot(s, _b); Broadcast(s.ToArray()); }
    }

    /// <summary>Schickt den aktuellen Spielstand des Hosts an alle Mitspieler.</summary>
    public void BroadcastLocalSheet()
    {
        Unit u = LocalUnit?.Invoke();
        SavedCharacter s = LocalSave?.Invoke();
        // Without remotes, nothing is sent.
        if (u != null && s != null && _remotes.Count > 0) Broadcast(PlayerMsg(u.Id, s).ToArray());
    }

    /// <summary>Meldet einem Mitspieler, welche Kreatur er getötet hat.</summary>
    private void OnKillCredit(Unit p, Unit dead)
    {
        // The host's own kills produce no message, because RemoteOf finds only remotes; player
        // deaths have no Creature.
        Remote r = RemoteOf(p.Id);
        if (r != null && dead.Creature != null)
            Send(r.Conn, CoopProtocol.Begin(Msg.KillCredit).Str(dead.Creature.Id));
    }

    private static NetWriter PlayerMsg(int unitId, SavedCharacter s) => CoopProtocol.Begin(Msg.Player).Int(unitId).Str(SaveCodec.Write(s));

    private NetWriter DropMsg(LootDrop d)
    {
        // The reservation is sent as time remaining, not as an absolute time. Reserved until 12.5
        // at time 10 gives 2.5; an expired reservation gives 0.
        var w = CoopProtocol.Begin(Msg.Drop).Int(d.Id).Vec(d.Position).Long(d.Gold).Int(d.OwnerId)
            .Float(Math.Max(0f, d.ReservedUntil - _b.Time)).Int(d.Items.Count);
        foreach (Item i in d.Items) w.Str(SaveCodec.WriteItem(i));
        return w;
    }

    private void Send(int conn, NetWriter w) => _t.Send(conn, w.ToArray());
    /// <summary>
    /// Callers serialize once and pass the bytes, so every connection receives the same array.
    /// </summary>
    private void Broadcast(byte[] data) { foreach (int c in _remotes.Keys.ToList()) _t.Send(c, data); }
    private void BroadcastExcept(int conn, NetWriter w) { byte[] d = w.ToArray(); foreach (int c in _remotes.Keys.Where(c => c != conn).ToList()) _t.Send(c, d); }

    public void Dispose()
    {
        _b.KillCredit -= OnKillCredit;
        // Remote units are removed from the battle here, and the transport then drops their
        // connections.
        foreach (Remote r in _remotes.Values) _b.Remove(r.Unit.Id);
        _remotes.Clear();
        _t.Dispose();
    }
}

/// <summary>Die Seite des Mitspielers: schickt Eingaben an den Host und hält die Kopie des Kampfes aktuell.</summary>
public sealed class CoopClient : IDisposable
{
    public const float MoveInterval = 0.1f;

    private readonly ITransport _t;
    private readonly ContentDb _db;
    private float _moveAcc;
    /// <summary>
    /// This starts at the origin, so a position within 0.05 of it is not sent until the player
    /// moves away.
    /// </summary>
    private Vec3 _lastSent;
    private readonly Dictionary<int, SavedCharacter> _players = new();

    public Battle Replica { get; set; }
    public int LocalUnitId { get; private set; }
    public string Scene { get; private set; }
    public Vec3 Spawn { get; private set; }
    public bool Welcomed { get; private set; }
    public bool Connected => _t.IsConnected;

    /// <summary>Der aktuelle Charakterbogen des eigenen Spielers (für die Snapshots).</summary>
    public Func<CharacterSheet> LocalSheet { get; set; }
    public IReadOnlyDictionary<int, SavedCharacter> Players => _players;

    public event Action Welcome;
    public event Action<string> Rejected;
    public event Action<int, SavedCharacter> PlayerInfo;
    public event Action<int> PlayerGone;
    public event Action<SnapshotChanges> Snapshot;
    /// <summary>Gold und Gegenstände, die der Host diesem Spieler beim Aufheben gutgeschrieben hat.</summary>
    public event Action<long, List<Item>> Reward;
    /// <summary>Dieser Spieler hat eine Kreatur getötet (Id der Kreatur).</summary>
    public event Action<string> KillCredit;
    /// <summary>Erfahrungspunkte gingen diesem Spieler zu.</summary>
    public event Action<long> XpGained;
    /// <summary>Skill vom Host abgelehnt – sonst löst der Klick scheinbar gar nichts aus.</summary>
    public event Action<CastResult, string> SkillFailed;
    public event Action Disconnected;
    /// <summary>Chatzeile aus der Gruppe: leerer Absender beim Hinweis des Systems.</summary>
    public event Action<string, string> Chat;
    /// <summary>Die Beuteregel des Hosts; verteilen tut nur der Host.</summary>
    public LootMode LootMode { get; private set; }

    public CoopClient(ITransport transport, ContentDb db) { _t = transport; _db = db; }

    public void Join(SavedCharacter save)
        => _t.Send(0, CoopProtocol.Begin(Msg.Join).Int(CoopProtocol.Version).Str(SaveCodec.Write(save)).ToArray());

    public void Poll() => _t.Poll(Handle);

    private void Handle(NetEvent e)
    {
        if (e.Kind == NetEventKind.Disconnected) { Disconnected?.Invoke(); return; }
        // Unlike on the host, a parse error here is not caught and leaves Poll.
        if (e.Kind != NetEventKind.Data || e.Data == null || e.Data.Length == 0) return;
        var r = new NetReader(e.Data);
        Msg type = (Msg)r.Byte();
        switch (type)
        {
            case Msg.Welcome:
                LocalUnitId = r.Int(); Scene = r.Str(); Spawn = r.Vec(); Welcomed = true;
                Welcome?.Invoke();
                break;
            case Msg.Reject: Rejected?.Invoke(r.Str()); break;
            case Msg.Player:
                int unitId = r.Int();
                SavedCharacter player = SaveCodec.Read(r.Str(), _db);
                _players[unitId] = player;
                // Wer schon am Ort steht, bekommt sein Bild erst hier (vorher gibt es keins)
                Unit existing = Replica?.Get(unitId);
                // The own unit's sheet comes from LocalSheet, not from the host. A player received
                // before a Replica exists is only stored, and snapshots apply it through SheetFor.
                if (existing != null && unitId != LocalUnitId) Replica!.ReplaceSheet(existing, player.Sheet);
                PlayerInfo?.Invoke(unitId, player);
                break;
            case Msg.PlayerGone:
                int goneId = r.Int();
                _players.Remove(goneId);
                PlayerGone?.Invoke(goneId);
                break;
            case Msg.Snapshot:
                // Snapshots are dropped while there is no Replica.
                if (Replica != null) { var ch = Replication.ApplySnapshot(r, Replica, SheetFor, LocalUnitId); Snapshot?.Invoke(ch); }
                break;
            case Msg.Events:
                var events = Replication.ReadEvents(r);
                if (Replica != null)
                    foreach (CombatEvent ev in events)
                    {
                        // Aufgehobene oder verfallene Beute verschwindet auch aus der Kopie
                        // (neue Beute kommt als eigene Drop-Nachricht).
                        if (ev.Kind == EventKind.LootPicked || ev.Kind == EventKind.LootExpired) Replica.RemoveDrop((int)Math.Round(ev.Amount));
                        // Der Skill hat Erfolg: die Abklingzeit läuft ab jetzt
                        if (ev.Kind == EventKind.SkillUsed && ev.SourceId == LocalUnitId) Replica.MarkUsed(Replica.Get(LocalUnitId), ev.SkillId);
                        // Erfahrung für diesen Spieler
                        if (ev.Kind == EventKind.XpGained && ev.TargetId == LocalUnitId) XpGained?.Invoke((long)Math.Round(ev.Amount));
                        // Die Kopie zeigt das Ereignis nur an
                        Replica.Inject(ev);
                    }
                break;
            case Msg.Drop:
            {
                int id = r.Int(); Vec3 pos = r.Vec(); long gold = r.Long(); int owner = r.Int();
                float reserved = r.Float(); int n = r.Int();
                var items = new List<Item>();
                for (int i = 0; i < n; i++) items.Add(SaveCodec.ReadItem(r.Str(), _db));
                // Without a Replica the drop is discarded, although its items have been read.
                Replica?.AddReplicaDrop(id, pos, gold, items, owner, reserved);
                break;
            }
            case Msg.Reward:
            {
                long g = r.Long(); int n = r.Int();
                var items = new List<Item>();
                for (int i = 0; i < n; i++) items.Add(SaveCodec.ReadItem(r.Str(), _db));
                Reward?.Invoke(g, items);
                break;
            }
            case Msg.KillCredit: KillCredit?.Invoke(r.Str()); break;
            case Msg.LootMode: LootMode = (LootMode)r.Byte(); break;
            // Arguments are evaluated left to right, so the byte is read before the string,
            // matching the order in which the host writes them.
            case Msg.SkillFailed: SkillFailed?.Invoke((CastResult)r.Byte(), r.Str()); break;
            case Msg.ChatLine:
                string who = r.Str(); string said = r.Str(); Chat?.Invoke(who, said);
                break;
        }
    }

    private CharacterSheet SheetFor(int id) => id == LocalUnitId ? LocalSheet?.Invoke() : (_players.TryGetValue(id, out SavedCharacter s) ? s.Sheet : null);

    public void UpdateMove(float dt, Vec3 pos, float yaw)
    {
        _moveAcc += dt;
        // The accumulator resets even when the position check below skips the send. A change of
        // yaw alone is never sent.
        if (_moveAcc < MoveInterval) return;
        _moveAcc = 0;
        if (Vec3.DistanceXZ(pos, _lastSent) < 0.05f) return;
        _lastSent = pos;
        _t.Send(0, CoopProtocol.Begin(Msg.Move).Vec(pos).Float(yaw).ToArray());
    }
    public void UseSkill(string skillId, int targetId, Vec3 point) => _t.Send(0, CoopProtocol.Begin(Msg.Skill).Str(skillId).Int(targetId).Vec(point).ToArray());
    public void SendChat(string text) { text = CoopProtocol.CleanChat(text); if (text != null) _t.Send(0, CoopProtocol.Begin(Msg.Chat).Str(text).ToArray()); }
    public void PickUp(int dropId) => _t.Send(0, CoopProtocol.Begin(Msg.PickUp).Int(dropId).ToArray());
    public void SendSheet(SavedCharacter save) => _t.Send(0, CoopProtocol.Begin(Msg.Sheet).Str(SaveCodec.Write(save)).ToArray());
    public void Dispose() => _t.Dispose();
}
