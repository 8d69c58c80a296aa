namespace Drasatia.Sim;

/// <summary>Ein vorgeschlagenes Aussehen — ein Eintrag aus einem Katalog, mit einem Namen.</summary>
public sealed class AppearancePreset
{
    public LocText Name { get; }
    public Appearance Look { get; }
    public AppearancePreset(LocText name, Appearance look) { Name = name; Look = look; }
}

/// <summary>Eine Berufung: der Kernstat, die Geistesart und wie viele Lebenspunkte ihr Stufenwert hergibt.</summary>
public sealed class ClassDef
{
    public string Id { get; }
    public LocText Name { get; }
    public LocText Description { get; }
    public ResourceKind Resource { get; }
    public Attr Primary { get; }
    public Attr SpellAttr { get; }
    public float HpFactor { get; }
    /// <summary>Der Anzug der Berufung in Schichten.</summary>
    public IReadOnlyList<string> Gear { get; }
    public string MainHand { get; }
    public string OffHand { get; }
    /// <summary>Die Farben der Berufung, in Hex.</summary>
    public IReadOnlyDictionary<string, Rgb> Palette { get; }

    /// <summary>
    /// Only id is checked for null; a null gear list or palette becomes an empty one.
    /// </summary>
    public ClassDef(string id, LocText name, ResourceKind resource, Attr primary, Attr spellAttr, float hpFactor, LocText description = default, IReadOnlyList<string> gear = null, string mainHand = null, string offHand = null, IReadOnlyDictionary<string, Rgb> palette = null)
    {
        Gear = gear ?? Array.Empty<string>();
        MainHand = mainHand;
        OffHand = offHand;
        Palette = palette ?? new Dictionary<string, Rgb>();
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name;
        Description = description;
        Resource = resource;
        Primary = primary;
        SpellAttr = spellAttr;
        HpFactor = hpFactor;
    }

    /// <summary>Der Stat-Zuwachs der Berufung auf Stufe 1: fünf im Hauptstat und zwei in Ausdauer.</summary>
    public AttributeSet StartBonus => AttributeSet.Zero.Add(Primary, Rules.ClassPrimaryBonus).Add(Attr.Sta, Rules.ClassStaBonus);
}
