/*
 * Converts battle units and combat events into a binary stream and reads them back. NetWriter
 * appends fixed-width values and length-prefixed UTF-8 strings to a growing buffer, and NetReader
 * reads the same values back, turning a truncated message into FormatException. Nothing in the
 * stream names its fields, so WriteSnapshot and ApplySnapshot must list unit and aura fields in
 * exactly the same order, and so must WriteEvent and ReadEvent. ApplySnapshot copies the decoded
 * values into a replica Battle and reports which units appeared, disappeared or came back to life.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Drasatia.Sim.Combat;

namespace Drasatia.Sim.Net;

/// <summary>Binärer Zeichenstrom — Grundlage der Einheiten- und Ereignisübertragung.</summary>
public sealed class NetWriter
{
    /// <summary>
    /// The buffer starts at 256 bytes and grows as values are appended.
    /// </summary>
    private readonly MemoryStream _ms = new(256);
    private readonly BinaryWriter _w;

    public NetWriter() => _w = new BinaryWriter(_ms, Encoding.UTF8, leaveOpen: true);

    /// <summary>
    /// Each write returns the writer itself, so a whole record can be written as one chained call.
    /// </summary>
    public NetWriter Byte(byte v) { _w.Write(v); return this; }
    public NetWriter Bool(bool v) { _w.Write(v); return this; }
    public NetWriter Int(int v) { _w.Write(v); return this; }
    public NetWriter Long(long v) { _w.Write(v); return this; }
    public NetWriter Float(float v) { _w.Write(v); return this; }
    public NetWriter Vec(Vec3 v) { _w.Write(v.X); _w.Write(v.Y); _w.Write(v.Z); return this; }
    /// <summary>
    /// A null string is written as length -1 and nothing else. Otherwise the UTF-8 byte count comes
    /// first, then the bytes, so "ab" takes 4 + 2 = 6 bytes.
    /// </summary>
    public NetWriter Str(string? s)
    {
        if (s is null) { _w.Write(-1); return this; }
        var b = Encoding.UTF8.GetBytes(s);
        _w.Write(b.Length);
        _w.Write(b);
        return this;
    }

    /// <summary>
    /// Flushing first makes sure bytes still held by the BinaryWriter end up in the returned array.
    /// </summary>
    public byte[] ToArray() { _w.Flush(); return _ms.ToArray(); }
    /// <summary>
    /// The result is the number of bytes written so far, flushed for the same reason as in ToArray.
    /// </summary>
    public int Length { get { _w.Flush(); return (int)_ms.Length; } }
}

public sealed class NetReader
{
    private readonly BinaryReader _r;
    private readonly long _length;

    /// <summary>Obergrenze für Zeichenkettenlänge — ein falscher Längen-Header liest sonst riesige
    /// Arrays. Alle Inhalte sind Kennungen und kurze Texte.</summary>
    public const int MaxString = 1 << 20;

    /// <summary>
    /// Reading starts at offset and runs to the end of data. If data is null, the reader gets an
    /// empty stream.
    /// </summary>
    public NetReader(byte[] data, int offset = 0)
    {
        var ms = new MemoryStream(data ?? Array.Empty<byte>(), offset, (data?.Length ?? 0) - offset, writable: false);
        _length = ms.Length;
        _r = new BinaryReader(ms, Encoding.UTF8);
    }

    /// <summary>
    /// True once every byte after the offset has been read.
    /// </summary>
    public bool AtEnd => _r.BaseStream.Position >= _length;

    // Ein abgeschnittenes Telegramm wirft EndOfStreamException — an allen Lesepunkten wird daraus
    // eine FormatException, so dass Aufrufer nur einen Fehlertyp behandeln.
    public byte Byte() => Guard(() => _r.ReadByte());
    public bool Bool() => Guard(() => _r.ReadBoolean());
    public int Int() => Guard(() => _r.ReadInt32());
    public long Long() => Guard(() => _r.ReadInt64());
    public float Float() => Guard(() => _r.ReadSingle());
    /// <summary>
    /// C# evaluates arguments left to right, so X, Y and Z are read in the same order that
    /// NetWriter.Vec writes them.
    /// </summary>
    public Vec3 Vec() => new(Float(), Float(), Float());
    public string? Str()
    {
        int n = Int();
        // A negative length marks a null string, matching NetWriter.Str.
        if (n < 0) return null;
        // The length is checked against MaxString and against the bytes that are left before
        // ReadBytes runs. A bad header therefore throws at once instead of allocating a large
        // array or returning a short string.
        if (n > MaxString || _r.BaseStream.Position + n > _length)
            throw new FormatException("Zeichenkette zu lang");
        return Encoding.UTF8.GetString(_r.ReadBytes(n));
    }

    private static T Guard<T>(Func<T> read)
    {
        // Only EndOfStreamException is converted; any other exception passes through unchanged.
        try { return read(); }
        catch (EndOfStreamException e) { throw new FormatException("Nachricht zu kurz", e); }
    }
}

/// <summary>Ergebnis eines Schnappschuss-Abgleichs: welche Einheiten entstanden, verschwanden, wiederkamen.</summary>
public sealed class SnapshotChanges
{
    public readonly List<Unit> Added = new();
    public readonly List<int> Removed = new();
    public readonly List<Unit> Revived = new();
}

/// <summary>
/// Übertragung der Einheitenfakten und Kampf-Meldungen — der Server rechnet, alle Peers erhalten
/// dasselbe. Reine Daten: keine Ressourcen, keine Bildpunkte, keine Netz-Bibliothek.
/// </summary>
public static class Replication
{
    /// <summary>
    /// The kind byte decides how a replica creates a new unit: players are built from a character
    /// sheet, creatures from their content id.
    /// </summary>
    const byte KindPlayer = 0;
    const byte KindCreature = 1;

    /// <summary>
    /// Schnappschuss der Einheiten eines Gefechts. <paramref name="include"/> grenzt ein, welche
    /// Einheiten gesendet werden.
    /// </summary>
    public static void WriteSnapshot(NetWriter w, Battle b, Func<Unit, bool>? include = null)
    {
        // Materializing the filtered list first makes the count written next match the number of
        // units that follow.
        var units = b.Units.Where(u => include is null || include(u)).ToList();
        // The snapshot header is the battle time followed by the unit count.
        w.Float(b.Time).Int(units.Count);
        foreach (var u in units)
        {
            w.Int(u.Id).Byte(u.IsPlayer ? KindPlayer : KindCreature).Str(u.Creature?.Id)
             .Int(u.OwnerId).Int(u.Level).Vec(u.Position).Float(u.Hp).Float(u.MaxHp)
             .Float(u.ResourceValue).Float(u.MaxResource).Int(u.TargetId).Bool(u.IsDead)
             .Byte((byte)u.Rank).Byte((byte)u.Trait);
            // Grundgeschwindigkeit — der Klient spiegelt sie.
            w.Float(u.BaseMoveSpeed);
            // At most 16 auras are sent per unit; any beyond the first 16 are left out. The count
            // fits in the single byte written next.
            int n = Math.Min(16, u.AurasInternal.Count);
            w.Byte((byte)n);
            for (int i = 0; i < n; i++)
            {
                var a = u.AurasInternal[i];
                w.Byte((byte)a.Spec.Type).Float(a.Spec.Amount).Float(a.Remaining).Float(a.Value).Str(a.SkillId);
            }
        }
    }

    /// <summary>
    /// Übernimmt einen Schnappschuss in ein Spiegel-Gefecht: Einheiten anlegen oder fortführen,
    /// Werte und Zustände setzen, nicht mehr Genannte entfernen. Helden entstehen aus dem
    /// Charakter-Blatt, das <paramref name="sheetFor"/> liefert. Die eigene Einheit
    /// (<paramref name="localId"/>) wird nur bei Wiederkehr umgesetzt — sonst gewinnt die lokale Führung.
    /// </summary>
    public static SnapshotChanges ApplySnapshot(NetReader r, Battle replica, Func<int, CharacterSheet?> sheetFor, int localId = 0)
    {
        var changes = new SnapshotChanges();
        replica.ReplicaTime = r.Float();
        int n = r.Int();
        // The unit count is limited to 0 through 10,000 before anything is allocated.
        if (n < 0 || n > 10_000) throw new FormatException("Einheitenzahl ungültig");
        // Ids listed in this snapshot go into seen. Replica units whose ids are missing are
        // removed after the loop.
        var seen = new HashSet<int>();
        for (int i = 0; i < n; i++)
        {
            int id = r.Int();
            byte kind = r.Byte();
            string? creature = r.Str();
            int owner = r.Int();
            int level = r.Int();
            var pos = r.Vec();
            float hp = r.Float(), maxHp = r.Float(), res = r.Float(), maxRes = r.Float();
            int target = r.Int();
            bool dead = r.Bool();
            var rank = (EliteRank)r.Byte();
            var trait = (EliteTrait)r.Byte();
            float baseSpeed = r.Float();
            int nAura = r.Byte();
            var auras = new List<Aura>(nAura);
            for (int k = 0; k < nAura; k++)
            {
                var type = (EffectType)r.Byte();
                float amount = r.Float(), remaining = r.Float(), value = r.Float();
                string? skillId = r.Str();
                // The rebuilt aura uses the remaining time as its spec duration and Physical as
                // its school, because the snapshot carries neither the original duration nor the
                // school.
                auras.Add(new Aura(new EffectSpec(type, amount, remaining, School.Physical), 0, skillId, value) { Remaining = remaining });
            }
            seen.Add(id);
            var unit = replica.Get(id);
            if (unit is null)
            {
                if (kind == KindPlayer)
                {
                    var sheet = sheetFor?.Invoke(id);
                    // Every field of this unit has already been read, so skipping it still leaves
                    // the reader at the start of the next unit.
                    if (sheet is null) { seen.Remove(id); continue; } // ohne Charakter-Blatt übersprungen
                    unit = replica.SpawnReplica(id, sheet, null, owner, level, pos);
                }
                else
                {
                    if (!replica.Content.TryCreature(creature!, out var def)) continue;
                    unit = replica.SpawnReplica(id, null, def, owner, level, pos);
                }
                changes.Added.Add(unit);
            }
            // IsDead is captured before it is overwritten so a revival can be detected. For
            // example, a unit dead locally but alive in the snapshot gets its position set and is
            // added to Revived.
            bool wasDead = unit.IsDead;
            // The local unit keeps its own predicted position, except on revival, when the
            // server's position is taken.
            if (id != localId || (wasDead && !dead)) unit.Position = pos; // eigene Führung reibungslos; Wiederkehr setzt der Server
            unit.Level = level;
            unit.MaxHp = maxHp;
            unit.Hp = hp;
            unit.MaxResource = maxRes;
            unit.ResourceValue = res;
            if (id != localId) unit.TargetId = target; // das eigene Ziel wählt der Spieler (Tab), der Host kennt es nicht
            unit.IsDead = dead;
            unit.Rank = rank;
            unit.Trait = trait;
            unit.BaseMoveSpeed = baseSpeed;
            // The aura list is replaced as a whole, so auras missing from the snapshot disappear.
            unit.AurasInternal.Clear();
            unit.AurasInternal.AddRange(auras);
            if (wasDead && !dead) changes.Revived.Add(unit);
        }
        // The list is copied with ToList before removing units so that replica.Units is not
        // changed while it is being enumerated.
        foreach (var u in replica.Units.Where(u => !seen.Contains(u.Id)).ToList())
        {
            replica.Remove(u.Id);
            changes.Removed.Add(u.Id);
        }
        return changes;
    }

    /// <summary>
    /// An event is written as: kind byte, source, target, amount, crit flag, school byte, skill id,
    /// then position.
    /// </summary>
    public static void WriteEvent(NetWriter w, CombatEvent e) => w
        .Byte((byte)e.Kind).Int(e.SourceId).Int(e.TargetId).Float(e.Amount).Bool(e.Crit)
        .Byte((byte)e.School).Str(e.SkillId).Vec(e.Position);

    /// <summary>
    /// Arguments are evaluated left to right, which matches the order used in WriteEvent.
    /// </summary>
    public static CombatEvent ReadEvent(NetReader r) => new(
        (EventKind)r.Byte(), r.Int(), r.Int(), r.Float(), r.Bool(), (School)r.Byte(), r.Str(), r.Vec());

    public static void WriteEvents(NetWriter w, IReadOnlyList<CombatEvent> events)
    {
        w.Int(events.Count);
        foreach (var e in events) WriteEvent(w, e);
    }

    public static List<CombatEvent> ReadEvents(NetReader r)
    {
        int n = r.Int();
        // The event count is limited to 0 through 100,000 before the list capacity is allocated.
        if (n < 0 || n > 100_000) throw new FormatException("Ereigniszahl ungültig");
        var list = new List<CombatEvent>(n);
        for (int i = 0; i < n; i++) list.Add(ReadEvent(r));
        return list;
    }
}
