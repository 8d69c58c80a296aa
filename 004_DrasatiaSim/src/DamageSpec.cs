/*
 * Stores a damage range from Min to Max together with its scaling kind and school; the constructor
 * does not check the values.
 */
namespace Drasatia.Sim
{
    /// <summary>
    /// Spezifikation einer Schadensquelle.
    /// </summary>
    public sealed class DamageSpec
    {
        public int Min { get; }
        public int Max { get; }
        public ScaleKind Scale { get; }
        public School School { get; }

        public DamageSpec(int min, int max, ScaleKind scale, School school)
        {
            Min = min; Max = max; Scale = scale; School = school;
        }
    }
}
