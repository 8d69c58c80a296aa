/*
 * Checks the shipped content data from the statically imported Shipped (Db and Dir). The shipped
 * directory must load and contain the ids and full coverage the simulation code asks for. A
 * temporary copy with broken JSON, or with a missing file, must fail with a ContentException whose
 * errors name the file and line. Cross-reference checks, run on an in-memory map of file texts,
 * must catch unknown references and duplicate ids.
 */
using Drasatia.Data;
using Drasatia.Sim;
using Xunit;
using static Drasatia.Tests.Shipped;

namespace Drasatia.Tests;

public class ContentTests
{
    [Fact]
    public void Shipped_content_loads_clean_with_what_the_code_names()
    {
        Assert.True(Db.Race("aldriner").Allows("bladesmaster"));
        // The race order is compared exactly, so reordering the entries in races.json fails this
        // assertion.
        Assert.Equal(new[] { "aldriner", "elyr", "kharrum", "gorran" }, Db.Races.Select(r => r.Id));
        // Each race must have a racial ability whose RaceId points back to that same race.
        Assert.All(Db.Races, r => Assert.Equal(r.Id, Db.RacialAbility(r).RaceId));
        Assert.Equal("humanoid", Db.Creature("bandit_cutthroat").Family);
        Assert.True(Db.Creature("crypt_lord").IsBoss);
        foreach (var id in new[] { "magic", "rare", "unique" }) Assert.Equal(id, Db.Items.Rarity(id).Id);
        // Every slot kind in ItemBaseDef.SlotKinds needs at least one item base.
        Assert.All(ItemBaseDef.SlotKinds, k => Assert.Contains(Db.Items.Bases, b => b.SlotKind == k));
        foreach (var id in new[] { "raise_bones", "whirling_steel", "meteor", "arrow_rain", "frost_ring", "sanctuary", "bone_spear", "death_mark" })
            Assert.True(Db.TrySkill(id, out _), id);
        // NPC roles are enum values, so Distinct collapses repeats, and the count equals the enum
        // length only if the NPCs together cover every NpcRole.
        var roles = Db.Npcs.SelectMany(n => n.Roles).Distinct().ToList();
        Assert.Equal(Enum.GetValues<NpcRole>().Length, roles.Count);
        // Both sides are distinct and sorted, so the quests together must use each ObjectiveKind
        // at least once.
        Assert.Equal(Enum.GetValues<ObjectiveKind>().OrderBy(k => k), Db.Quests.SelectMany(q => q.Objectives).Select(o => o.Kind).Distinct().OrderBy(k => k));
        Assert.Equal(2, Db.Waystones.Select(w => w.Scene).Distinct().Count());
    }

    [Fact]
    public void Broken_files_are_reported_with_file_and_line_and_a_missing_file_by_name()
    {
        // The test works on a temporary copy so the shipped files stay untouched; the finally
        // removes the copy even when an assertion fails.
        var dir = Directory.CreateTempSubdirectory("drasatia-content").FullName;
        try
        {
            foreach (var f in Directory.GetFiles(Dir)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            int Break(string file, string from, string to)
            {
                var path = Path.Combine(dir, file);
                var text = File.ReadAllText(path);
                int at = text.IndexOf(from, StringComparison.Ordinal);
                Assert.True(at >= 0, from);
                File.WriteAllText(path, text[..at] + to + text[(at + from.Length)..]);
                return text[..at].Count(c => c == '\n') + 1;
            }
            // Dropping the comma makes races.json invalid JSON, which is expected in the "Zeile
            // N:" form.
            int syntax = Break("races.json", "\"str\": 1, \"sta\": 1", "\"str\": 1 \"sta\": 1");
            // A string where a number belongs is a type error, reported as "file:N:" with the
            // field name, which is a different format from the syntax error.
            int speed = Break("creatures.json", "\"speed\": 5,", "\"speed\": \"schnell\",");

            var errors = Assert.Throws<ContentException>(() => ContentLoader.LoadDirectory(dir)).Errors;
            Assert.Contains(errors, e => e.StartsWith($"races.json: Zeile {syntax}:"));
            Assert.Contains(errors, e => e.StartsWith($"creatures.json:{speed}:") && e.Contains("speed"));

            // Both broken files are still in place, yet Single expects exactly one error, so a
            // missing file is reported on its own.
            File.Delete(Path.Combine(dir, "items.json"));
            var missing = Assert.Throws<ContentException>(() => ContentLoader.LoadDirectory(dir));
            Assert.StartsWith("items.json: Datei fehlt", Assert.Single(missing.Errors));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Cross_checks_catch_unknown_references_and_duplicate_ids()
    {
        // The map is keyed by file name; ContentLoader.Load checks these texts without reading the
        // disk.
        var files = Directory.GetFiles(Dir).ToDictionary(Path.GetFileName, File.ReadAllText)!;
        // Swaps a class id in races.json for one that does not exist; the error must quote that
        // id.
        files["races.json"] = files["races.json"].Replace("\"shadowblade\"]", "\"bard\"]");
        // The error for this edited requirement must name bone_spear and "anderen Klasse".
        files["skills.json"] = files["skills.json"].Replace("\"requires\": [\"twin_fangs\"]", "\"requires\": [\"meteor\"]");
        // Renaming ash_wolf to ghoul gives two creatures the same id, which must be reported as
        // "doppelt".
        files["creatures.json"] = files["creatures.json"].Replace("\"id\": \"ash_wolf\"", "\"id\": \"ghoul\"");
        var errors = Assert.Throws<ContentException>(() => ContentLoader.Load(files!)).Errors;
        Assert.Contains(errors, e => e.StartsWith("races.json") && e.Contains("\"bard\""));
        Assert.Contains(errors, e => e.StartsWith("skills.json") && e.Contains("bone_spear") && e.Contains("anderen Klasse"));
        Assert.Contains(errors, e => e.StartsWith("creatures.json:") && e.Contains("doppelt"));
    }
}
