/*
 * Holds the loot data model: rarities, base item types, affixes, unique pieces and sets.
 * ItemCatalog bundles these lists and looks entries up by id, and ItemGenerator turns catalog
 * entries into Item instances. Roll picks a rarity by weight, or by id when one is given, then a
 * base type and a level. It then scales the base armor and damage by level and rarity budget, and
 * draws distinct affixes from the catalog. RollUnique builds an item from a UniqueDef's fixed
 * stats instead of random affixes. All Items draw their ids from one static counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Drasatia.Sim.Combat;

namespace Drasatia.Sim;

/// <summary>Eine Seltenheitsstufe für Gegenstände.</summary>
public sealed class RarityDef
{
    public string Id { get; }
    public LocText Name { get; }
    public Rgb Color { get; }
    /// <summary>Wie viele Prä-/Suffixe (insgesamt) zufällig dranhängen.</summary>
    public int MinAffixes { get; }
    public int MaxAffixes { get; }
    /// <summary>Skaliert die Grund-Rohwerte nach oben, je seltener desto stärker.</summary>
    public float Budget { get; }
    /// <summary>Gewicht beim Drop-Wurf.</summary>
    public float Weight { get; }

    public RarityDef(string id, LocText name, Rgb color, int min, int max, float budget, float weight)
    { Id = id; Name = name; Color = color; MinAffixes = min; MaxAffixes = max; Budget = budget; Weight = weight; }
}

/// <summary>
/// A base type gets armor only when ArmorMax is above 0, and a damage bonus only when DamagePctMax
/// is above 0, because ItemGenerator checks those maxima before rolling; a base with 0/0 for damage
/// never carries a damage bonus.
/// </summary>
public sealed class ItemBaseDef
{
    public string Id { get; }
    public LocText Name { get; }
    /// <summary>
    /// Art des Ausrüstungsplatzes ("head", "ring", "mainhand" …), siehe <see cref="Slots"/>.
    /// </summary>
    public string SlotKind { get; }
    /// <summary>Bereich für die Rüstung (skaliert mit Stufe und Budget).</summary>
    public float ArmorMin { get; }
    public float ArmorMax { get; }
    /// <summary>Bereich für den Prozent-Schadens-Bonus (z.B. Waffen).</summary>
    public float DamagePctMin { get; }
    public float DamagePctMax { get; }

    /// <summary>Optionale Darstellung, sonst null.</summary>
    public string? Visual { get; }

    /// <summary>Optionale Waffenart, sonst null.</summary>
    public string? Weapon { get; }

    /// <summary>Optionale eigene Farbe, sonst null.</summary>
    public Rgb? Color { get; }

    /// <summary>
    /// Values are stored unchecked; a slotKind that is not one of SlotKinds gives an empty Slots
    /// sequence, so such an item fits no equipment slot.
    /// </summary>
    public ItemBaseDef(string id, LocText name, string slotKind, float armorMin, float armorMax,
                       float dmgMin, float dmgMax, string? visual = null, string? weapon = null,
                       Rgb? color = null)
    {
        Id = id; Name = name; SlotKind = slotKind;
        ArmorMin = armorMin; ArmorMax = armorMax; DamagePctMin = dmgMin; DamagePctMax = dmgMax;
        Visual = visual; Weapon = weapon; Color = color;
    }

    /// <summary>Alle Ausrüstungsslots, in die dieser Typ passt.</summary>
    public IEnumerable<ItemSlot> Slots => SlotKind switch
    {
        "head" => new[] { ItemSlot.Head },
        "shoulders" => new[] { ItemSlot.Shoulders },
        "chest" => new[] { ItemSlot.Chest },
        "hands" => new[] { ItemSlot.Hands },
        "belt" => new[] { ItemSlot.Belt },
        "legs" => new[] { ItemSlot.Legs },
        "feet" => new[] { ItemSlot.Feet },
        "neck" => new[] { ItemSlot.Neck },
        "ring" => new[] { ItemSlot.Ring1, ItemSlot.Ring2 },
        "mainhand" => new[] { ItemSlot.MainHand },
        "offhand" => new[] { ItemSlot.OffHand },
        _ => Array.Empty<ItemSlot>(),
    };

    /// <summary>Alle bekannten Slot-Arten, passend zu <see cref="Slots"/>.</summary>
    public static readonly string[] SlotKinds =
        { "head", "shoulders", "chest", "hands", "belt", "legs", "feet", "neck", "ring", "mainhand", "offhand" };
}

/// <summary>
/// An affix's value at item level L with draw t is Lerp(Min, Max, t) + PerLevel·(L−1); for example
/// Min 2, Max 4, PerLevel 0.5, L 5, t 0.5 gives 3 + 2 = 5, before ItemGenerator rounds it.
/// </summary>
public sealed class AffixDef
{
    public string Id { get; }
    public LocText Name { get; }
    /// <summary>Prä- oder Suffix (egal für Gameplay, nur fürs Benennen).</summary>
    public bool IsPrefix { get; }
    public ItemStat Stat { get; }
    /// <summary>Grundbereich; je Stufe des Gegenstands kommt <see cref="PerLevel"/> hinzu.</summary>
    public float Min { get; }
    public float Max { get; }
    public float PerLevel { get; }

    public AffixDef(string id, LocText name, bool isPrefix, ItemStat stat, float min, float max, float perLevel)
    { Id = id; Name = name; IsPrefix = isPrefix; Stat = stat; Min = min; Max = max; PerLevel = perLevel; }
}

/// <summary>Bonus eines Sets ab einer bestimmten Anzahl getragener Stücke.</summary>
public sealed class SetBonusDef
{
    /// <summary>Benötigte Anzahl Stücke.</summary>
    public int Pieces { get; }
    public IReadOnlyList<(ItemStat Stat, float Value)> Stats { get; }
    public SetBonusDef(int pieces, IReadOnlyList<(ItemStat Stat, float Value)> stats) { Pieces = pieces; Stats = stats; }
}

public sealed class SetDef
{
    public string Id { get; }
    public LocText Name { get; }
    /// <summary>
    /// Starts empty and is not filled by the constructor; whatever builds the catalog must add the
    /// pieces.
    /// </summary>
    public List<UniqueDef> Pieces { get; } = new();
    public IReadOnlyList<SetBonusDef> Bonuses { get; }
    public SetDef(string id, LocText name, IReadOnlyList<SetBonusDef> bonuses)
    { Id = id; Name = name; Bonuses = bonuses; }
}

public sealed class UniqueDef
{
    public string Id { get; }
    public LocText Name { get; }
    public LocText Lore { get; }
    public ItemBaseDef Base { get; }
    /// <summary>Feste Eigenschaft(en), nicht gerollt: das, was dieses einzigartige Stück ausmacht.</summary>
    public IReadOnlyList<(ItemStat Stat, float Value)> Stats { get; }
    /// <summary>IDs der Kreaturen, die dieses Stück fallen lassen.</summary>
    public IReadOnlyList<string> DropsFrom { get; }
    public SetDef? Set { get; }

    /// <summary>
    /// When rolled, Stats become affixes only if the catalog has an affix for that stat; otherwise
    /// the stat is dropped from the item.
    /// </summary>
    public UniqueDef(string id, LocText name, LocText lore, ItemBaseDef b, IReadOnlyList<(ItemStat Stat, float Value)> stats, IReadOnlyList<string> dropsFrom, SetDef? set)
    { Id = id; Name = name; Lore = lore; Base = b; Stats = stats; DropsFrom = dropsFrom; Set = set; }
}

/// <summary>
/// Every lookup is a linear scan where the first matching id wins. An unknown id throws
/// KeyNotFoundException rather than returning null.
/// </summary>
public sealed class ItemCatalog
{
    /// <summary>Id der Seltenheitsstufe für einzigartige Gegenstände.</summary>
    public const string UniqueRarityId = "unique";

    public IReadOnlyList<RarityDef> Rarities { get; }
    public IReadOnlyList<ItemBaseDef> Bases { get; }
    public IReadOnlyList<AffixDef> Affixes { get; }
    public IReadOnlyList<UniqueDef> Uniques { get; }
    public IReadOnlyList<SetDef> Sets { get; }

    /// <summary>Die Seltenheitsstufe mit <see cref="UniqueRarityId"/>, oder <c>null</c>, wenn es sie nicht gibt.</summary>
    public RarityDef? UniqueRarity => Rarities.FirstOrDefault(r => r.Id == UniqueRarityId);

    public ItemCatalog(IReadOnlyList<RarityDef> rarities, IReadOnlyList<ItemBaseDef> bases,
                       IReadOnlyList<AffixDef> affixes, IReadOnlyList<UniqueDef>? uniques = null,
                       IReadOnlyList<SetDef>? sets = null)
    {
        Rarities = rarities; Bases = bases; Affixes = affixes;
        // Missing uniques or sets become empty arrays, so UniquesFrom, Unique and UniqueRarity can
        // run without null checks.
        Uniques = uniques ?? Array.Empty<UniqueDef>();
        Sets = sets ?? Array.Empty<SetDef>();
    }

    public UniqueDef Unique(string id) => Uniques.FirstOrDefault(u => u.Id == id)
        ?? throw new KeyNotFoundException($"Einzigartiges \"{id}\" gibt es nicht.");

    /// <summary>
    /// Lazy: the filter runs each time the result is enumerated.
    /// </summary>
    public IEnumerable<UniqueDef> UniquesFrom(string creatureId) => Uniques.Where(u => u.DropsFrom.Contains(creatureId));

    public RarityDef Rarity(string id) => Rarities.FirstOrDefault(r => r.Id == id)
        ?? throw new KeyNotFoundException($"Rarität \"{id}\" gibt es nicht.");

    public ItemBaseDef Base(string id) => Bases.FirstOrDefault(b => b.Id == id)
        ?? throw new KeyNotFoundException($"Gegenstand \"{id}\" gibt es nicht.");

    public AffixDef Affix(string id) => Affixes.FirstOrDefault(a => a.Id == id)
        ?? throw new KeyNotFoundException($"Affix \"{id}\" gibt es nicht.");

    /// <summary>
    /// Has no bases or rarities, so ItemGenerator.Roll throws InvalidOperationException on it.
    /// </summary>
    public static readonly ItemCatalog Empty = new(
        Array.Empty<RarityDef>(), Array.Empty<ItemBaseDef>(), Array.Empty<AffixDef>(), null, null);
}

/// <summary>Ein erzeugter Gegenstand.</summary>
public sealed class Item
{
    /// <summary>
    /// Shared by every Item; Interlocked.Increment returns the incremented value, so ids start at 2
    /// and stay distinct even when items are created on several threads.
    /// </summary>
    static long _next = 1;
    public long Id { get; }
    public ItemBaseDef Base { get; }
    public RarityDef Rarity { get; }
    public int Level { get; }
    /// <summary>Rohwerte ohne Affixe.</summary>
    public float Armor { get; }
    public float DamagePct { get; }
    public IReadOnlyList<(AffixDef Affix, float Value)> Affixes { get; }

    /// <summary>Das zugrunde liegende einzigartige Stück, falls vorhanden.</summary>
    public UniqueDef? Unique { get; }
    public SetDef? Set => Unique?.Set;

    public Item(ItemBaseDef b, RarityDef rarity, int level, float armor, float damagePct, IReadOnlyList<(AffixDef, float)> affixes, UniqueDef? unique = null)
    { Unique = unique; Id = Interlocked.Increment(ref _next); Base = b; Rarity = rarity; Level = level; Armor = armor; DamagePct = damagePct; Affixes = affixes ?? Array.Empty<(AffixDef, float)>(); }

    /// <summary>Name des Einzigartigen, sonst Grundart plus erstes Suffix (falls vorhanden).</summary>
    public string Name
    {
        get
        {
            if (Unique is not null) return Unique.Name.De;
            // With no suffix, FirstOrDefault yields a default tuple whose Affix is null; prefixes
            // never appear in the name.
            var suf = Affixes.FirstOrDefault(a => !a.Affix.IsPrefix).Affix;
            if (suf is null) return Base.Name.De;
            return $"{Base.Name.De} {suf.Name.De}";
        }
    }

    /// <summary>
    /// Only Armor and DamagePct have a base value; every affix with the same stat is added on top,
    /// e.g. armor 20 plus armor affixes 3 and 4 gives 27.
    /// </summary>
    public float Stat(ItemStat s)
    {
        float v = s switch
        {
            ItemStat.Armor => Armor,
            ItemStat.DamagePct => DamagePct,
            _ => 0f,
        };
        foreach (var (a, val) in Affixes) if (a.Stat == s) v += val;
        return v;
    }

    /// <summary>Attribut-Werte des Gegenstands als <see cref="AttributeSet"/>.</summary>
    public AttributeSet Attributes => new(
        (int)Stat(ItemStat.Str), (int)Stat(ItemStat.Sta), (int)Stat(ItemStat.Agi),
        (int)Stat(ItemStat.Dex), (int)Stat(ItemStat.Int), (int)Stat(ItemStat.Wis));

    /// <summary>
    /// Example: armor 30, damage 5, no MaxHp, crit 0.02 and an attribute Sum of 4 score 30 + 10 + 8
    /// + 8 = 56; attribute values are truncated to int before summing.
    /// </summary>
    public float Score =>
        Stat(ItemStat.Armor) + Stat(ItemStat.DamagePct) * 2 + Stat(ItemStat.MaxHp) * 0.4f + Stat(ItemStat.CritChance) * 400 + Attributes.Sum * 2;
}

public static class ItemGenerator
{
    /// <summary>Zufällig erzeugen: Art + Seltenheitsstufe + passende Eigenschaftenzahl.</summary>
    public static Item Roll(ItemCatalog cat, int level, IRandom rng, string? baseId = null, string? rarityId = null)
    {
        // Checked first because both the weighted pick and the base index below need non-empty
        // lists.
        if (cat.Bases.Count == 0 || cat.Rarities.Count == 0)
            throw new InvalidOperationException("Keine Beute-Daten geladen");
        // An explicit id skips the weighted roll, and an unknown id throws from the catalog.
        var rarity = rarityId is not null ? cat.Rarity(rarityId) : Weighted(cat.Rarities, rng);
        // The modulo keeps the index inside the list even if the draw times Count reaches Count.
        var b = baseId is not null ? cat.Base(baseId) : cat.Bases[(int)(rng.Next() * cat.Bases.Count) % cat.Bases.Count];
        // The level moves by Math.Round(t·4−2), i.e. −2 to +2, then is clamped to 1..LevelCap;
        // level 10 with t 0.8 gives 10 + 1 = 11.
        int lvl = Math.Max(1, Math.Min(Rules.LevelCap, level + (int)Math.Round(rng.Next() * 4 - 2)));
        // Raw values grow 12% per level above 1, e.g. level 6 gives 1.6.
        float rawMul = 1f + 0.12f * (lvl - 1);
        // Example: ArmorMin 10, ArmorMax 20, t 0.5, level 6 and budget 1.5 give 15 · 1.6 · 1.5 =
        // 36. Armor is rounded to a whole number, while the damage bonus keeps one decimal.
        float armor = b.ArmorMax > 0 ? (float)Math.Round(Lerp(b.ArmorMin, b.ArmorMax, rng.Next()) * rawMul * rarity.Budget) : 0;
        float dmg = b.DamagePctMax > 0 ? (float)Math.Round(Lerp(b.DamagePctMin, b.DamagePctMax, rng.Next()) * rawMul * rarity.Budget, 1) : 0;
        // For draw t the count is MinAffixes + (int)(t·(MaxAffixes−MinAffixes+1)); Min 1, Max 3, t
        // 0.7 gives 1 + 2 = 3.
        int affixCount = rarity.MinAffixes + (int)(rng.Next() * (rarity.MaxAffixes - rarity.MinAffixes + 1));
        // A copy, so removing picked affixes leaves the catalog alone; each affix appears at most
        // once per item, and the loop ends early once the copy is empty.
        var pool = cat.Affixes.ToList();
        var affixes = new List<(AffixDef, float)>();
        for (int i = 0; i < affixCount && pool.Count > 0; i++)
        {
            var a = pool[(int)(rng.Next() * pool.Count) % pool.Count];
            pool.Remove(a);
            float v = Lerp(a.Min, a.Max, rng.Next()) + a.PerLevel * (lvl - 1);
            // CritChance keeps four decimals. Stats ordered at or before Wis in ItemStat become
            // whole numbers of at least 1. All other stats keep one decimal.
            v = a.Stat == ItemStat.CritChance ? (float)Math.Round(v, 4) : a.Stat <= ItemStat.Wis ? (float)Math.Max(1d, Math.Round(v)) : (float)Math.Round(v, 1);
            affixes.Add((a, v));
        }
        return new Item(b, rarity, lvl, armor, dmg, affixes);
    }

    /// <summary>Erzeugt einen bestimmten Einzigartigen als Gegenstand (Seltenheitsstufe mit <c>UniqueRarityId</c>, sonst die letzte).</summary>
    public static Item RollUnique(ItemCatalog cat, UniqueDef u, int level, IRandom rng)
    {
        // Uses the rarity whose id is "unique", else the last rarity in the list.
        var rarity = cat.UniqueRarity ?? cat.Rarities[cat.Rarities.Count - 1];
        var b = u.Base;
        // Unlike Roll, the requested level is only clamped, with no random shift.
        int lvl = Math.Max(1, Math.Min(Rules.LevelCap, level));
        float rawMul = 1f + 0.12f * (lvl - 1);
        float armor = b.ArmorMax > 0 ? (float)Math.Round(Lerp(b.ArmorMin, b.ArmorMax, rng.Next()) * rawMul * rarity.Budget) : 0;
        float dmg = b.DamagePctMax > 0 ? (float)Math.Round(Lerp(b.DamagePctMin, b.DamagePctMax, rng.Next()) * rawMul * rarity.Budget, 1) : 0;
        var affixes = new List<(AffixDef, float)>();
        foreach (var (stat, v) in u.Stats)
        {
            // Each fixed stat attaches to the first affix with the same stat, so that affix
            // supplies the item's affix entry. The value stays as listed, with no PerLevel
            // scaling.
            var a = cat.Affixes.FirstOrDefault(x => x.Stat == stat);
            if (a is not null) affixes.Add((a, v));
        }
        return new Item(b, rarity, lvl, armor, dmg, affixes, u);
    }

    /// <summary>
    /// Walks a cumulative sum: with weights 60, 30 and 10, a pick of 75 passes the first (75−60 =
    /// 15) and stops at the second (15−30 &lt; 0). The last entry covers a pick that never drops
    /// below zero.
    /// </summary>
    static RarityDef Weighted(IReadOnlyList<RarityDef> list, IRandom rng)
    {
        float total = list.Sum(r => r.Weight);
        float pick = rng.Next() * total;
        foreach (var r in list)
        {
            pick -= r.Weight;
            if (pick < 0) return r;
        }
        return list[list.Count - 1];
    }

    /// <summary>
    /// Linear interpolation: t 0 gives a and t 1 gives b.
    /// </summary>
    static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
