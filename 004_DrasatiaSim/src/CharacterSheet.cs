/*
 * Stores a player character's lasting progress (level, XP, rested XP, unspent and allocated
 * points, skill ranks and gear) and recomputes attributes and combat values from it on each read.
 * AddXp turns XP into levels and points, and the TrySpend methods take points from the free pools.
 * Restore rebuilds a sheet from saved values after checking that they fit the level, and the Reset
 * methods give spent points back. Race and class are fixed at construction, which refuses any
 * pairing the race does not allow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasatia.Sim
{
    /// <summary>
    /// Combat values built by CharacterSheet.Derived; being a readonly struct, each read is a
    /// snapshot that later sheet changes do not update.
    /// </summary>
    public readonly struct DerivedStats
    {
        public readonly int MaxHp;
        public readonly int MaxResource;
        public readonly float CritChance;
        public readonly float DodgeChance;
        public readonly float MeleeMultiplier;
        public readonly float RangedMultiplier;
        public readonly float SpellPower;

        public DerivedStats(int maxHp, int maxResource, float crit, float dodge,
                            float melee, float ranged, float spell)
        {
            MaxHp = maxHp; MaxResource = maxResource; CritChance = crit; DodgeChance = dodge;
            MeleeMultiplier = melee; RangedMultiplier = ranged; SpellPower = spell;
        }
    }

    /// <summary>
    /// Eine Spielfigur zum Speichern und Wiederherstellen.
    /// </summary>
    public sealed class CharacterSheet
    {
        public string Name { get; }
        public RaceDef Race { get; }
        public ClassDef Class { get; }
        public Gender Gender { get; }

        public int Level { get; private set; } = 1;
        public long Xp { get; private set; }

        public int UnspentAttributePoints { get; private set; }
        public int UnspentSkillPoints { get; private set; }

        public AttributeSet Allocated { get; private set; }
        public Gear Gear { get; } = new Gear();
        public Dictionary<string, int> SkillRanks { get; } = new Dictionary<string, int>();

        public event Action<int> LeveledUp;
        /// <summary>Ausgeruhte XP der Figur. Beim Ausruhen füllen sie sich auf die Hälfte
        /// des Bedarfs bis zur nächsten Stufe auf. Sie gehören zur Figur.</summary>
        public long RestedXp { get; private set; }

        /// <summary>
        /// Rest never lowers rested XP; it raises it to XpToNext × RestedFraction, rounded, if that
        /// is higher.
        /// </summary>
        public void Rest() => RestedXp = Math.Max(RestedXp, (long)Math.Round(XpToNext * Rules.RestedFraction));

        /// <summary>Zieht die ausgeruhten XP vom Rest-Budget ab und liefert den Zusatz.</summary>
        public long TakeRestedBonus(long killXp)
        {
            // The bonus is min(max(0, kill XP), rested XP); a kill of 120 with 50 rested returns
            // 50 and leaves 0 rested.
            long bonus = Math.Min(Math.Max(0L, killXp), RestedXp);
            RestedXp -= bonus;
            return bonus;
        }

        /// <summary>
        /// Negative saved values become 0.
        /// </summary>
        public void RestoreRested(long xp) => RestedXp = Math.Max(0L, xp);

        public CharacterSheet(string name, RaceDef race, ClassDef cls, Gender gender)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name fehlt", nameof(name));
            Race = race ?? throw new ArgumentNullException(nameof(race));
            Class = cls ?? throw new ArgumentNullException(nameof(cls));
            if (!race.Allows(cls.Id)) throw new InvalidOperationException($"{race.Name} kann nicht {cls.Name} werden.");
            Name = name.Trim();
            Gender = gender;
        }

        /// <summary>
        /// Adds base value, race bonus, class start bonus, one primary point per level above 1,
        /// allocated points and gear; at level 5 the primary gains 4 from level alone.
        /// </summary>
        public AttributeSet Attributes =>
            AttributeSet.All(Rules.BaseAttribute) + Race.Bonus + Class.StartBonus
            + AttributeSet.Zero.Add(Class.Primary, Level - 1) + Allocated + Gear.Attributes;

        public DerivedStats Derived
        {
            get
            {
                var a = Attributes;
                // The class's spell attribute drives both the resource pool and spell power.
                int spell = a[Class.SpellAttr];
                return new DerivedStats(
                    Rules.MaxHp(Level, Class.HpFactor, a.Sta) + (int)Gear.Total(ItemStat.MaxHp),
                    Rules.MaxResource(Class.Resource, Level, spell),
                    Math.Min(0.6f, Rules.CritChance(a.Dex) + Gear.Total(ItemStat.CritChance)),
                    Rules.DodgeChance(a.Agi),
                    Rules.MeleeMultiplier(a.Str),
                    Rules.RangedMultiplier(a.Dex),
                    Rules.SpellPower(spell));
            }
        }

        public long XpToNext => Rules.XpToNext(Level);

        public bool IsMaxLevel => Level >= Rules.LevelCap;

        /// <summary>Gewährt XP und liefert die Anzahl erreichter Stufen. Gesammelte
        /// Reste reichen für mehrere Stufen. Auf Stufe 50 läuft die XP-Leiste nicht
        /// weiter.</summary>
        public int AddXp(long amount)
        {
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            if (IsMaxLevel)
            {
                return 0;
            }
            int gained = 0;
            Xp += amount;
            // Each pass subtracts the current level's requirement before the level rises, so a
            // large grant can raise several levels, and the remainder stays in Xp.
            while (!IsMaxLevel && Xp >= XpToNext)
            {
                Xp -= XpToNext;
                Level++;
                gained++;
                UnspentAttributePoints += Rules.FreeAttributePointsPerLevel;
                UnspentSkillPoints += Rules.SkillPointsPerLevel;
                // Fires once per level gained, with the new level, after that level's points are
                // added.
                LeveledUp?.Invoke(Level);
            }

            if (IsMaxLevel)
            {
                // At the cap, leftover XP is discarded.
                Xp = 0;
            }
            return gained;
        }

        public bool TrySpendAttributePoint(Attr attr)
        {
            if (UnspentAttributePoints <= 0) return false;
            UnspentAttributePoints--;
            Allocated = Allocated.Add(attr, 1);
            return true;
        }

        public bool TrySpendSkillPoint()
        {
            if (UnspentSkillPoints <= 0) return false;
            UnspentSkillPoints--;
            return true;
        }

        /// <summary>Stellt nach dem Lesen aus dem Speicher eine Figur wieder her.</summary>
        public static CharacterSheet Restore(string name, RaceDef race, ClassDef cls, Gender gender,
                                             int level, long xp, AttributeSet allocated,
                                             int unspentAttributePoints, int unspentSkillPoints,
                                             IReadOnlyDictionary<string, int> skillRanks = null)
        {
            // Only ranks above 1 cost points; ranks {a: 3, b: 1} give a debt of 2, which together
            // with 1 unspent skill point needs level 4 or higher.
            int rankDebt = 0;
            if (skillRanks != null) foreach (var pair in skillRanks)
            {
                if (pair.Value < 0 || pair.Value > 5)
                {
                    throw new InvalidOperationException($"Rang {pair.Key} ungültig");
                }
                rankDebt += Math.Max(0, pair.Value - 1);
            }
            if (rankDebt + unspentSkillPoints > level - 1)
            {
                throw new InvalidOperationException($"Fertigkeitsränge passen nicht zu Level {level}");
            }
            if (level < 1 || level > Rules.LevelCap) throw new ArgumentOutOfRangeException(nameof(level));
            // Below the cap, xp must be less than that level's requirement; at the cap, any
            // non-negative value passes.
            if (xp < 0 || (level < Rules.LevelCap && xp >= Rules.XpToNext(level)))
            {
                throw new ArgumentOutOfRangeException(nameof(xp));
            }
            // The allocated sum plus free points must equal (level − 1) times the per-level grant
            // exactly, and no field may be negative.
            int expected = (level - 1) * Rules.FreeAttributePointsPerLevel;
            if (allocated.Sum + unspentAttributePoints != expected ||
                unspentAttributePoints < 0 || allocated.Str < 0 || allocated.Sta < 0 || allocated.Agi < 0 ||
                allocated.Dex < 0 || allocated.Int < 0 || allocated.Wis < 0)
            {
                throw new InvalidOperationException($"Attributpunkte passen nicht zu Level {level}");
            }
            if (unspentSkillPoints < 0 || unspentSkillPoints > level - 1)
            {
                throw new InvalidOperationException($"Fertigkeitspunkte passen nicht zu Level {level}");
            }
            // The constructor first checks the name, race and class; the initializer then sets the
            // private progress fields.
            var s = new CharacterSheet(name, race, cls, gender)
            {
                Level = level,
                Xp = xp,
                Allocated = allocated,
                UnspentAttributePoints = unspentAttributePoints,
                UnspentSkillPoints = unspentSkillPoints,
            };
            // The ranks are copied into the sheet's own dictionary, so later edits to the caller's
            // dictionary do not reach the sheet.
            if (skillRanks != null) foreach (var pair in skillRanks) s.SkillRanks[pair.Key] = pair.Value;
            return s;
        }

        /// <summary>Setzt jeden Fertigkeitseintrag ab Rang 2 auf Rang 1 zurück und
        /// gibt die dafür ausgegebenen Ränge als Fertigkeitspunkte zurück.</summary>
        public int ResetSkillRanks()
        {
            int returned = 0;
            // Loops over a copy of the keys because the loop writes to the dictionary.
            foreach (string id in new List<string>(SkillRanks.Keys))
            {
                // Entries at rank 0 or 1 stay as they are; an entry at rank 4 returns 3 points.
                if (SkillRanks[id] > 1)
                {
                    returned += SkillRanks[id] - 1;
                    SkillRanks[id] = 1;
                }
            }
            UnspentSkillPoints += returned;
            return returned;
        }

        /// <summary>Setzt verteilte Attributpunkte zurück und gibt sie als freie
        /// Punkte zurück.</summary>
        public void ResetAttributes()
        {
            // Only allocated points come back; the level-based primary bonus in Attributes is not
            // affected.
            UnspentAttributePoints += Allocated.Sum;
            Allocated = AttributeSet.Zero;
        }
    }
}
