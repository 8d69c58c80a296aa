using System;
using System.Linq;

namespace Drasatia.Sim.Combat;

/// <summary>Very simple monster behaviour: idle → chase → attack → return. Enough for a wolf.</summary>
public sealed class MonsterBrain
{
    /// <summary>
    /// A humanoid that has not fled yet flees once its health falls below 15% of max; the flag
    /// resets only when it gets home.
    /// </summary>
    public const float FleeHpFraction = 0.15f;
    public const float FleeDuration = 2.5f;
    /// <summary>
    /// Phase summons deal a quarter of normal damage and start with a quarter of normal max health.
    /// </summary>
    public const float BossMinionFactor = 0.25f;

    bool _hasFled;
    float _fleeTimer;
    int _phase;

    public Unit Unit { get; }
    public BrainState State { get; private set; } = BrainState.Idle;
    /// Where the brain wants the wolf to go THIS tick (null → nowhere). Battle moves it.
    public Vec3? Destination { get; private set; }
    public int Phase => _phase;
    public MonsterBrain(Unit unit) => Unit = unit;

    public void Think(Battle b, float dt)
    {
        var u = Unit;
        // This is cleared every tick, so a dead or stunned unit, or one standing still to attack,
        // has no destination.
        Destination = null;
        if (u.IsDead || u.IsStunned) return;

        // ---- summons: owner first, the owner's victim second ----
        if (u.OwnerId != 0) { ThinkSummon(b); return; }

        var c = u.Creature;

        // ---- leashed home ----
        if (State == BrainState.Return)
        {
            Destination = u.Home;
            // It counts as home within one yard, measured on the ground plane only. Arrival
            // restores full health and forgets attackers, flight and phases, so the boss fights
            // its phases again.
            if (Vec3.DistanceXZ(u.Position, u.Home) < 1.0f)
            {
                State = BrainState.Idle; u.Hp = u.MaxHp; u.Attackers.Clear();
                _hasFled = false; _phase = 0;              // reset and the boss gets excited again
            }
            return;
        }

        // ---- mind has aggro ----
        var target = Valid(b, u.TargetId) ? b.Get(u.TargetId) : null;
        if (target == null)
        {
            u.TargetId = 0;
            // A new target is only picked when the current one is invalid. The nearest visible
            // living enemy inside the aggro radius wins.
            target = b.Units
                .Where(o => o.Team != u.Team && !o.IsDead && !o.IsStealthed
                            && Vec3.DistanceXZ(o.Position, u.Position) <= c.AggroRadius)
                .OrderBy(o => Vec3.DistanceXZ(o.Position, u.Position)).FirstOrDefault();
            if (target != null) { u.TargetId = target.Id; }
        }
        if (target == null) { State = BrainState.Idle; return; }

        // ---- beyond the leash: give up ----
        if (Vec3.DistanceXZ(u.Position, u.Home) > c.LeashRadius)
        { State = BrainState.Return; u.TargetId = 0; Destination = u.Home; return; }

        // ---- self-preservation ----
        if (State == BrainState.Flee)
        {
            _fleeTimer -= dt;
            var away = u.Position - target.Position; var alen = away.LengthXZ;
            // It runs six yards straight away from the target. If it stands on the target's spot,
            // there is no direction to use, so it heads home instead.
            Destination = alen > 0.01f ? u.Position + away * (6f / alen) : u.Home;
            if (_fleeTimer <= 0f) State = BrainState.Chase;
            return;
        }

        if (!_hasFled && c.Family == "humanoid" && u.HpFraction < FleeHpFraction)
        {
            _hasFled = true; _fleeTimer = FleeDuration; State = BrainState.Flee;
            return;
        }

        // ---- bosses: phases ----
        while (_phase < c.Phases.Count && u.HpFraction <= c.Phases[_phase].AtHp)
        {
            var ph = c.Phases[_phase++];
            if (!string.IsNullOrEmpty(ph.Say.De)) b.Yell(u, ph.Say.De);
            for (int k = 0; k < ph.Count && ph.Summon != null; k++)
            {
                // Summons are spread evenly on a circle. With a count of 4 they stand at 0°, 90°,
                // 180° and 270°, at a radius of 2.5 yards.
                double rad = Math.PI * 2 * k / Math.Max(1, ph.Count);
                var m = b.SpawnCreature(ph.Summon, u.Level,
                    u.Position + new Vec3((float)Math.Cos(rad) * 2.5f, 0,
                                          (float)Math.Sin(rad) * 2.5f),
                    u.Id, 0f);
                // Each summon aims at the boss's current target at once, rather than searching for
                // its own.
                m.TargetId = target.Id;            // join the party
                m.DamageFactor = BossMinionFactor;
                m.MaxHp *= BossMinionFactor; m.Hp = m.MaxHp;
            }
        }

        // ---- close enough to hit ----
        if (Vec3.DistanceXZ(u.Position, target.Position) <= c.Attack.Range)
        {
            State = BrainState.Attack;
            b.CreatureAttack(u.Id, target.Id);
        }
        else
        {
            State = BrainState.Chase;
            Destination = target.Position;
        }
    }

    /// Summons have no leash and no home: follow the owner, fight what the owner fights.
    void ThinkSummon(Battle b)
    {
        var u = Unit; var owner = b.Get(u.OwnerId);
        if (owner == null || owner.IsDead) { State = BrainState.Idle; return; }

        // A summon keeps its own target while that target is valid. Otherwise it takes the owner's
        // target, and failing that it searches.
        if (!Valid(b, u.TargetId)) u.TargetId = Valid(b, owner.TargetId) ? owner.TargetId : 0;
        if (u.TargetId == 0)
        {
            // The search is centred on the owner, not the summon, so a summon never picks fights
            // far from the one it guards.
            var t = b.Units.Where(o => o.Team != u.Team && !o.IsDead && !o.IsStealthed
                                       && Vec3.DistanceXZ(o.Position, owner.Position) <= u.Creature.AggroRadius)
                           .OrderBy(o => Vec3.DistanceXZ(o.Position, u.Position)).FirstOrDefault();
            if (t != null) u.TargetId = t.Id;
        }
        var target = b.Get(u.TargetId);
        if (target == null) { State = BrainState.Follow;
            // Inside three yards of the owner it stands still, which stops it jittering against
            // the owner.
            if (Vec3.DistanceXZ(u.Position, owner.Position) > 3f) Destination = owner.Position; return; }

        if (Vec3.DistanceXZ(u.Position, target.Position) <= u.Creature.Attack.Range)
        { State = BrainState.Attack; b.CreatureAttack(u.Id, target.Id); }
        else { State = BrainState.Chase; Destination = target.Position; }
    }

    /// <summary>A target stays valid while it exists, is alive, is hostile and is not stealthed.</summary>
    bool Valid(Battle b, int id) { var u = b.Get(id); return u != null && !u.IsDead && u.Team != Unit.Team && !u.IsStealthed; }
}
