using System;

namespace Drasatia.Sim;

/// <summary>
/// Every number the game is tuned with. Pure functions of their inputs.
/// </summary>
public static class Rules
{
    public const int LevelCap = 50;

    /// <summary>The base value of every attribute.</summary>
    public const int BaseAttribute = 10;

    /// <summary>A class's primary attribute starts higher than the rest.</summary>
    public const int ClassPrimaryBonus = 5;

    /// <summary>A class's Stamina bonus.</summary>
    public const int ClassStaBonus = 2;

    /// <summary>Free attribute points granted each level.</summary>
    public const int FreeAttributePointsPerLevel = 2;

    /// <summary>Skill points granted each level.</summary>
    public const int SkillPointsPerLevel = 1;

    /// <summary>Rested XP accrues at this fraction of normal XP.</summary>
    public const double RestedFraction = 0.5;

    /// <summary>Respecs are expensive and meaningful - low levels are free, and the price scales after that.</summary>
    public static long RespecCost(int level) => level > 5 ? 10L * level : 0;

    /// <summary>Resting rent. Scales with level.</summary>
    public static long InnCost(int level) => 2 + level;

    // -- Skill prices -

    /// <summary>What a trainer charges for a skill first learned at a given level - rising with the square of that level.
    /// Level-1 skills cost nothing.</summary>
    public static long TrainCost(int requiredLevel) =>
        requiredLevel <= 1 ? 0 : Math.Max(1, (long)Math.Round(0.7 * requiredLevel * requiredLevel));

    /// <summary>Class skills above level 1 need a trainer.</summary>
    public static bool NeedsTrainer(SkillDef sk) => sk.ClassId != null && sk.RequiredLevel > 1;

    // -- Experience -

    /// <summary>XP required to go from <paramref name="level"/> to the next. A steepening curve.</summary>
    public static long XpToNext(int level)
    {
        if (level < 1) throw new ArgumentOutOfRangeException(nameof(level));
        // At the cap there is no next level, and 0 signals it.
        if (level >= LevelCap) return 0;
        // For example, level 1 needs 100, and level 10 needs round(100 * 10^2.2), about 15849.
        return (long)Math.Round(100.0 * Math.Pow(level, 2.2));
    }

    /// <summary>Base XP for defeating a monster of a given level, before the level-difference factor.</summary>
    public static int BaseKillXp(int monsterLevel) => 20 + monsterLevel * 10;

    /// <summary>
    /// Each member's share of XP in a group, so running together is a bit better than soloing each in turn but nothing like
    /// "five for the price of one". Rises with group size.
    /// </summary>
    public static double GroupXpShare(int members) => members > 1 ? (1.0 + 0.25 * (members - 1)) / members : 1.0;

    /// <summary>
    /// XP for killing a monster of a given level from a player of another: scaled by 10% per level of difference,
    /// capped at five levels either way, and nothing for one eight or more levels below you.
    /// </summary>
    public static int KillXp(int playerLevel, int monsterLevel)
    {
        int diff = monsterLevel - playerLevel;
        // From -5 to -7 levels the -50% factor still applies; the cutoff is sharp at -8.
        if (diff <= -8) return 0;                             // grey: trivial, gives nothing
        int diffClamped = Math.Clamp(diff, -5, 5);
        double factor = 1.0 + 0.10 * diffClamped;             // -50%..+50% within the scaled band
        double xp = BaseKillXp(monsterLevel) * factor;
        // At least 1 XP for any kill that isn't grey. For example, player 10 against monster 12
        // gives 140 * 1.2 = 168.
        return Math.Max(1, (int)Math.Round(xp));
    }

    // -- Derived stats -------------

    /// <summary>Max health, from level, class factor and Stamina.</summary>
    public static int MaxHp(int level, float classHpFactor, int sta) =>
        (int)Math.Round(50 + level * 10 * classHpFactor + sta * 8);

    /// <summary>Max mana pool. Scales with level and the spell attribute.</summary>
    public static int MaxMana(int level, int spellAttr) =>
        level * 6 + spellAttr * 10;

    /// <summary>
    /// Universal resource cap: mana scales with level and the spell attribute; rage, focus and energy are a flat 100.
    /// </summary>
    public static int MaxResource(ResourceKind kind, int level, int spellAttr) => kind switch
    {
        ResourceKind.Mana  => MaxMana(level, spellAttr),
        ResourceKind.Rage  => 100,
        ResourceKind.Focus => 100,
        ResourceKind.Energy => 100,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>Melee damage multiplier from Strength.</summary>
    public static float MeleeMultiplier(int str) => 1.0f + str * 0.02f;

    /// <summary>Ranged damage multiplier from Dexterity.</summary>
    public static float RangedMultiplier(int dex) => 1.0f + dex * 0.02f;

    /// <summary>Spell power added to base spell damage by the spell attribute.</summary>
    public static float SpellPower(int spellAttr) => spellAttr * 1.5f;

    /// <summary>Critical-hit chance from Dexterity (up to a hard cap).</summary>
    public static float CritChance(int dex) => Math.Min(0.60f, 0.05f + dex * 0.001f);

    /// <summary>Dodge chance from Agility (up to a hard cap).</summary>
    public static float DodgeChance(int agi) => Math.Min(0.30f, agi * 0.0015f);

    /// <summary>Armor rating. Gear is the dominant source; Agility adds a small amount on top.</summary>
    public static int Armor(int gearArmor, int agi) => gearArmor + (int)Math.Round(agi * 0.5);

    /// <summary>Natural mana regen per second. Faster out of combat; a small trickle in combat.</summary>
    public static float ManaRegenPerSecond(int maxMana, int wis, bool inCombat)
    {
        if (!inCombat) return maxMana * 0.01f;            // ~1% of max per second out of combat
        // In combat the regen ignores maxMana and depends on Wisdom alone.
        return wis * 0.05f;                                // small trickle from Wisdom in combat
    }
}
