using System;
using System.Collections.Generic;
using System.Linq;
using Drasatia.Sim.Combat;

namespace Drasatia.Sim;

/// <summary>
/// Feste Händler-Ausstellung — welche Warengruppen ein Laden führt, ist wählbar: wer Kopfschmuck
/// will, schaut nicht die Waffen an.
/// </summary>
public sealed class VendorStock
{
    /// <summary>Ausgestellte Stücke je Laden — nicht endlos, sonst ist nichts herausgehoben.</summary>
    public const int Size = 8;

    /// <summary>Rücknahme behält die letzten sechs Stücke — kein Dauerhandel mit demselben Beutel.</summary>
    public const int BuybackSize = 6;

    private readonly List<Item> _items = new();
    private readonly List<Item> _buyback = new();

    public IReadOnlyList<Item> Items => _items;
    public IReadOnlyList<Item> Buyback => _buyback;

    /// <summary>Die Stufe, für die ausgelegt wurde.</summary>
    public int Level { get; private set; }

    /// <summary>Legt ein frisches Regal aus: nur einfache Stücke, Art aus dem Vorrat, Stufe des Ortes.</summary>
    public static VendorStock Roll(ItemCatalog cat, int level, IRandom rng,
        IReadOnlyList<VendorGoods>? goods = null)
    {
        // Each shelf is rolled independently: rarity comes only from rarities with at most one
        // affix, a positive weight and an id other than "unique"; if none qualify, null is passed
        // as the rarity.
        var s = new VendorStock { Level = level };
        var commons = cat.Rarities.Where(r => r.MaxAffixes <= 1 && r.Weight > 0 && r.Id != ItemCatalog.UniqueRarityId).Select(r => r.Id).ToList();
        // A null or empty goods list means no filter, so every base is eligible; if no base
        // matches, the shelf stays empty.
        var bases = cat.Bases.Where(b => goods is null || goods.Count == 0 || goods.Contains(GoodsOf(b))).Select(b => b.Id).ToList();
        for (int n = 0; n < Size && bases.Count > 0; n++)
        {
            // The modulo keeps the index in range even if Next() returns exactly 1.0, which would
            // otherwise index one past the end.
            string? rarity = commons.Count > 0 ? commons[(int)(rng.Next() * commons.Count) % commons.Count] : null;
            string baseId = bases[(int)(rng.Next() * bases.Count) % bases.Count];
            s._items.Add(ItemGenerator.Roll(cat, level, rng, baseId, rarity));
        }
        return s;
    }

    /// <summary>Der Vorrats-Verband eines Grundstücks — Waffengang (Hand oder Schild), Schmuck, sonst Rüstung.</summary>
    public static VendorGoods GoodsOf(ItemBaseDef b)
    {
        var slots = b.Slots;
        // Order matters: a base that fits a hand slot counts as a weapon even if it also fits
        // jewelry slots.
        if (slots.Contains(ItemSlot.MainHand) || slots.Contains(ItemSlot.OffHand))
            return VendorGoods.Weapons;
        if (slots.Contains(ItemSlot.Neck) || slots.Contains(ItemSlot.Ring1) || slots.Contains(ItemSlot.Ring2))
            return VendorGoods.Jewelry;
        return VendorGoods.Armor;
    }

    public enum Result { Ok, NotEnoughGold, BagFull, Unknown }

    public Result Buy(CharacterSheet sheet, Item item)
    {
        // A buyback item is bought back at its sell price, so selling and rebuying costs the
        // player nothing.
        bool fromBuyback = _buyback.Contains(item);
        if (!fromBuyback && !_items.Contains(item)) return Result.Unknown;
        long price = fromBuyback ? Pricing.SellPrice(item) : Pricing.BuyPrice(item);
        if (sheet.Gear.Gold < price) return Result.NotEnoughGold;
        // Gold and bag space are both checked before anything changes, so a refusal leaves gold,
        // bag and shelves untouched.
        if (sheet.Gear.BagFull) return Result.BagFull;
        sheet.Gear.SpendGold(price);
        sheet.Gear.AddToBag(item);
        if (fromBuyback) _buyback.Remove(item); else _items.Remove(item);
        return Result.Ok;
    }

    public Result Sell(CharacterSheet sheet, Item item)
    {
        if (!sheet.Gear.Bag.Contains(item)) return Result.Unknown;
        sheet.Gear.Drop(item);
        sheet.Gear.AddGold(Pricing.SellPrice(item));
        // Newest sale goes to the front; when the list exceeds six, the oldest entry at the end is
        // dropped for good.
        _buyback.Insert(0, item);
        if (_buyback.Count > BuybackSize) _buyback.RemoveAt(_buyback.Count - 1);
        return Result.Ok;
    }

}

/// <summary>Ein Wegstein: ein Rastort in einer Szene, den man aufsuchen kann.</summary>
public sealed class WaystoneDef
{
    public string Id { get; }
    public LocText Name { get; }
    public string Scene { get; }
    /// <summary>Deterministische Spawn-Kennung — Server und Client benennen denselben Stein.</summary>
    public string SpawnId => "ws_" + Id;
    public WaystoneDef(string id, LocText name, string scene)
    {
        Id = id;
        Name = name;
        Scene = scene ?? throw new ArgumentNullException(nameof(scene));
    }
}

public static class Travel
{
    /// <summary>Fahrt zwischen bekannten Steinen kostet — verbindet Gold mit der Erkundung.</summary>
    public static long Cost(int level) => 1 + Math.Max(1, level) / 2;

    /// <summary>Ergebnis der Vorab-Prüfung; abgebucht wird dabei nichts.</summary>
    public enum Result { Ok, Unknown, NotDiscovered, SameStone, NotEnoughGold, InCombat }

    public static Result CanTravel(ContentDb db, System.Collections.Generic.ICollection<string> discovered,
        string fromId, string toId, CharacterSheet sheet)
    {
        // The checks run in a fixed order, so an unknown target reports Unknown before
        // NotDiscovered, and the gold check comes last.
        if (!db.TryWaystone(toId, out _)) return Result.Unknown;
        if (!discovered.Contains(toId)) return Result.NotDiscovered;
        if (toId == fromId) return Result.SameStone;
        if (sheet.Gear.Gold < Cost(sheet.Level)) return Result.NotEnoughGold;
        return Result.Ok;
    }
}
