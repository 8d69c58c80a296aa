namespace Drasatia.Sim;

/// <summary>
/// Verstärkte Gegner (Elite/Champion): Wahrscheinlichkeiten, Faktoren für HP, Schaden
/// und EP, zusätzliche Beute-Seltenheit und Namen der Eigenschaften.
/// </summary>
public static class Elites
{
    public const float EliteChance = 0.08f;
    public const float ChampionChance = 0.02f;

    /// <summary>
    /// The elite factors only rise with rank. Normal always stays at 1.
    /// </summary>
    public static float HpFactor(EliteRank r) => r == EliteRank.Champion ? 2.8f : r == EliteRank.Elite ? 1.8f : 1f;
    public static float DamageFactor(EliteRank r) => r == EliteRank.Champion ? 1.3f : r == EliteRank.Elite ? 1.15f : 1f;
    /// <summary>Mehr EP für verstärkte Gegner.</summary>
    public static float XpFactor(EliteRank r) => r == EliteRank.Champion ? 3f : r == EliteRank.Elite ? 1.8f : 1f;

    /// <summary>
    /// Welche Seltenheitsstufe ein verstärkter Gegner zusätzlich zur normalen Tabelle
    /// fallen lässt, oder null für normale Gegner.
    /// </summary>
    public static string? LootRarity(EliteRank r) => r == EliteRank.Champion ? "rare" : r == EliteRank.Elite ? "magic" : null;

    public static string TraitName(EliteTrait t) => t switch
    {
        EliteTrait.Swift => "Flinker", EliteTrait.Tough => "Zäher",
        EliteTrait.Frenzied => "Rasender", EliteTrait.Mighty => "Mächtiger", _ => ""
    };

    /// <summary>
    /// Rollt deterministisch aus zwei Zufallszahlen: r1 für die Stufe, r2 für die
    /// Eigenschaft (nur bei Champions).
    /// </summary>
    public static (EliteRank Rank, EliteTrait Trait) Roll(float r1, float r2)
    {
        // r1 < 0.02 gives Champion, 0.02 <= r1 < 0.10 gives Elite, and everything else is Normal.
        if (r1 < ChampionChance)
        {
            // The modulo binds before the addition, so the value is 1 + 0..3. For example, r2 =
            // 0.6 gives 1 + 2 = 3, and r2 = 1.0 wraps to 1 instead of 5.
            var t = (EliteTrait)(1 + (int)(r2 * 4) % 4); // Swift..Mighty
            return (EliteRank.Champion, t);
        }
        if (r1 < ChampionChance + EliteChance)
            return (EliteRank.Elite, EliteTrait.None);
        return (EliteRank.Normal, EliteTrait.None);
    }
}
