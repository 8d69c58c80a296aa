/*
 * Holds six integer attributes as an immutable value; With, Add and + each build a new set instead
 * of changing this one, so a copy never sees later edits. The indexer and With both map an Attr to
 * its field, and Sum totals all six so callers can check a point distribution against a level.
 */
using System;

namespace Drasatia.Sim
{
    /// <summary>Die sechs ausgebbaren Attribute.</summary>
    [Serializable]
    public readonly struct AttributeSet : IEquatable<AttributeSet>
    {
        public const int Count = 6;

        public readonly int Str;
        public readonly int Sta;
        public readonly int Agi;
        public readonly int Dex;
        public readonly int Int;
        public readonly int Wis;

        public static readonly AttributeSet Zero = new AttributeSet(0, 0, 0, 0, 0, 0);

        public AttributeSet(int str, int sta, int agi, int dex, int @int, int wis)
        {
            Str = str; Sta = sta; Agi = agi; Dex = dex; Int = @int; Wis = wis;
        }

        public static AttributeSet All(int v) => new AttributeSet(v, v, v, v, v, v);

        /// <summary>
        /// Any Attr value other than the six named ones, such as an integer cast to Attr, throws
        /// instead of returning a value.
        /// </summary>
        public int this[Attr a] => a switch
        {
            Attr.Str => Str,
            Attr.Sta => Sta,
            Attr.Agi => Agi,
            Attr.Dex => Dex,
            Attr.Int => Int,
            Attr.Wis => Wis,
            _ => throw new ArgumentOutOfRangeException(nameof(a)),
        };

        /// <summary>
        /// Exactly one field takes the new value and the other five are copied; for example,
        /// All(10).With(Attr.Dex, 14) gives 10, 10, 10, 14, 10, 10.
        /// </summary>
        public AttributeSet With(Attr a, int value) => new AttributeSet(
            a == Attr.Str ? value : Str,
            a == Attr.Sta ? value : Sta,
            a == Attr.Agi ? value : Agi,
            a == Attr.Dex ? value : Dex,
            a == Attr.Int ? value : Int,
            a == Attr.Wis ? value : Wis);

        /// <summary>
        /// Reads the current value through the indexer and writes it back through With, so
        /// Zero.Add(Attr.Str, 3) has Str 3 and all else 0; nothing is clamped, so a negative delta
        /// can go below zero.
        /// </summary>
        public AttributeSet Add(Attr a, int delta) => With(a, this[a] + delta);

        /// <summary>
        /// Adds field by field; CharacterSheet uses this to stack base, race, class, level,
        /// allocated and gear values.
        /// </summary>
        public static AttributeSet operator +(AttributeSet x, AttributeSet y) =>
            new AttributeSet(x.Str + y.Str, x.Sta + y.Sta, x.Agi + y.Agi,
                x.Dex + y.Dex, x.Int + y.Int, x.Wis + y.Wis);

        /// <summary>Summe aller Punkte. Dient der Prüfung, ob eine Verteilung zum Level passt.</summary>
        public int Sum => Str + Sta + Agi + Dex + Int + Wis;

        public bool Equals(AttributeSet o) =>
            Str == o.Str && Sta == o.Sta && Agi == o.Agi && Dex == o.Dex && Int == o.Int && Wis == o.Wis;
        public override bool Equals(object obj) => obj is AttributeSet a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(Str, Sta, Agi, Dex, Int, Wis);
        public override string ToString() => $"STR {Str} STA {Sta} AGI {Agi} DEX {Dex} INT {Int} WIS {Wis}";
    }
}
