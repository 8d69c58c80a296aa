namespace Drasatia.Sim.Combat;
