using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasatia.Sim;

/// <summary>
/// Equipment plus inventory. Equipment is a map from slot to item (at most one per slot);
/// the bag is anything carried.
/// </summary>
public sealed class Gear
{
    public const int BagSize = 30;
    public const int BankSize = 40;

    /// <summary>Signalled after any change effecting what's worn/carried.</summary>
    public event Action? Changed;
    /// <summary>
    /// Adds nothing and returns false once the bag holds BagSize items; the caller keeps the item.
    /// </summary>
    public bool AddToBag(Item item)
    {
        if (item is null || BagFull) return false;
        _bag.Add(item);
        Changed?.Invoke();
        return true;
    }

    private readonly Dictionary<ItemSlot, Item> _equipped = new();
    private readonly List<Item> _bag = new();
    private readonly List<Item> _bank = new();
    /// <summary>Gold carried - the spendable wallet.</summary>
    public long Gold { get; internal set; }
    public void AddGold(long amount)
    {
        // Negative amounts are clamped to zero, so this can never lower the wallet; use SpendGold
        // to take gold away.
        Gold += Math.Max(0, amount);
        Changed?.Invoke();
    }

    public bool SpendGold(long amount)
    {
        // Fails without a change signal on a negative amount or insufficient gold, so Gold never
        // goes below zero through this path.
        if (amount < 0 || Gold < amount) return false;
        Gold -= amount;
        Changed?.Invoke();
        return true;
    }

    public IReadOnlyDictionary<ItemSlot, Item> Equipped => _equipped;
    public IReadOnlyList<Item> Bag => _bag;
    /// <summary>Items stashed at a bank. Deposits cost nothing; withdrawing also doesn't.</summary>
    public IReadOnlyList<Item> Bank => _bank;
    public bool BagFull => _bag.Count >= BagSize;
    public bool BankFull => _bank.Count >= BankSize;

    public bool Deposit(Item item)
    {
        // The item must actually be in the bag; removal happens inside the check, so a full bank
        // is tested first and leaves the bag untouched.
        if (item is null || BankFull || !_bag.Remove(item)) return false;
        _bank.Add(item);
        Changed?.Invoke();
        return true;
    }

    public bool Withdraw(Item item)
    {
        // Mirror of Deposit: a full bag is checked before the bank removal, so a failed withdraw
        // loses nothing.
        if (item is null || BagFull || !_bank.Remove(item)) return false;
        _bag.Add(item);
        Changed?.Invoke();
        return true;
    }

    /// <summary>Put an item back in the bank without a change signal.</summary>
    public bool RestoreBank(Item item)
    {
        // Skips the bag and the Changed event, which suits rebuilding the bank from a save without
        // firing listeners per item.
        if (item is null || BankFull) return false;
        _bank.Add(item);
        return true;
    }

    /// <summary>Put an item from the bag into whichever slot it wears to, swapping out what was there.</summary>
    public bool Equip(Item item)
    {
        if (item is null || !_bag.Contains(item)) return false;
        var slots = item.Base.Slots.ToList();
        if (slots.Count == 0) return false;
        // Prefers the first free slot the item wears to. If none is free, FirstOrDefault yields
        // the enum default, which the next line rejects.
        var target = slots.FirstOrDefault(s => !_equipped.ContainsKey(s));
        // Falls back to the first listed slot when every slot is taken, so the item in slots[0] is
        // the one swapped out; WouldReplace assumes the same choice.
        if (!slots.Contains(target) || _equipped.ContainsKey(target)) target = slots[0];

        _bag.Remove(item);
        // The displaced item goes into the bag even when the bag is full, because the equipped
        // item has just freed a place there.
        if (_equipped.TryGetValue(target, out var prior))
            _bag.Add(prior);
        _equipped[target] = item;
        Changed?.Invoke();
        return true;
    }

    public bool Unequip(ItemSlot slot)
    {
        // Refuses when the bag is full, so unequipping never drops an item.
        if (!_equipped.TryGetValue(slot, out var item) || BagFull) return false;
        _equipped.Remove(slot);
        _bag.Add(item);
        Changed?.Invoke();
        return true;
    }

    /// <summary>Drop an item from the bag.</summary>
    public bool Drop(Item item)
    {
        bool removed = _bag.Remove(item);
        if (removed) Changed?.Invoke();
        return removed;
    }

    /// <summary>Place an item into a slot directly.</summary>
    public void SetEquipped(ItemSlot slot, Item item)
    {
        // Overwrites any item already in the slot without returning it to the bag, and skips the
        // bag and slot-list checks that Equip makes.
        _equipped[slot] = item;
        Changed?.Invoke();
    }

    /// <summary>The item that equipping this would displace, if every slot it wears to is taken; otherwise null (it would just fill a free slot).</summary>
    public Item? WouldReplace(Item item)
    {
        var slots = item.Base.Slots.ToList();
        if (slots.Any(s => !_equipped.ContainsKey(s))) return null;
        return slots.Count > 0 && _equipped.TryGetValue(slots[0], out var cur) ? cur : null;
    }

    /// <summary>Sum of a stat across worn gear, plus any active set bonuses.</summary>
    public float Total(ItemStat s) =>
        _equipped.Values.Sum(i => i.Stat(s)) + SetBonus(s);

    /// <summary>Sum of worn gear's attributes, plus set bonuses.</summary>
    public AttributeSet Attributes =>
        _equipped.Values.Aggregate(AttributeSet.Zero, (acc, i) => acc + i.Attributes) +
        new AttributeSet((int)SetBonus(ItemStat.Str), (int)SetBonus(ItemStat.Sta), (int)SetBonus(ItemStat.Agi),
                         (int)SetBonus(ItemStat.Dex), (int)SetBonus(ItemStat.Int), (int)SetBonus(ItemStat.Wis));

    /// <summary>How many pieces of a given set are currently worn (counted once per distinct unique).</summary>
    public int SetPieces(SetDef set)
    {
        if (set is null) return 0;
        // Counts distinct unique ids, so two worn copies of the same piece count once toward a set
        // threshold.
        return _equipped.Values.Where(i => i.Set == set).Select(i => i.Unique.Id).Distinct().Count();
    }

    /// <summary>Every bonus currently in effect, as (set, bonus).</summary>
    public IEnumerable<(SetDef Set, SetBonusDef Bonus)> ActiveSetBonuses()
    {
        foreach (var set in _equipped.Values.Where(i => i.Set != null).Select(i => i.Set!).Distinct())
        {
            int n = SetPieces(set);
            foreach (var b in set.Bonuses)
                if (n >= b.Pieces) yield return (set, b);
        }
    }

    public float SetBonus(ItemStat s)
    {
        float total = 0f;
        foreach (var (_, b) in ActiveSetBonuses())
            foreach (var (stat, amt) in b.Stats)
                if (stat == s) total += amt;
        return total;
    }
}
