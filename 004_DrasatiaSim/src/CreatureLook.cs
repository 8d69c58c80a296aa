/*
 * Holds how a creature is drawn: race, gender, optional skin colour, layered gear, a palette, a
 * weapon, five animation clip names, a scale and a model name. The constructor only stores these
 * values, replacing null gear or palette with empty ones.
 */
namespace Drasatia.Sim;

/// <summary>Wie ein Geschöpf aussieht — ein Wesen, kein Bildchen.</summary>
public sealed class CreatureLook
{
    public string Race { get; }
    public Gender Gender { get; }
    /// <summary>Hautfarbe; <c>null</c> bei Wesen, die keine Haut haben.</summary>
    public Rgb? Skin { get; }
    /// <summary>Die sichtbare Ausrüstung in Schichten.</summary>
    public IReadOnlyList<string> Gear { get; }
    public IReadOnlyDictionary<string, Rgb> Palette { get; }
    public string Weapon { get; }

    public string IdleClip { get; }
    public string MoveClip { get; }
    public string AttackClip { get; }
    public string HitClip { get; }
    public string DeathClip { get; }
    /// <summary>
    /// Yields the five clip names in the fixed order idle, move, attack, hit, death, reading the
    /// properties again on each enumeration. Null names are yielded as they are.
    /// </summary>
    public IEnumerable<string> Clips { get { yield return IdleClip; yield return MoveClip; yield return AttackClip; yield return HitClip; yield return DeathClip; } }

    /// <summary>Skala des Wesens; 1 ist die gewöhnliche Größe.</summary>
    public float Scale { get; }
    public string Model { get; }

    public CreatureLook(string race, Gender gender, Rgb? skin, IReadOnlyList<string> gear,
        IReadOnlyDictionary<string, Rgb> palette, string weapon, string idle, string move, string attack,
        string hit, string death, float scale = 1.0f, string model = null)
    {
        // Scale defaults to 1 and model to null when the caller omits them.
        Scale = scale;
        Model = model;
        Race = race;
        Gender = gender;
        Skin = skin;
        Gear = gear ?? System.Array.Empty<string>();
        Palette = palette ?? new Dictionary<string, Rgb>();
        Weapon = weapon;
        IdleClip = idle;
        MoveClip = move;
        AttackClip = attack;
        HitClip = hit;
        DeathClip = death;
    }
}
