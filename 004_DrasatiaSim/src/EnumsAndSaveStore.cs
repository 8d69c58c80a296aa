using System.Collections.Generic;

namespace Drasatia.Sim;

public enum Attr
{
    Str, Sta, Agi, Dex, Int, Wis
}
public enum DungeonRole { Start, Combat, Treasure, Boss }
/// <summary>
/// The aura math reads these values by type. DamageTaken auras multiply, AttackSpeed auras add, and
/// Slow and Lifesteal use only the strongest aura.
/// </summary>
public enum EffectType
{
    /// <summary>Damage over time. Amount = points per second; stacks are amount * stacks.</summary>
    Dot,
    /// <summary>Movement slowed by Amount (0–1 fraction).</summary>
    Slow,
    /// <summary>Cannot act (no casting, no attacking, no moving).</summary>
    Stun,
    /// <summary>Incoming damage taken is increased by Amount (0.25 = takes 25% more). Negative = resistant.</summary>
    DamageTaken,
    /// <summary>Melee swing speed (attack_speed) changed by Amount.</summary>
    AttackSpeed,
    /// <summary>Heal this fraction of every melee swing's damage.</summary>
    Lifesteal,
    /// <summary>Stealth: enemies cannot see or target this unit.</summary>
    Stealth,
    /// <summary>A shield: the next Amount of damage taken is absorbed (once per application).</summary>
    Absorb,
}
public enum EliteRank
{
    Normal,
    /// <summary>Named elite — tougher.</summary>
    Elite,
    /// <summary>A TRAITED elite. The trait decides the fight.</summary>
    Champion,
}
public enum EliteTrait
{
    None,
    /// <summary>
    /// The trait's display name goes in front of a Champion's name.
    /// </summary>
    Swift,        // fast on its feet — closes and keeps closing
    Tough,        // a wall of hit points
    Frenzied,     // low on health, hits until it breaks
    Mighty,       // smallest pool, sharpest hands
}

public enum Gender { Male, Female }

/// <summary>Where saved characters live between games.</summary>
public interface ISaveStore
{
    IReadOnlyList<SaveSlotInfo> List();
    SavedCharacter? Load(string slot);
    void Save(string slot, SavedCharacter character);
    bool Delete(string slot);
}
/// <summary>
/// Ring1 and Ring2 are separate slots, so two rings can be worn at once.
/// </summary>
public enum ItemSlot
{
    Head, Shoulders, Chest, Hands, Belt, Legs, Feet,
    Neck, Ring1, Ring2,
    MainHand, OffHand,
}
public enum ItemStat
{
    Str, Sta, Agi, Dex, Int, Wis,
    Armor, MaxHp,
    CritChance,
    /// <summary>Damage and healing done — gear-owned only (ancestry has no such lever).</summary>
    DamagePct,
}

/// <summary>What an NPC does for the player.</summary>
public enum NpcRole { Quest, Vendor, Trainer, Banker, Innkeeper }
public enum ObjectiveKind
{
    /// <summary>Kill Count of the given monster family/name.</summary>
    Kill,
    /// <summary>Collect Count of the given item.</summary>
    Collect,
    /// <summary>Talk to a specific actor.</summary>
    Talk,
    /// <summary>Reach a spot.</summary>
    Explore,
}
/// <summary>What a passive skill raises.</summary>
public enum PassiveStat
{
    /// <summary>
    /// The amounts below are fractions, except ResourceOnKill, which is a flat point count.
    /// </summary>
    CritChance,
    /// <summary>Deals +Amount (a fraction).</summary>
    DamagePct,
    /// <summary>Regenerates +Amount (a fraction) faster.</summary>
    ManaRegenPct,
    /// <summary>Takes -Amount (a fraction) less damage.</summary>
    ArmorPct,
    /// <summary>Gains +Amount (a fraction) more of whatever it generates (kills AND attacks) — mana, rage, focus, energy.</summary>
    ResourceGainPct,
    /// <summary>+Amount (a FLAT point count) of that same currency, paid out each kill.</summary>
    ResourceOnKill,
    /// <summary>Max hp +Amount (a fraction).</summary>
    MaxHpPct,
}

/// <summary>Where a quest stands in the log.</summary>
public enum QuestStatus { Active, Ready, Done }

/// <summary>The currency a unit spends on skills.</summary>
public enum ResourceKind { Mana, Rage, Focus, Energy }
/// <summary>Melee body, bow ranger, or caster.</summary>
public enum ScaleKind { Melee, Ranged, Spell, }
/// <summary>The school a hit or spell belongs to.</summary>
public enum School
{
    Physical, Fire, Frost, Lightning, Arcane, Shadow, Holy, Nature
}
public enum SkillKind { Active, Passive }
/// <summary>How a skill picks its targets — read by the observer as well as the sim.</summary>
public enum SkillTarget { None, Self, Enemy, Ally, Ground, Area }
/// <summary>What a man will sell you — read from his Specialty on the world tree.</summary>
public enum VendorGoods { Weapons, Armor, Jewelry }
