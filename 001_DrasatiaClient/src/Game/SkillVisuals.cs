using Drasatia.Sim;
using UnityEngine;

namespace Drasatia.Client.Game;

/// <summary>
/// Class-specific action poses for skill casting, and the school color palettes that
/// drive the ground filler FX.
/// </summary>
public static class SkillVisuals
{
    /// <summary>Base clip + length multiplier for a skill's cast pose, by caster class and skill kind.</summary>
    public static (string clip, float rate) ClipFor(SkillDef skill, string classId)
    {
        // Skill-specific overrides win over the class-based choice below.
        if (skill.Id == "raise_bones") return ("Summon_Raise", 1.3f);
        if (skill.Id == "whirling_steel") return ("Sword_Regular_C", 1.4f);
        // Only Area counts as AoE here. Ground-targeted skills matter only for the ranger.
        bool aoe = skill.Target == SkillTarget.Area;
        switch (classId)
        {
            case "bladesmaster": return aoe ? ("Shield_OneShot", 1.2f) : ("Sword_Attack", 1.7f);
            case "lightwarden": return aoe ? ("Spell_Simple_Shoot", 1.3f) : ("Sword_Regular_A", 1.1f);
            case "ranger": return skill.Target == SkillTarget.Ground ? ("OverhandThrow", 1.4f) : ("Bow_Shoot", 1.7f);
            case "shadowblade": return aoe ? ("Interact", 1.6f) : ("Dagger_Dual_Stab", 1.2f);
            default: return ("Spell_Simple_Shoot", 1.3f);
        }
    }

    /// <summary>
    /// Physical and any unlisted school map to a pale neutral.
    /// </summary>
    public static Color ColorOf(School s) => s switch
    {
        School.Fire => new Color(1f, 0.45f, 0.12f),
        School.Frost => new Color(0.45f, 0.75f, 1f),
        School.Lightning => new Color(0.55f, 0.9f, 1f),
        School.Arcane => new Color(0.75f, 0.45f, 1f),
        School.Holy => new Color(1f, 0.85f, 0.45f),
        School.Shadow => new Color(0.55f, 0.25f, 0.85f),
        School.Nature => new Color(0.45f, 0.9f, 0.3f),
        _ => new Color(0.95f, 0.9f, 0.8f),
    };

    /// <summary>A skill's school, from its Damage/Heal payload (Physical if neither - still readable against the row color).</summary>
    public static School SchoolOf(SkillDef s)
    {
        // Damage wins over Heal, a heal counts as Holy, then the first effect's school is used.
        // With none of these the skill is Physical.
        if (s.Combat.Damage != null) return s.Combat.Damage.School;
        if (s.Combat.Heal != null) return School.Holy;
        return s.Combat.Effects.Count > 0 ? s.Combat.Effects[0].School : School.Physical;
    }
}
