namespace Drasatia.Sim;

/// <summary>
/// Eine Art Geschöpf, festgehalten als Tabelle.
/// </summary>
public sealed class CreatureDef
{
    public string Id { get; }
    public LocText Name { get; }
    public LocText Description { get; }
    /// <summary>Die Gattung; <c>null</c> für Wesen, die keine haben.</summary>
    public string Family { get; }
    public int MinLevel { get; }
    public int MaxLevel { get; }
    /// <summary>Lebenspunkte auf der ersten Stufe; je Stufe kommt <see cref="HpPerLevel"/> dazu.</summary>
    public int Hp { get; }
    public int HpPerLevel { get; }
    /// <summary>Rüstung — wie sie den Schaden der Waffen mindert.</summary>
    public int Armor { get; }
    public AttackSpec Attack { get; }
    /// <summary>Bewegung in Zellen je Sekunde.</summary>
    public float Speed { get; }
    /// <summary>Wie weit es einen sieht — 0 für ein Geschöpf, das nie angreift.</summary>
    public float AggroRadius { get; }
    /// <summary>Wie weit man laufen muss, ehe es umkehrt.</summary>
    public float LeashRadius { get; }
    /// <summary>Faktor auf die Erfahrung, die das Gegenüber gewinnt.</summary>
    public float XpFactor { get; }
    public CreatureLook Look { get; }
    /// <summary>Die Stände des Bosskampfs; leer bei einem Geschöpf, das kein Boss ist.</summary>
    public IReadOnlyList<BossPhase> Phases { get; }

    /// <summary>
    /// A creature counts as a boss exactly when it has at least one phase, so an empty phase list
    /// turns a boss into an ordinary creature.
    /// </summary>
    public bool IsBoss => Phases.Count > 0;

    public CreatureDef(string id, LocText name, LocText description, string family,
        int minLevel, int maxLevel, int hp, int hpPerLevel, int armor, AttackSpec attack,
        float speed, float aggroRadius, float leashRadius, float xpFactor, CreatureLook look,
        IReadOnlyList<BossPhase> phases = null)
    {
        Id = id;
        Name = name;
        Description = description;
        Family = family;
        MinLevel = minLevel;
        MaxLevel = maxLevel;
        Hp = hp;
        HpPerLevel = hpPerLevel;
        Armor = armor;
        Attack = attack;
        Speed = speed;
        AggroRadius = aggroRadius;
        LeashRadius = leashRadius;
        XpFactor = xpFactor;
        Look = look;
        // Phases is never null, which keeps IsBoss from throwing.
        Phases = phases ?? System.Array.Empty<BossPhase>();
    }

    /// <summary>Die Lebenspunkte auf der gegebenen Stufe.</summary>
    public int MaxHpAt(int level) => Hp + HpPerLevel * (level - 1);
}

/// <summary>Ein Stand des Bosskampfs.</summary>
public sealed class BossPhase
{
    /// <summary>Unter diesem Anteil an Lebenspunkten tritt der Stand ein.</summary>
    public float AtHp { get; }
    /// <summary>Welche Gefährten der Anführer beschwört.</summary>
    public string Summon { get; }
    public int Count { get; }
    /// <summary>Was er dazu ruft.</summary>
    public LocText Say { get; }

    /// <summary>
    /// AtHp is a fraction of the maximum life, e.g. 0.5 for half, not an absolute number of points.
    /// </summary>
    public BossPhase(float atHp, string summon, int count, LocText say)
    {
        AtHp = atHp;
        Summon = summon;
        Count = count;
        Say = say;
    }
}
