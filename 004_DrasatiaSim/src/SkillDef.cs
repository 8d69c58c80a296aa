namespace Drasatia.Sim;

/// <summary>Eine Fertigkeit: Kosten, Ertrag, Cooldown und ihr Platz im Baum der Berufung.</summary>
/// <remarks>
/// <see cref="SkillTarget"/> sagt, wo die Wirkung trifft. Was eine Fertigkeit im Kampf <em>tut</em>,
/// steht auf dem Eintrag — <see cref="Combat"/>.
/// </remarks>
public sealed class SkillDef
{
    public string Id { get; }
    public LocText Name { get; }
    public LocText Description { get; }
    public string ClassId { get; }
    public string RaceId { get; }
    public SkillKind Kind { get; }
    public SkillTarget Target { get; }
    public int Cost { get; }
    public int Gain { get; }
    public float Cooldown { get; }
    public int MaxRank { get; }
    public int RequiredLevel { get; }
    /// <summary>Stelle im Baum.</summary>
    public int Tier { get; }
    public IReadOnlyList<string> Requires { get; }
    public SkillCombat Combat { get; }

    /// <summary>
    /// A skill is racial exactly when RaceId is set, whatever ClassId holds.
    /// </summary>
    public bool IsRacial => RaceId != null;

    public SkillDef(string id, LocText name, LocText description, string classId, string raceId,
        SkillKind kind, SkillTarget target, int cost, int gain, float cooldown,
        int maxRank, int requiredLevel, int tier, IReadOnlyList<string> requires, SkillCombat combat = null)
    {
        // Combat is never null; a skill without its own combat data shares the single
        // SkillCombat.None instance.
        Combat = combat ?? SkillCombat.None;
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name;
        Description = description;
        ClassId = classId;
        RaceId = raceId;
        Kind = kind;
        Target = target;
        Cost = cost;
        Gain = gain;
        Cooldown = cooldown;
        MaxRank = maxRank;
        RequiredLevel = requiredLevel;
        Tier = tier;
        // Requires holds skill ids that are not checked against the store here.
        Requires = requires ?? Array.Empty<string>();
    }
}
