using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasatia.Sim.Combat;

/// <summary>An active effect on a unit, driven by one spell effect.</summary>
public sealed class Aura
{
    public EffectSpec Spec { get; }
    public int SourceId { get; }
    public string SkillId { get; }
    public float Remaining { get; internal set; }
    /// <summary>
    /// This is set once when the aura is applied. A later change to the caster does not change it.
    /// </summary>
    public float Value { get; internal set; }    // computed from the spell's formula, once
    internal float TickAccumulator;              // for dots

    public Aura(EffectSpec spec, int sourceId, string skillId, float value)
    { Spec = spec; SourceId = sourceId; SkillId = skillId; Remaining = spec.Duration; Value = value; }
}

/// <summary>
/// One combatant — the player's hero or a creature — with the same stat shape as the client. The
/// ranks a player's unit casts with are read LIVE from its sheet (real characters learn mid-battle).
/// </summary>
public sealed class Unit
{
    public int Id { get; }
    public Team Team { get; }
    public string Name { get; }
    public int Level { get; internal set; }
    public CharacterSheet? Sheet { get; internal set; }
    public CreatureDef? Creature { get; }
    public bool IsPlayer => Sheet != null;
    public int OwnerId { get; }            // summons: who they obey (bond spirit, drawn creature)
    public float Lifetime { get; internal set; }

    // ---- transform ----
    public Vec3 Position { get; set; }
    public Vec3 Home { get; set; }

    // ---- derived combat block ----
    public float MaxHp { get; internal set; }
    public float Hp { get; internal set; }
    public ResourceKind Resource { get; }
    public float MaxResource { get; internal set; }
    public float ResourceValue { get; internal set; }
    public float Armor { get; internal set; }
    public float CritChance { get; internal set; }
    public float DodgeChance { get; internal set; }
    public float DamageFactor { get; internal set; } = 1f; // bosses' add-minions — scales OUT damage
    public float BaseMoveSpeed { get; internal set; }   // yards/second
    public float BaseAttackSpeed { get; internal set; } // attacks/second
    public bool IsDead { get; internal set; }
    public float LastCombatTime { get; internal set; } = -999f; // out-of-combat regen gate
    public EliteRank Rank { get; internal set; }
    public EliteTrait Trait { get; internal set; }
    public string DisplayName => Rank switch
    {
        EliteRank.Champion => "Champion: " + Elites.TraitName(Trait) + " " + Name,
        EliteRank.Elite    => "Elite: " + Name,
        _ => Name,
    };

    // ---- cast state ----
    public int TargetId { get; set; }
    /// <summary>
    /// Cooldowns are keyed by skill id and hold seconds remaining. A skill with no entry is ready.
    /// </summary>
    internal readonly Dictionary<string, float> Cooldowns = new();
    internal float Gcd;
    internal float AttackTimer;
    internal readonly List<Aura> AurasInternal = new();
    public IReadOnlyList<Aura> Auras => AurasInternal;
    internal readonly HashSet<int> Attackers = new();   // monsters: who has been hitting me
    /// <summary>
    /// For a player, this is the sheet's own dictionary, so ranks learned mid-battle show up here
    /// without copying. Creatures get an empty dictionary, so every rank is 0.
    /// </summary>
    internal Dictionary<string, int> Ranks;

    internal Unit(int id, Team team, string name, int level, CharacterSheet? sheet,
                  CreatureDef? creature, ResourceKind resource, int ownerId)
    {
        Id = id; Team = team; Name = name; Level = level; Sheet = sheet;
        Creature = creature; Resource = resource; OwnerId = ownerId;
        Ranks = sheet?.SkillRanks ?? new Dictionary<string, int>();
    }

    public float CooldownRemaining(string skillId) => Cooldowns.TryGetValue(skillId, out var s) ? s : 0f;
    public float GlobalCooldown => Gcd;
    public int RankOf(string skillId) => Ranks.TryGetValue(skillId, out var r) ? r : 0;

    // ---- aura queries ----
    public bool Has(EffectType t) { foreach (var a in AurasInternal) if (a.Spec.Type == t) return true; return false; }
    public bool IsStunned => Has(EffectType.Stun);
    public bool IsStealthed => Has(EffectType.Stealth);

    /// Multiplier applied to DAMAGE TAKEN (> 1 = vulnerable).
    public float DamageTakenFactor
    {
        // Several DamageTaken auras multiply together. For example, +0.25 and +0.2 give 1.25 × 1.2
        // = 1.5. The result is floored at 0.1, so stacked resistance never reaches immunity.
        get { float f = 1f; foreach (var a in AurasInternal) if (a.Spec.Type == EffectType.DamageTaken) f *= 1f + a.Spec.Amount; return Math.Max(0.1f, f); }
    }
    /// Attack speed with the auras' bonuses added (haste / sluggish).
    public float AttackSpeedBonus
    {
        // Attack speed bonuses add to the base. For example, a base of 1.0 with +0.3 and −0.2
        // gives 1.1.
        get { float f = BaseAttackSpeed; foreach (var a in AurasInternal) if (a.Spec.Type == EffectType.AttackSpeed) f += a.Spec.Amount; return f; }
    }
    public float Lifesteal
    {
        // Lifesteal auras do not stack; only the strongest one counts.
        get { float f = 0f; foreach (var a in AurasInternal) if (a.Spec.Type == EffectType.Lifesteal) f = Math.Max(f, a.Spec.Amount); return f; }
    }

    /// Effective move speed: the strongest Slow aura scales the base speed down.
    public float MoveSpeed
    {
        get
        {
            if (IsDead || IsStunned) return 0f;
            float slow = 0f;
            // Slows do not stack; only the strongest one counts. An Amount of 1 or more gives zero
            // or negative speed, because nothing clamps it here.
            foreach (var a in AurasInternal) if (a.Spec.Type == EffectType.Slow) slow = Math.Max(slow, a.Spec.Amount);
            return BaseMoveSpeed * (1f - slow);
        }
    }

    /// <summary>
    /// A max health of zero reads as 0, so a unit with no health pool counts as badly hurt and
    /// never divides by zero.
    /// </summary>
    public float HpFraction => MaxHp > 0f ? Hp / MaxHp : 0f;
}
