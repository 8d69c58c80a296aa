using System;
using System.Collections.Generic;
using System.Linq;
using Drasatia.Sim.Combat;

namespace Drasatia.Sim;

/// <summary>
/// Prozedural erzeugtes "Dungeon" aus rechteckigen Räumen auf einem Raster.
/// Das Dungeon entsteht in diesen Schritten:
///
///   Räume auf einem Raster ziehen (mit Mindestabstand) -> Minimale Verbindung
///   (Prim) zwischen ihren Mittelpunkten, damit am Ende alle miteinander
///   erreichbar sind -> ein paar Schleifen-Gänge oben drauf -> jede Verbindung
///   als L-Gang ausstanzen -> Tiefe je Raum per Breitensuche vom Start-Raum
///   -> die Rollen der Räume festlegen:
///
///     - Der am tiefsten gelegene Raum (bei Gleichstand der größte) wird Boss-Kammer
///     - Übrige Sackgassen werden Schatzkammern,
///       außer der Start-Raum bleibt frei
///     - Alles andere ist ein normaler Kampfraum
/// </summary>
public sealed class DungeonLayout
{
    public const int Corridor = -1; // dazwischen liegende Gangfelder

    private readonly List<DungeonRoom> _rooms = new();
    private readonly Dictionary<(int i, int j), int> _cells = new(); // gehörigen Raum oder Corridor
    private readonly List<(int a, int b)> _links = new();            // Index in _rooms

    public IReadOnlyList<DungeonRoom> Rooms => _rooms;
    public IReadOnlyDictionary<(int, int), int> Cells => _cells;
    public IReadOnlyList<(int a, int b)> Links => _links;

    public DungeonRoom Start => _rooms[0];
    public DungeonRoom Boss => _rooms.First(r => r.Role == DungeonRole.Boss);

    public static DungeonLayout Generate(int seed, int rooms = 8, int area = 26, int extraLinks = 2)
    {
        // Multiplying and adding 1 spreads nearby seeds apart, and seed 0 still starts from state
        // 1. The same seed always gives the same dungeon.
        var rng = new SeededRandom((ulong)seed * 2654435761UL + 1);
        // Inclusive range lo..hi. For example, Rand(2, 4) with Next() = 0.99 gives 2 + (int)2.97 =
        // 4. The modulo keeps the result inside the range even if the product reaches the full
        // width.
        int Rand(int lo, int hi) => lo + (int)(rng.Next() * (hi - lo + 1)) % (hi - lo + 1);
        var d = new DungeonLayout();

        // 1) Räume auf einem Raster ziehen, größenzufällig und mit Mindestabstand.
        d._rooms.Add(new DungeonRoom(0, -1, 1, 0, 2)); // eine kleine Startecke
        // Attempts are capped at 600, so fewer rooms than requested can come out. Fewer than 3
        // aborts generation.
        for (int tries = 0; d._rooms.Count < rooms && tries < 600; tries++)
        {
            int w = Rand(2, 4), h = Rand(2, 4);
            // Once the last room's turn comes, every retry uses 5x5, so a large room only appears
            // if one fits.
            if (d._rooms.Count == rooms - 1) (w, h) = (5, 5); // der letzte Raum wird groß
            int i0 = Rand(-area / 2, area / 2 - w);
            // Rooms start at j >= 2, which keeps them off the start room's rows 0..2 together with
            // the overlap margin.
            int j0 = Rand(2, area - h);
            var room = new DungeonRoom(d._rooms.Count, i0, i0 + w - 1, j0, j0 + h - 1);
            if (d._rooms.Any(o => o.Overlaps(room, 2))) continue;
            d._rooms.Add(room);
        }
        if (d._rooms.Count < 3) throw new InvalidOperationException("Dungeon zu klein");

        // Room cells are written before any corridor is carved. Carve only fills free cells, so
        // room cells keep their room index.
        foreach (var room in d._rooms)
            for (int k = room.I0; k <= room.I1; k++)
                for (int l = room.J0; l <= room.J1; l++)
                    d._cells[(k, l)] = room.Index;

        // 2) Minimale Verknüpfung per Prim: die Räume kommen nicht isoliert auf
        //    die Welt, auch wenn zwei weit auseinander lägen.
        var connected = new HashSet<int> { 0 };
        // Each step links the nearest unconnected room to any connected room. Every room ends up
        // reachable, which the depth lookup below relies on.
        while (connected.Count < d._rooms.Count)
        {
            var best = (-1, -1);
            float bestD = float.MaxValue;
            foreach (var a in connected)
                foreach (var b in d._rooms)
                {
                    if (connected.Contains(b.Index)) continue;
                    float dist = Dist(d._rooms[a], b);
                    // The strict comparison keeps the first pair found when distances tie.
                    if (dist < bestD) { bestD = dist; best = (a, b.Index); }
                }
            connected.Add(best.Item2);
            d._links.Add(best);
        }
        // Ein paar Zusatzverbindungen zwischen den nächstgelegenen noch nicht
        // verbundenen Raumpaaren, damit es auch Schleifen gibt.
        var extra = d._rooms.SelectMany(a => d._rooms.Where(b => b.Index > a.Index).Select(b => (a.Index, b.Index)))
            .Where(p => !d._links.Contains(p) && !d._links.Contains((p.Item2, p.Item1)))
            .OrderBy(p => Dist(d._rooms[p.Item1], d._rooms[p.Item2])).Take(extraLinks).ToList();
        d._links.AddRange(extra);

        // One random draw per link decides the L orientation, so reordering the links changes the
        // corridor shapes.
        foreach (var (a, b) in d._links)
            d.Carve(d._rooms[a], d._rooms[b], horizontalFirst: rng.Next() < 0.5);

        // 3) Tiefen per Breitensuche vom Start-Raum.
        var adj = d._rooms.ToDictionary(r => r.Index, _ => new List<int>());
        foreach (var (a, b) in d._links) { adj[a].Add(b); adj[b].Add(a); }
        var depth = new Dictionary<int, int> { [0] = 0 };
        var q = new Queue<int>(new[] { 0 });
        while (q.Count > 0)
        {
            int u = q.Dequeue();
            foreach (int v in adj[u])
                if (!depth.ContainsKey(v)) { depth[v] = depth[u] + 1; q.Enqueue(v); }
        }
        // The depth lookup cannot miss, because the links connect all rooms.
        foreach (var room in d._rooms) { room.Depth = depth[room.Index]; room.Role = DungeonRole.Combat; }
        d._rooms[0].Role = DungeonRole.Start;

        // 4) Boss-Kammer: der am tiefsten gelegene Raum außer dem Start,
        //    bei gleicher Tiefe der größte.
        var boss = d._rooms.Skip(1).OrderByDescending(r => r.Depth).ThenByDescending(r => r.Width * r.Height).First();
        boss.Role = DungeonRole.Boss;

        // 5) Schatzkammern: alle übrigen Kampfräume, die Sackgassen sind
        //    (nur eine Verbindung).
        foreach (var room in d._rooms.Where(r => r.Role == DungeonRole.Combat && adj[r.Index].Count == 1))
            room.Role = DungeonRole.Treasure;

        return d;
    }

