using System;

namespace Drasatia.Sim;

/// <summary>Vendor prices: level, rarity and affix count set what an item costs; selling it back returns a fraction.</summary>
public static class Pricing
{
    public const float SellFactor = 0.25f;

    public static long BuyPrice(Item item)
    {
        double levelBase = 8.0 + 4.0 * item.Level;
        // Rarity dominates the price. Level 10, a budget of 2 and 2 affixes give 48 * 4.59 * 1.36,
        // about 300.
        double rarityFactor = Math.Pow(item.Rarity.Budget, 2.2);
        double affixFactor = 1.0 + 0.18 * item.Affixes.Count;
        return Math.Max(1L, (long)Math.Round(levelBase * rarityFactor * affixFactor));
    }

    public static long SellPrice(Item item) =>
        Math.Max(1L, (long)Math.Round(BuyPrice(item) * SellFactor));
}
