/*
 * Checks DungeonLayout.Generate: a layout from a seed is connected, has one start and one boss,
 * and repeats cell for cell for the same seed. With no extra links, combat rooms must have more
 * than one link and treasure rooms exactly one.
 */
using Drasatia.Sim;
using Xunit;

namespace Drasatia.Tests;

public class DungeonLayoutTests
{
    [Fact]
    public void Generate_connects_all_rooms_with_one_start_and_one_boss_and_repeats_per_seed()
    {
        var d = DungeonLayout.Generate(7);
        Assert.True(d.IsConnected());
        Assert.Equal(DungeonRole.Start, d.Start.Role);
        Assert.Single(d.Rooms, r => r.Role == DungeonRole.Boss);
        Assert.All(d.Rooms, r => Assert.True(r.Depth >= 0));
        // The boss sits at the greatest depth among all rooms except the first.
        Assert.Equal(d.Rooms.Skip(1).Max(r => r.Depth), d.Boss.Depth);

        var again = DungeonLayout.Generate(7);
        Assert.Equal(d.Cells.OrderBy(c => c.Key), again.Cells.OrderBy(c => c.Key));
    }

    [Fact]
    public void Dead_end_combat_rooms_become_treasure_rooms()
    {
        var d = DungeonLayout.Generate(3, rooms: 10, extraLinks: 0);
        int Links(DungeonRoom r) => d.Links.Count(l => l.a == r.Index || l.b == r.Index);
        Assert.All(d.Rooms.Where(r => r.Role == DungeonRole.Combat), r => Assert.True(Links(r) > 1));
        Assert.All(d.Rooms.Where(r => r.Role == DungeonRole.Treasure), r => Assert.Equal(1, Links(r)));
    }
}