    /// <summary>Legt einen dünnen L-Gang zwischen zwei Raum-Mittelpunkten.</summary>
    private void Carve(DungeonRoom a, DungeonRoom b, bool horizontalFirst)
    {
        // Math.Round rounds midpoints to even, so a center at 0.5 maps to 0 and one at 1.5 maps to
        // 2.
        int ax = (int)Math.Round(a.Center.I), ay = (int)Math.Round(a.Center.J);
        int bx = (int)Math.Round(b.Center.I), by = (int)Math.Round(b.Center.J);
        void Mark(int i, int j) { if (!_cells.ContainsKey((i, j))) _cells[(i, j)] = Corridor; }
        if (horizontalFirst)
        {
            // The first leg runs along the row of a, the second along the column of b. Both legs
            // meet at (bx, ay).
            for (int i = Math.Min(ax, bx); i <= Math.Max(ax, bx); i++) Mark(i, ay);
            for (int j = Math.Min(ay, by); j <= Math.Max(ay, by); j++) Mark(bx, j);
        }
        else
        {
            for (int j = Math.Min(ay, by); j <= Math.Max(ay, by); j++) Mark(ax, j);
            for (int i = Math.Min(ax, bx); i <= Math.Max(ax, bx); i++) Mark(i, by);
        }
    }

    /// <summary>Alle Räume/Felder sind vom Start aus erreichbar?</summary>
    public bool IsConnected()
    {
        var seen = new HashSet<(int, int)>();
        var q = new Queue<(int, int)>();
        // Flood fill over 4-neighbours from the start room's corner. The result is true only if
        // every room and corridor cell was reached.
        var start = (Start.I0, Start.J0);
        q.Enqueue(start); seen.Add(start);
        while (q.Count > 0)
        {
            var (i, j) = q.Dequeue();
            foreach (var n in new[] { (i + 1, j), (i - 1, j), (i, j + 1), (i, j - 1) })
                if (_cells.ContainsKey(n) && seen.Add(n)) q.Enqueue(n);
        }
        return seen.Count == _cells.Count;
    }

    /// <summary>
    /// Manhattan distance between room centers, which matches the grid-aligned L-corridors.
    /// </summary>
    private static float Dist(DungeonRoom a, DungeonRoom b)
        => Math.Abs(a.Center.I - b.Center.I) + Math.Abs(a.Center.J - b.Center.J);
}
