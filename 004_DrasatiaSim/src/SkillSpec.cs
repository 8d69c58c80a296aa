namespace Drasatia.Sim;

/// <summary>Eine Heilung — einmal, an Ort und Stelle.</summary>
public sealed class HealSpec
{
    /// <summary>
    /// Min and Max are stored as given; no check here keeps Min at or below Max.
    /// </summary>
    public int Min { get; }
    public int Max { get; }
    public ScaleKind Scale { get; }
    public float Pct { get; }

    public HealSpec(int min, int max, ScaleKind scale, float pct)
    {
        Min = min;
        Max = max;
        Scale = scale;
        Pct = pct;
    }
}

/// <summary>Eine Wirkung auf sich oder auf das Ziel.</summary>
public sealed class EffectSpec
{
    public EffectType Type { get; }
    public float Amount { get; }
    public float Duration { get; }
    public School School { get; }

    /// <summary>
    /// Amount is signed: a DamageTaken effect with a negative Amount counts as beneficial, any
    /// other sign as harmful.
    /// </summary>
    public EffectSpec(EffectType type, float amount, float duration, School school)
    {
        Type = type;
        Amount = amount;
        Duration = duration;
        School = school;
    }

    /// <summary>Guttut sie dem, der sie bekommt — sonst ist sie von Nachteil.</summary>
    public bool IsBeneficial => Type is EffectType.AttackSpeed or EffectType.Lifesteal or EffectType.Stealth or EffectType.Absorb
        || (Type == EffectType.DamageTaken && Amount < 0); // weniger einsteckender Schaden ist ein Vorteil
}

/// <summary>
/// One passive bonus, whose total grows linearly with the rank, e.g. PerRank 0.5 at rank 4 gives 2.
/// </summary>
public sealed class PassiveSpec
{
    public PassiveStat Stat { get; }
    public float PerRank { get; }

    public PassiveSpec(PassiveStat stat, float perRank)
    {
        Stat = stat;
        PerRank = perRank;
    }
}

/// <summary>
/// CreatureId is a plain id and is resolved through the content store only when used.
/// </summary>
public sealed class SummonSpec
{
    public string CreatureId { get; }
    public float Duration { get; }

    public SummonSpec(string creatureId, float duration)
    {
        CreatureId = creatureId;
        Duration = duration;
    }
}

/// <summary>
/// Alles, was eine Fertigkeit im Kampf tut. Eine ohne dies macht nichts — sie ist ein Anblick.
/// </summary>
public sealed class SkillCombat
{
    public float Range { get; }
    public float Radius { get; }
    public float ProjectileSpeed { get; }
    public int Chain { get; }
    public DamageSpec Damage { get; }
    public HealSpec Heal { get; }
    public IReadOnlyList<EffectSpec> Effects { get; }
    public PassiveSpec Passive { get; }
    public SummonSpec Summon { get; }

    /// <summary>
    /// Every argument is optional, so a skill can carry damage, a heal, effects, a passive or a
    /// summon in any mix; null parts mean that part is absent.
    /// </summary>
    public SkillCombat(float range = 0, float radius = 0, float projectile = 0, int chain = 0,
        DamageSpec damage = null, HealSpec heal = null, IReadOnlyList<EffectSpec> effects = null,
        PassiveSpec passive = null, SummonSpec summon = null)
    {
        Range = range;
        Radius = radius;
        ProjectileSpeed = projectile;
        Chain = chain;
        Damage = damage;
        Heal = heal;
        // Effects is never null, so callers can iterate it without a check.
        Effects = effects ?? System.Array.Empty<EffectSpec>();
        Passive = passive;
        Summon = summon;
    }

    /// <summary>Eine Fertigkeit, die nichts tut — garantiert bei jeder, die keine eigene Wirkung spricht.</summary>
    public static readonly SkillCombat None = new();
}
