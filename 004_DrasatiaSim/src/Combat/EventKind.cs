namespace Drasatia.Sim.Combat;

/// <summary>
/// What the observer hears happened. The sim never says what it's worth — the client speaks those
/// lines from its own text table, one side of the world at a time, so the same battle reads in two
/// languages without the sim knowing either. Numbers, ids, the skill's own name: those are facts.
/// </summary>
public enum EventKind
{
    /// <summary>
    /// Each kind records only facts. The client chooses the wording for each one.
    /// </summary>
    Damage, Heal, Miss, Dodge, Absorbed,
    AuraApplied, AuraExpired, Death,
    SkillUsed, AttackUsed, XpGained, LevelUp, Spawned,
    Revived, LootDropped, LootPicked, LootExpired, Yell,
}
