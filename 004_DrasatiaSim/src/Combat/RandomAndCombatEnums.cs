namespace Drasatia.Sim.Combat;

/// <summary>
/// The sim's random number generator. Drop rolls and crit rolls go through this, so a seeded
/// World reproduces the same drops — which the tests rely on — while the shipped game seeds
/// from the clock and gets fresh luck.
/// </summary>
public interface IRandom { float Next(); }     // next float in [0, 1)

/// <summary>Which side a unit fights on.</summary>
public enum Team { Players, Monsters }

/// <summary>Which way a soft loot decision goes.</summary>
public enum LootMode { Free, RoundRobin }

/// <summary>What a cast attempt resolved to — the client speaks these as lines.</summary>
public enum CastResult
{
    Ok, Dead, Stunned, UnknownSkill,
    NotLearned, Passive, Cooldown, GlobalCooldown, NotEnoughResource,
    NoTarget, InvalidTarget, OutOfRange,
}
