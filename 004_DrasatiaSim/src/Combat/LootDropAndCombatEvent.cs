using System.Collections.Generic;

namespace Drasatia.Sim.Combat;

/// <summary>Am Boden liegende Beute — sichtbar und vom Besitzer einzusammeln.</summary>
public sealed class LootDrop
{
    public int Id { get; }
    /// <summary>Wessen Beute: 0 heißt frei für alle.</summary>
    public int OwnerId { get; internal set; }
    /// <summary>Bis wann die Gabe allein dem Besitzer gewidmet ist — danach darf jeder einsammeln.</summary>
    public float ReservedUntil { get; internal set; }
    /// <summary>Ist die Beute jetzt noch einem anderen als <paramref name="playerId"/> vorbehalten?</summary>
    public bool IsReservedForOther(int playerId, float now) => OwnerId != 0 && OwnerId != playerId && now < ReservedUntil;
    public Vec3 Position { get; }
    /// <summary>Gefallenes Gold; 0 wenn nur Stücke fielen.</summary>
    public long Gold { get; internal set; }
    public float ExpiresAt { get; }
    public List<Item> Items { get; } = new();
    public LootDrop(int id, Vec3 pos, float expiresAt) { Id = id; Position = pos; ExpiresAt = expiresAt; }
}

/// <summary>
/// Ereignis für die Darstellung: der Kampf meldet, Oberfläche und Effekte lauschen.
/// </summary>
public readonly struct CombatEvent
{
    public EventKind Kind { get; }
    public int SourceId { get; }
    public int TargetId { get; }
    public float Amount { get; }
    public bool Crit { get; }
    public School School { get; }
    public string? SkillId { get; }
    public Vec3 Position { get; }

    public CombatEvent(EventKind kind, int source, int target, float amount = 0f, bool crit = false,
        School school = School.Physical, string? skillId = null, Vec3 position = default)
    {
        Kind = kind;
        SourceId = source;
        TargetId = target;
        Amount = amount;
        Crit = crit;
        School = school;
        SkillId = skillId;
        Position = position;
    }

    /// <summary>
    /// Amount is shown with at most one decimal place; a null SkillId prints as nothing.
    /// </summary>
    public override string ToString() =>
        $"{Kind} {SourceId}->{TargetId} {Amount:0.#}{(Crit ? " KRIT" : "")} {SkillId}";
}
