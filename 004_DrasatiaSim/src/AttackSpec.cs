namespace Drasatia.Sim;

/// <summary>Schaden, den ein Geschöpf austeilt: ein Wurfwert, der mit der Stufe steigt.</summary>
public sealed class AttackSpec
{
    public float Min { get; }
    public float Max { get; }
    /// <summary>Zusatzschaden je Stufe über der ersten.</summary>
    public float PerLevel { get; }
    /// <summary>Sekunden zwischen zwei Hieben.</summary>
    public float Interval { get; }
    /// <summary>Reichweite in Zellen — über 4 ist es ein Fernkämpfer.</summary>
    public float Range { get; }
    /// <summary>Die Schule des Schadens: eine Frage des Widerstands, nicht der Rüstung.</summary>
    public School School { get; }
    /// <summary>Fluggeschwindigkeit des Geschosses eines Fernkämpfers; 0 für Nahkampf.</summary>
    public float ProjectileSpeed { get; }

    /// <summary>
    /// The argument order puts projectile last; swapping range and interval compiles silently,
    /// since both are floats.
    /// </summary>
    public AttackSpec(float min, float max, float perLevel, float interval, float range, School school, float projectile)
    {
        Min = min;
        Max = max;
        PerLevel = perLevel;
        Interval = interval;
        Range = range;
        School = school;
        ProjectileSpeed = projectile;
    }

    /// <summary>
    /// The threshold is strict: a range of exactly 4 is still melee.
    /// </summary>
    public bool IsRanged => Range > 4;
}
