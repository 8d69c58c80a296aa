namespace Drasatia.Sim;

/// <summary>
/// Ein Raum eines Dungeons. Die Indizes sind *inklusiv*: ein Raum der Breite 1 und der Höhe 1 ist genau ein
/// Feld groß.
/// </summary>
public sealed class DungeonRoom
{
    public int Index { get; }

    /// <summary>Inklusive Feldindizes.</summary>
    public int I0 { get; }
    public int I1 { get; }
    public int J0 { get; }
    public int J1 { get; }

    /// <summary>
    /// Role and depth are assigned after construction by code in the same assembly.
    /// </summary>
    public DungeonRole Role { get; internal set; }

    /// <summary>Schritte bis zu diesem Raum; <c>-1</c> für einen unerreichbaren Raum.</summary>
    public int Depth { get; internal set; }

    /// <summary>Mittelpunkt in Feldeinheiten, Bruchteile inklusive.</summary>
    public (float I, float J) Center => ((I0 + I1) / 2f, (J0 + J1) / 2f);
    /// <summary>
    /// Inclusive bounds, so width is I1 - I0 + 1, e.g. 3 to 5 gives 3.
    /// </summary>
    public int Width => I1 - I0 + 1;
    public int Height => J1 - J0 + 1;

    public DungeonRoom(int index, int i0, int i1, int j0, int j1)
    {
        Index = index;
        I0 = i0;
        I1 = i1;
        J0 = j0;
        J1 = j1;
    }

    /// <summary>Überlappen oder berühren sich zwei Räume, jeder um <paramref name="gap"/> Felder aufgeweitet.</summary>
    public bool Overlaps(DungeonRoom o, int gap) =>
        I0 - gap <= o.I1 && o.I0 - gap <= I1 && J0 - gap <= o.J1 && o.J0 - gap <= J1;
}
