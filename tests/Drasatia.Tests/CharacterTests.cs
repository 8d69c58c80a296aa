/*
 * Unit tests run directly against the shipped database `Db`, with no client process. They cover
 * three areas: the race and class rules of `CharacterDraft`, name validation, levelling with
 * attribute points, and skill ranks, training and respec through an arena battle. `Hero()` and
 * `Arena` come from the static `Shipped` import. Each test builds its own sheet, so the tests
 * share no state.
 */
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using Xunit;
using static Drasatia.Tests.Shipped;

namespace Drasatia.Tests;

public class CharacterTests
{
    [Fact]
    public void Draft_keeps_race_and_class_legal_and_creates_a_named_hero()
    {
        // A fresh draft starts as an aldriner bladesmaster, so the race change below has a
        // disallowed class to replace.
        var d = new CharacterDraft(Db);
        Assert.Equal(("aldriner", "bladesmaster"), (d.RaceId, d.ClassId));
        d.SetRace("elyr");                                   // Elyr kennen keinen Klingenmeister
        // The class is not kept or rejected. It is replaced by a class the new race allows, here
        // lightwarden.
        Assert.Equal("lightwarden", d.ClassId);
        Assert.False(d.TrySetClass("bladesmaster"));
        Assert.True(d.TrySetClass("ranger"));
        d.SetRace("kharrum");                                // erlaubte Klasse bleibt
        Assert.Equal("ranger", d.ClassId);
        // Unknown class ids throw instead of returning false, which keeps "no such class" apart
        // from "not allowed for this race".
        Assert.Throws<KeyNotFoundException>(() => d.TrySetClass("bard"));
        // The sequence comparison depends on order, so the races must come back in this order.
        Assert.Equal(new[] { "aldriner", "kharrum", "gorran" }, d.RacesAllowing("bladesmaster").Select(r => r.Id));

        d.SetGender(Gender.Female);
        Assert.True(d.ApplyPreset(1));
        Assert.Equal(d.Race.PresetsFor(Gender.Female)[1].Look, d.Appearance);
        // A preset index beyond the race's female presets returns false instead of throwing.
        Assert.False(d.ApplyPreset(9));

        Assert.False(d.CanCreate);
        Assert.Throws<InvalidOperationException>(() => d.Create());
        d.SetName("Brunhild von Stein");
        var hero = d.Create();
        // The hero takes the last race and class set above (kharrum, ranger), not the defaults,
        // and starts at level 1.
        Assert.Equal(("Brunhild von Stein", "kharrum", "ranger", Gender.Female, 1), (hero.Name, hero.Race.Id, hero.Class.Id, hero.Gender, hero.Level));
        // The sheet constructor enforces the race and class rule itself, so a draft is not the
        // only guard.
        Assert.Throws<InvalidOperationException>(() => new CharacterSheet("Alrik", Db.Race("elyr"), Db.Class("bladesmaster"), Gender.Male));
    }

    /// <summary>
    /// Each row pairs a name with a fragment of the expected message, matched with Contains. A null
    /// fragment means the name is valid, as for the accented, apostrophe and single-hyphen row.
    /// </summary>
    [Theory]
    [InlineData("", "Bitte")]
    [InlineData(" Alrik", "Leerzeichen")]
    [InlineData("Al", "3 bis 24")]
    [InlineData("1Alrik", "Buchstaben beginnen")]
    [InlineData("Al_rik", "Erlaubt sind nur")]
    [InlineData("Al--rik", "aufeinander")]
    [InlineData("Ó'Néill-Ásgard", null)]
    public void Name_rules(string name, string? reason)
    {
        var r = CharacterDraft.ValidateName(name);
        if (reason == null) Assert.Null(r); else Assert.Contains(reason, r);
    }

