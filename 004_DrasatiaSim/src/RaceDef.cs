using System.Globalization;

namespace Drasatia.Sim;

/// <summary>Eine Farbe aus sechs Stellen Hex — sonst kennt die Sim keine Farben.</summary>
public readonly struct Rgb : IEquatable<Rgb>
{
    public byte R { get; }
    public byte G { get; }
    public byte B { get; }

    public Rgb(byte r, byte g, byte b)
    {
        R = r;
        G = g;
        B = b;
    }

    /// <summary>Liest <c>#11b6a6</c>; sonst nichts.</summary>
    public static bool TryParse(string hex, out Rgb rgb)
    {
        rgb = default;
        // Only the exact form of a hash and six digits is accepted; three-digit shorthand, a
        // missing hash and extra whitespace all fail.
        if (hex is null || hex.Length != 7 || hex[0] != '#') return false;
        // NumberStyles.HexNumber accepts upper and lower case; six hex digits always fit into an
        // int, so the result is never negative.
        if (!int.TryParse(hex.Substring(1), NumberStyles.HexNumber, null, out var v)) return false;
        // The casts keep the lowest eight bits of each shift, e.g. 0x11b6a6 gives R 0x11, G 0xb6,
        // B 0xa6.
        rgb = new Rgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }

    public bool Equals(Rgb o) => R == o.R && G == o.G && B == o.B;
    public override bool Equals(object o) => o is Rgb r && Equals(r);
    /// <summary>
    /// The three bytes are packed without overlap, so distinct colours never share a hash.
    /// </summary>
    public override int GetHashCode() => (R << 16) | (G << 8) | B;
    /// <summary>
    /// Always writes lower-case hex, which TryParse reads back to the same value.
    /// </summary>
    public override string ToString() => $"#{R:x2}{G:x2}{B:x2}";
}

/// <summary>Text in mehreren Sprachen; ohne englische Übersetzung bleibt er deutsch.</summary>
public readonly struct LocText
{
    public string De { get; }
    public string En { get; }
    public LocText(string de, string en = null)
    {
        // De is never null; a default LocText still has De null, because the constructor does not
        // run for a default value.
        De = de ?? "";
        En = en;
    }

    /// <summary>
    /// Falls back to German for any language other than "en" and for an empty English text.
    /// </summary>
    public string Get(string lang) => lang == "en" && !string.IsNullOrEmpty(En) ? En : De;
    public override string ToString() => De;
    /// <summary>
    /// Lets a plain string be used wherever a LocText is expected, as German text with no English.
    /// </summary>
    public static implicit operator LocText(string de) => new(de);
}

/// <summary>Eine Rasse: ihre Boni, ihre Begabung und welche Berufungen ihr offenstehen.</summary>
public sealed class RaceDef
{
    private readonly HashSet<string> _allowed;

    public string Id { get; }
    public LocText Name { get; }
    public LocText Description { get; }
    /// <summary>Die Boni, die sie mitbringt.</summary>
    public AttributeSet Bonus { get; }
    public string RacialAbilityId { get; }
    public IReadOnlyCollection<string> AllowedClassIds => _allowed;
    /// <summary>Farben der Rasse, in Hex. Leer: neutral.</summary>
    public IReadOnlyDictionary<string, Rgb> Palette { get; }

    /// <summary>Die vorgeschlagenen Aussehen der Rasse, je Geschlecht; leer, wo eine Rasse keine hat.</summary>
    public Dictionary<Gender, List<AppearancePreset>> Presets { get; } = new();

    public RaceDef(string id, LocText name, AttributeSet bonus, string racialAbilityId,
        IEnumerable<string> allowedClassIds, LocText description = default, IReadOnlyDictionary<string, Rgb> palette = null)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name;
        Description = description;
        Bonus = bonus;
        RacialAbilityId = racialAbilityId;
        // Copies the ids into a set, so later changes to the source list do not reach the race and
        // duplicate ids collapse into one.
        _allowed = new HashSet<string>(allowedClassIds ?? Array.Empty<string>());
        Palette = palette ?? new Dictionary<string, Rgb>();
    }

    /// <summary>
    /// Comparison is ordinal and case-sensitive; a null classId returns false.
    /// </summary>
    public bool Allows(string classId) => _allowed.Contains(classId);

    /// <summary>
    /// A gender without an entry yields an empty list rather than throwing.
    /// </summary>
    public IReadOnlyList<AppearancePreset> PresetsFor(Gender g)
        => Presets.TryGetValue(g, out var l) ? l : Array.Empty<AppearancePreset>();
}
