/*
 * Keeps each character as a JSON file named after its slot in one directory, with a ".bak" copy of
 * the previous version beside it. Every slot is checked against SlotPattern before a path is
 * built, which rules out separators and dots, so reads, writes and deletes stay inside that
 * directory. Save stamps the time, encodes, then decodes the text once before writing a temp file
 * and swapping it in. Load falls back to the backup when the main file fails, and List silently
 * drops slots that fail to load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Drasatia.Sim;

namespace Drasatia.Data;

/// <summary>
/// Spielstände als JSON-Dateien.
/// Jeder Spielstand ist eine Datei <c>&lt;slot&gt;.json</c> im gewählten
/// Verzeichnis. Schreiben vorsichtig: erst in eine temporäre Datei, dann
/// nach Validierung wegschieben (<c>.bak</c> behält die letzte Version).
/// </summary>
public sealed class FileSaveStore : ISaveStore
{
    private readonly string _dir;
    private readonly ContentDb _db;

    /// <summary>Slot-Namen: Kleinbuchstaben, Ziffern, Unterstrich, Bindestrich.</summary>
    private static readonly Regex SlotPattern =
        new("^[a-z0-9_-]{1,40}$");

    public FileSaveStore(string directory, ContentDb db)
    {
        _dir = directory ?? throw new ArgumentNullException(nameof(directory));
        _db = db ?? throw new ArgumentNullException(nameof(db));
        Directory.CreateDirectory(_dir);
    }

    /// <summary>Slot für einen Charakternamen: lesbar zerlegt (deterministisch).</summary>
    public static string SlotFor(string characterName)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in characterName.ToLowerInvariant())
        {
            // Lowercase ASCII letters and digits are kept and German umlauts and ß are spelled
            // out. Any other run of characters becomes one underscore, never a leading one, so
            // "Jörg der Große" gives "joerg_der_grosse".
            if (ch is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(ch);
            else if (ch == 'ä') sb.Append("ae");
            else if (ch == 'ö') sb.Append("oe");
            else if (ch == 'ü') sb.Append("ue");
            else if (ch == 'ß') sb.Append("ss");
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        // The trim removes a trailing separator. A name with no usable characters falls back to
        // "held", and the cut to 40 keeps the result within SlotPattern.
        string slot = sb.ToString().Trim('_');
        if (slot.Length == 0) slot = "held";
        return slot.Length <= 40 ? slot : slot[..40];
    }

    private string PathOf(string slot)
    {
        if (slot is null || !SlotPattern.IsMatch(slot))
            throw new ArgumentException($"Ungültiger Slot \"{slot}\"");
        return Path.Combine(_dir, slot + ".json");
    }

    public IReadOnlyList<SaveSlotInfo> List()
    {
        var infos = new List<SaveSlotInfo>();
        foreach (var file in Directory.GetFiles(_dir, "*.json"))
        {
            var slot = Path.GetFileNameWithoutExtension(file);
            if (!SlotPattern.IsMatch(slot)) continue;
            try
            {
                var save = Load(slot);
                infos.Add(new SaveSlotInfo(slot, save.Sheet.Name,
                    save.Sheet.Race.Id, save.Sheet.Class.Id, save.Sheet.Level,
                    save.SavedAtUtc));
            }
            catch (SaveException) { /* defekte Spielstände tauchen nicht auf */ }
        }
        // Newest saves come first.
        return infos.OrderByDescending(i => i.SavedAtUtc).ToList();
    }

    public SavedCharacter Load(string slot)
    {
        var path = PathOf(slot);
        try
        {
            return SaveCodec.Read(File.ReadAllText(path, System.Text.Encoding.UTF8), _db);
        }
        catch (Exception e) when (e is SaveException or IOException)
        {
            var backup = path + ".bak";
            if (File.Exists(backup))
            {
                try { return SaveCodec.Read(File.ReadAllText(backup, System.Text.Encoding.UTF8), _db); }
                catch (Exception e2) when (e2 is SaveException or IOException) { /* Backup auch defekt */ }
            }
            if (e is FileNotFoundException)
                throw new SaveException($"Spielstand \"{slot}\" gibt es nicht", e);
            // An original SaveException is rethrown unchanged, while an IOException is wrapped.
            throw e as SaveException ?? new SaveException($"Spielstand \"{slot}\" nicht lesbar: {e.Message}", e);
        }
    }

    public void Save(string slot, SavedCharacter character)
    {
        var path = PathOf(slot);
        // This sets the timestamp on the caller's object before encoding.
        character.SavedAtUtc = DateTime.UtcNow;
        var text = SaveCodec.Write(character);
        // Vor dem Schreiben einmal lesen: nur Gültiges jemals schreiben.
        SaveCodec.Read(text, _db);
        var temp = path + ".tmp";
        File.WriteAllText(temp, text, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // Replace moves the current file to ".bak" and puts the temp file in its place. The first
        // save of a slot has no backup.
        if (File.Exists(path))
            File.Replace(temp, path, path + ".bak");
        else
            File.Move(temp, path);
    }

    public bool Delete(string slot)
    {
        var path = PathOf(slot);
        var existed = File.Exists(path);
        if (existed) File.Delete(path);
        var bak = path + ".bak";
        if (File.Exists(bak)) File.Delete(bak);
        // This reports only whether the main file existed. The backup is removed either way.
        return existed;
    }
}
