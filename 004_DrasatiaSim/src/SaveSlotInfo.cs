using System;

namespace Drasatia.Sim;

/// <summary>What a slot looks like in the list, without having to load the whole character.</summary>
public readonly struct SaveSlotInfo
{
    public string Slot { get; }
    public string Name { get; }
    public string RaceId { get; }
    public string ClassId { get; }
    public int Level { get; }
    public DateTime SavedAtUtc { get; }

    public SaveSlotInfo(string slot, string name, string raceId, string classId, int level, DateTime savedAtUtc)
    {
        Slot = slot; Name = name; RaceId = raceId; ClassId = classId; Level = level; SavedAtUtc = savedAtUtc;
    }
}