    [Fact]
    public void Levels_grant_points_that_raise_attributes_and_stop_at_the_cap()
    {
        var s = Hero();
        var ups = new List<int>();
        s.LeveledUp += ups.Add;
        // The XP to leave level 1 plus the XP for level 2 is exactly two levels' worth. The extra
        // 7 must survive as leftover Xp.
        long need = s.XpToNext + Rules.XpToNext(2);
        Assert.Equal(2, s.AddXp(need + 7));                  // Überschuss trägt über mehrere Stufen
        // Two levels give 4 attribute points and 2 skill points, that is 2 and 1 per level.
        Assert.Equal((3, 7L, 4, 2), (s.Level, s.Xp, s.UnspentAttributePoints, s.UnspentSkillPoints));
        Assert.Equal(new[] { 2, 3 }, ups);

        int sta = s.Attributes.Sta, hp = s.Derived.MaxHp;
        Assert.True(s.TrySpendAttributePoint(Attr.Sta));
        // One point of Sta adds 8 to MaxHp.
        Assert.Equal((sta + 1, hp + 8), (s.Attributes.Sta, s.Derived.MaxHp));
        for (int i = 0; i < 3; i++) s.TrySpendAttributePoint(Attr.Str);
        // Sta plus three Str use all 4 points, so the fourth Str point has nothing left to spend.
        Assert.False(s.TrySpendAttributePoint(Attr.Str));
        s.ResetAttributes();
        Assert.Equal((4, 0), (s.UnspentAttributePoints, s.Allocated.Sum));

        Assert.Throws<ArgumentOutOfRangeException>(() => s.AddXp(-1));
        s.AddXp(long.MaxValue / 2);
        // Enough XP caps the hero at level 50 with Xp cleared. Further XP then yields 0 levels.
        Assert.Equal((50, 0L, 0), (s.Level, s.Xp, s.AddXp(1000)));
    }

    [Fact]
    public void Skill_ranks_need_level_points_trainer_and_prerequisites_and_respec_returns_them()
    {
        var s = Hero();
        var (b, p) = Arena(s);
        Assert.Equal(1, p.RankOf("blade_strike"));            // Stufe-1-Fertigkeit kommt von selbst
        Assert.False(b.TryRankUp(p, "blade_strike"));         // kein Punkt
        s.AddXp(s.XpToNext + Rules.XpToNext(2));
        // The participant is refreshed from the sheet after the levels are gained and before
        // ranking up.
        b.RefreshPlayerStats(p);
        Assert.True(b.TryRankUp(p, "blade_strike"));
        Assert.False(b.TryRankUp(p, "holy_smite"));           // fremde Klasse
        Assert.False(b.TryRankUp(p, "whirling_steel"));       // erster Rang nur beim Trainer

        var trainer = Db.Npc("master_harald");
        Assert.Contains(b.TrainerOffer(p, trainer), k => k.Id == "whirling_steel");
        Assert.Equal(Battle.TrainResult.NotEnoughGold, b.Train(p, "whirling_steel", trainer));
        Assert.Equal(Battle.TrainResult.NotTaught, b.Train(p, "whirling_steel", Db.Npc("banker_gerda")));
        Assert.Equal(Battle.TrainResult.WrongClass, b.Train(p, "meteor", trainer));
        // Adding exactly `TrainCost(3)` and then seeing 0 gold shows that whirling_steel costs
        // that much.
        s.Gear.AddGold(Rules.TrainCost(3));
        Assert.Equal(Battle.TrainResult.Ok, b.Train(p, "whirling_steel", trainer));
        Assert.Equal((1, 0L), (p.RankOf("whirling_steel"), s.Gear.Gold));
        Assert.Equal(Battle.TrainResult.Known, b.Train(p, "whirling_steel", trainer));
        Assert.True(b.TryRankUp(p, "whirling_steel"));
        Assert.False(b.TryRankUp(p, "whirling_steel"));       // Punkte verbraucht

        s.TrySpendAttributePoint(Attr.Str);
        Assert.True(b.Respec(p));                             // bis Stufe 5 kostenlos
        // Respec keeps rank 1 of both skills. It refunds the 2 skill points and all 4 attribute
        // points, including the Str point spent just before.
        Assert.Equal((1, 1, 2, 4), (p.RankOf("blade_strike"), p.RankOf("whirling_steel"), s.UnspentSkillPoints, s.UnspentAttributePoints));
    }
}
