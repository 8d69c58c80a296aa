using System;

namespace Drasatia.Sim
{
    /// <summary>
    /// Daten des Aussehens. Die Zahlen sind Indizes in kleine Tabellen; was eine 2
    /// bedeutet, sagt diese Datei, nicht anderswo.
    /// </summary>
    public readonly struct Appearance : IEquatable<Appearance>
    {
        public const float MinHeight = 0.94f;
        public const float MaxHeight = 1.06f;

        public const int SkinTones = 4;
        public const int HairStyles = 5;
        public const int HairTones = 5;
        public const int Beards = 3;

        public float HeightScale { get; }
        public int SkinTone { get; }
        public int Hair { get; }
        public int HairTone { get; }
        public int Beard { get; }

        public Appearance(float heightScale, int skinTone, int hair = 0, int hairTone = 0, int beard = 0)
        {
            // Every field is clamped into its table, so out-of-range input gives a valid look
            // instead of an exception; for example skin 9 becomes 3.
            HeightScale = Math.Max(MinHeight, Math.Min(MaxHeight, heightScale));
            SkinTone = Math.Max(0, Math.Min(SkinTones - 1, skinTone));
            Hair = Math.Max(0, Math.Min(HairStyles - 1, hair));
            HairTone = Math.Max(0, Math.Min(HairTones - 1, hairTone));
            Beard = Math.Max(0, Math.Min(Beards - 1, beard));
        }

        /// <summary>Ändert nur die angegebenen Felder, alles andere bleibt — der Schieber
        /// allein darf nie die Haare zurücksetzen.</summary>
        public Appearance With(float? height = null, int? skinTone = null,
            int? hair = null, int? hairTone = null, int? beard = null) =>
            new Appearance(height ?? HeightScale, skinTone ?? SkinTone,
                           hair ?? Hair, hairTone ?? HairTone, beard ?? Beard);

        /// <summary>Der Neuanfang-Mensch.</summary>
        public static Appearance Default => new Appearance(1f, 0, 0, 0, 0);

        // Bezeichnungen für die Knöpfe — dieselben Zahlen wie in allen Daten, nur lesbar.
        public static readonly string[] HairNames = { "Volk", "Kurz", "Lang", "Knoten", "Kahl" };
        public static readonly string[] HairToneNames = { "Volk", "Schwarz", "Braun", "Rot", "Blond" };
        public static readonly string[] BeardNames = { "Volk", "Mit", "Ohne" };

        /// <summary>
        /// Height is compared with a 0.0001 tolerance, so tiny slider rounding still counts as
        /// equal.
        /// </summary>
        public bool Equals(Appearance o) =>
            Math.Abs(HeightScale - o.HeightScale) < 0.0001f && SkinTone == o.SkinTone &&
            Hair == o.Hair && HairTone == o.HairTone && Beard == o.Beard;
        public override bool Equals(object o) => o is Appearance a && Equals(a);
        /// <summary>
        /// The hash leaves height out, so values equal within the tolerance always hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(SkinTone, Hair, HairTone, Beard);
    }
}
