/*
 * Tests saving heroes. FileSaveStore writes, lists, loads and deletes slots in a temporary
 * directory, and a damaged main file falls back to its .bak copy. SaveCodec rejects values that do
 * not fit the shipped content and still reads older versions. Rich builds a level 3 hero with
 * gold, gear, a bank item, a hotbar, a waystone and a quest, so one round trip covers those parts
 * of the save.
 */
using Drasatia.Data;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using Xunit;
using static Drasatia.Tests.Shipped;

namespace Drasatia.Tests;

public sealed class SaveTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory, which
    /// Dispose removes.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("drasatia-saves").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Ein Held auf Stufe 3 mit allem, was ein Spielstand trägt.</summary>
    static SavedCharacter Rich()
    {
        var s = new CharacterSheet("Bärbel Weiß", Db.Race("kharrum"), Db.Class("ranger"), Gender.Female);
        // This grants the XP for two level-ups plus 42, landing on level 3 with 42 XP left over,
        // which the load test checks.
        s.AddXp(s.XpToNext + Rules.XpToNext(2) + 42);
        s.TrySpendAttributePoint(Attr.Dex);
        s.SkillRanks["aimed_shot"] = 2;
        s.TrySpendSkillPoint();
        s.Gear.AddGold(77);
        var bow = Make("hunting_bow", "rare");
        s.Gear.AddToBag(bow); s.Gear.Equip(bow);
        s.Gear.AddToBag(Make("silver_ring", "magic"));
        // The bank holds a unique rolled at level 6 with seed 2.
        s.Gear.RestoreBank(ItemGenerator.RollUnique(Db.Items, Db.Items.Unique("morvans_crown"), 6, new SeededRandom(2)));
        s.Rest();
        var c = new SavedCharacter(s, new Appearance(0.96f, 2, 3, 1, 0)) { Scene = "Ashvale", PosX = 1.5f, PosY = 2, PosZ = -3.25f };
        // The null in the middle is an empty hotbar slot, and it must survive loading.
        c.Hotbar.AddRange(new[] { "aimed_shot", null!, "frost_ring" });
        c.Waystones.Add("greywell");
        c.Quests.Add(new QuestRecord("ghoul_plague", QuestStatus.Active, new[] { 3 }));
        return c;
    }

    [Fact]
    public void Hero_is_saved_listed_loaded_and_deleted()
    {
        var store = new FileSaveStore(_dir, Db);
        var hero = Rich();
        string slot = FileSaveStore.SlotFor(hero.Sheet.Name);
        // The slot name is lowercased, with ä written as ae, ß as ss and the space as an
        // underscore.
        Assert.Equal("baerbel_weiss", slot);
        store.Save(slot, hero);

        var info = Assert.Single(store.List());
        Assert.Equal((slot, "Bärbel Weiß", "kharrum", "ranger", 3), (info.Slot, info.Name, info.RaceId, info.ClassId, info.Level));
        var back = store.Load(slot);
        // Identical serialized text before and after proves that the round trip loses nothing.
        Assert.Equal(SaveCodec.Write(hero), SaveCodec.Write(back));
        Assert.Equal((42L, 1, 3, 1), (back.Sheet.Xp, back.Sheet.Allocated.Dex, back.Sheet.UnspentAttributePoints, back.Sheet.UnspentSkillPoints));
        Assert.Equal("hunting_bow", back.Sheet.Gear.Equipped[ItemSlot.MainHand].Base.Id);
        Assert.Equal("morvans_crown", back.Sheet.Gear.Bank[0].Unique!.Id);
        Assert.Equal(new[] { "aimed_shot", null, "frost_ring" }, back.Hotbar);
        Assert.Equal(DateTimeKind.Utc, back.SavedAtUtc.Kind);

        Assert.True(store.Delete(slot));
        Assert.Empty(store.List());
        // Deleting a slot that no longer exists returns false instead of throwing.
        Assert.False(store.Delete(slot));
        Assert.Contains("gibt es nicht", Assert.Throws<SaveException>(() => store.Load(slot)).Message);
        // A path-like slot name is refused with an ArgumentException rather than a SaveException.
        Assert.Throws<ArgumentException>(() => store.Load("../x"));
    }

    [Fact]
    public void Damaged_save_falls_back_to_the_backup_or_throws_and_is_not_listed()
    {
        var store = new FileSaveStore(_dir, Db);
        var hero = Rich();
        store.Save("held", hero);
        hero.Sheet.Gear.AddGold(1000);
        store.Save("held", hero);                             // der erste Stand wird .bak
        var main = Path.Combine(_dir, "held.json");
        // Cutting the main file to 40 characters breaks its JSON, so Load returns the backup,
        // which has 77 gold and not 1077.
        File.WriteAllText(main, File.ReadAllText(main)[..40]);
        Assert.Equal(77L, store.Load("held").Sheet.Gear.Gold);

        // With the backup broken too, Load throws, and List leaves out the unreadable slot.
        File.WriteAllText(main + ".bak", "{}");
        Assert.Contains("kein gültiges JSON", Assert.Throws<SaveException>(() => store.Load("held")).Message);
        Assert.Empty(store.List());
    }

    [Theory]
    [InlineData("\"version\": 6", "\"version\": 7", "Version 7")]
    [InlineData("\"race\": \"kharrum\"", "\"race\": \"zwerg\"", "Volk")]
    [InlineData("\"name\": \"Bärbel Weiß\"", "\"name\": \"X\"", "Name ungültig")]
    [InlineData("\"frost_ring\"]", "\"second_wind\"]", "Hotbar")]
    [InlineData("\"aimed_shot\": 2", "\"holy_smite\": 2", "holy_smite")]
    [InlineData("\"aimed_shot\": 2", "\"aimed_shot\": 4", "Charakterwerte ungültig")]
    [InlineData("\"MainHand\": {", "\"Head\": {", "passt nicht auf Head")]
    [InlineData("\"base\": \"silver_ring\"", "\"base\": \"gold_ring\"", "gold_ring")]
    [InlineData("\"position\": [", "\"position\": [1, ", "position")]
    [InlineData("\"progress\": [3]", "\"progress\": [-3]", "Quest-Fortschritt")]
    public void Save_codec_rejects_what_does_not_fit_the_content(string from, string to, string reason)
    {
        // Each case replaces a snippet in a valid save and expects the message to contain the
        // reason; the Contains check makes sure the snippet still appears in the codec's output.
        var text = SaveCodec.Write(Rich());
        Assert.Contains(from, text);
        var ex = Assert.Throws<SaveException>(() => SaveCodec.Read(text.Replace(from, to), Db));
        Assert.Contains(reason, ex.Message);
    }

    [Fact]
    public void Older_save_versions_load_without_the_later_fields_and_unknown_waystones_are_dropped()
    {
        var text = SaveCodec.Write(Rich());
        var v1 = SaveCodec.Read(text.Replace("\"version\": 6", "\"version\": 1").Replace("\"aimed_shot\": 2", "\"aimed_shot\": 1")
            .Replace("\"unspentSkillPoints\": 1", "\"unspentSkillPoints\": 2"), Db);
        Assert.Equal((0L, 0, 0, 0), (v1.Sheet.Gear.Gold, v1.Sheet.SkillRanks.Count, v1.Hotbar.Count, v1.Quests.Count));
        // An unknown waystone id is dropped silently, unlike an unknown race, which fails the
        // load.
        var v6 = SaveCodec.Read(text.Replace("\"waystones\": [\"greywell\"]", "\"waystones\": [\"greywell\", \"gone\"]"), Db);
        Assert.Equal(new[] { "greywell" }, v6.Waystones);
    }
}
