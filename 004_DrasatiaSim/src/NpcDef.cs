using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasatia.Sim;

/// <summary>An NPC as the sim knows them: identity, what they offer, and how they look.</summary>
public sealed class NpcDef
{
    public string Id { get; }
    public LocText Name { get; }

    /// <summary>e.g. "Innkeeper", "Adventurer's Guildmaster" - shown under the name.</summary>
    public LocText Title { get; }

    /// <summary>What they say when you speak to them.</summary>
    public LocText Greeting { get; }
    public IReadOnlyList<NpcRole> Roles { get; }

    /// <summary>What this NPC looks like.</summary>
    public CreatureLook Look { get; }

    /// <summary>Class ids this NPC can teach (<see cref="NpcRole.Trainer"/>). Empty means any class.</summary>
    public IReadOnlyList<string> Trains { get; }

    /// <summary>What this NPC sells (<see cref="NpcRole.Vendor"/>).</summary>
    public IReadOnlyList<VendorGoods> Sells { get; }

    public NpcDef(string id, LocText name, LocText title, LocText greeting,
        IReadOnlyList<NpcRole> roles, CreatureLook look,
        IReadOnlyList<string>? trains = null, IReadOnlyList<VendorGoods>? sells = null)
    {
        Id = id; Name = name; Title = title; Greeting = greeting;
        // Null lists become empty, so Roles.Contains and the other queries never meet null.
        Roles = roles ?? Array.Empty<NpcRole>();
        Look = look;
        Trains = trains ?? Array.Empty<string>();
        Sells = sells ?? Array.Empty<VendorGoods>();
    }

    public bool Teaches(string classId) => Roles.Contains(NpcRole.Trainer) && (Trains.Count == 0 || Trains.Contains(classId));
}
