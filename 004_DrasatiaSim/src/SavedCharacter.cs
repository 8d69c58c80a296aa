using System;
using System.Collections.Generic;

namespace Drasatia.Sim;

/// <summary>
/// A saved character: who you are, what you're wearing and carrying, where you stand, and how you look.
/// </summary>
public sealed class SavedCharacter
{
    public CharacterSheet Sheet { get; }
    public Appearance Appearance { get; }
    /// <summary>
    /// Free-form scene name; null when no scene was recorded.
    /// </summary>
    public string? Scene { get; set; }
    public float PosX { get; set; }
    public float PosY { get; set; }
    public float PosZ { get; set; }
    public DateTime SavedAtUtc { get; set; }

    /// <summary>The action bar, as ids of assigned commands.</summary>
    public List<string> Hotbar { get; } = new();

    /// <summary>Where the quest log stood - so a character carries their errands home too.</summary>
    public List<QuestRecord> Quests { get; } = new();

    public HashSet<string> Waystones { get; } = new();

    /// <summary>
    /// Sheet is required. Appearance may be a default value.
    /// </summary>
    public SavedCharacter(CharacterSheet sheet, Appearance appearance)
    {
        Sheet = sheet ?? throw new ArgumentNullException(nameof(sheet));
        Appearance = appearance;
    }
}
