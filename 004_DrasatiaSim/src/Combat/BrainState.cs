namespace Drasatia.Sim.Combat;

/// <summary>What a monster's brain is doing right now.</summary>
public enum BrainState { Idle, Chase, Attack, Return, Flee, Follow }
