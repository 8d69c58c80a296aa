using System;
using System.Collections.Generic;
using System.Linq;
using Drasatia.Sim.Combat;

namespace Drasatia.Sim;

public sealed class ObjectiveDef
{
    public ObjectiveKind Kind { get; }
    /// <summary>Creature id for Kill/Collect, NPC id for Talk, area id for Explore.</summary>
    public string Target { get; }
    public int Count { get; }

    /// <summary>For Collect: the chance a given killing drops one (1 = "slay until you have enough"). Ignored otherwise.</summary>
    public float Chance { get; }

    /// <summary>What this step is, to the player - "⚒ Grog Tusk Cracker slain (2/4)".</summary>
    public LocText Label { get; }

    public ObjectiveDef(ObjectiveKind kind, string target, int count, LocText label, float chance = 1f)
    {
        // Count is raised to at least 1, so an objective is never met from the start. Chance is
        // kept as given.
        Kind = kind; Target = target; Count = Math.Max(1, count); Label = label; Chance = chance;
    }
}
public sealed class QuestReward
{
    public long Xp { get; }
    public long Gold { get; }

    /// <summary>A weapon or armour to hand over (by base id); null for none.</summary>
    public string? ItemBase { get; }
    public string? ItemRarity { get; }

    public QuestReward(long xp, long gold, string? itemBase = null, string? itemRarity = null)
    { Xp = xp; Gold = gold; ItemBase = itemBase; ItemRarity = itemRarity; }
}
public sealed class QuestDef
{
    /// <summary>Stable, globally unique and human-memorable - "kill_grog_tusk_cracker".</summary>
    public string Id { get; }
    public LocText Name { get; }

    /// <summary>Who it's picked up from.</summary>
    public string GiverId { get; }

    /// <summary>Who it's turned in to. Defaults to the giver.</summary>
    public string TurnInId { get; }
    public int MinLevel { get; }

    /// <summary>Quests that must already be completed.</summary>
    public IReadOnlyList<string> Requires { get; }
    public LocText Offer { get; }

    /// <summary>Said while it's still pending.</summary>
    public LocText Progress { get; }

    /// <summary>Said once it can be turned in.</summary>
    public LocText Complete { get; }
    public IReadOnlyList<ObjectiveDef> Objectives { get; }
    public QuestReward Reward { get; }

    public QuestDef(string id, LocText name, string giverId, string? turnInId, int minLevel,
        IReadOnlyList<string>? requires, LocText offer, LocText progress, LocText complete,
        IReadOnlyList<ObjectiveDef> objectives, QuestReward? reward)
    {
        Id = id; Name = name;
        // A null turn-in id means the quest is handed back to the same NPC who gave it.
        GiverId = giverId; TurnInId = turnInId ?? giverId;
        // Levels below 1 are stored as 1.
        MinLevel = Math.Max(1, minLevel);
        Requires = requires ?? Array.Empty<string>();
        Offer = offer; Progress = progress; Complete = complete;
        Objectives = objectives ?? Array.Empty<ObjectiveDef>();
        Reward = reward ?? new QuestReward(0, 0);
    }
}
public sealed class QuestState
{
    public QuestDef Def { get; }

    /// <summary>An Active quest whose objectives are all met becomes Ready.</summary>
    public QuestStatus Status { get; internal set; }

    /// <summary>Tallies, index-matched to <see cref="QuestDef.Objectives"/>.</summary>
    public int[] Progress { get; }

    internal QuestState(QuestDef def, QuestStatus status, int[]? progress = null)
    {
        Def = def; Status = status;
        // One tally per objective, all zero, unless a saved array is supplied; indexes must line
        // up with Def.Objectives.
        Progress = progress ?? new int[def.Objectives.Count];
    }

    public bool ObjectivesMet
    {
        get
        {
            // A quest with no objectives counts as met right away.
            for (int i = 0; i < Def.Objectives.Count; i++)
                if (Progress[i] < Def.Objectives[i].Count) return false;
            return true;
        }
    }
}
/// <summary>What handing a quest in gave you - the view turns it into a reward panel.</summary>
public readonly struct QuestTurnIn
{
    public long Xp { get; }
    public long Gold { get; }
    public Item? Item { get; }
    public int LevelsGained { get; }

    public QuestTurnIn(long xp, long gold, Item? item, int levels)
    { Xp = xp; Gold = gold; Item = item; LevelsGained = levels; }
}

/// <summary>
/// Everything a character knows about its errands: accepted, progressing, done.
/// Kills, conversations and areas visited are reported to the log, which tallies them.
/// </summary>
public sealed class QuestLog
{
    public const int MaxActive = 20;
    private readonly ContentDb _db;
    private readonly Dictionary<string, QuestState> _states = new();
    public event Action<string>? Changed;

    public QuestLog(ContentDb db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>Everything not yet finished.</summary>
    public IEnumerable<QuestState> Active => _states.Values.Where(s => s.Status != QuestStatus.Done);

    public QuestState? Get(string questId) => _states.TryGetValue(questId, out var s) ? s : null;

    public bool IsDone(string questId) => Get(questId)?.Status == QuestStatus.Done;

    /// <summary>Quests this NPC would offer a character of this level.</summary>
    public IEnumerable<QuestDef> Offers(string npcId, int level) =>
        _db.Quests.Where(q => q.GiverId == npcId && CanAccept(q, level));

    /// <summary>Quests ready to hand in to this NPC.</summary>
    public IEnumerable<QuestState> TurnIns(string npcId) =>
        _states.Values.Where(s => s.Status == QuestStatus.Ready && s.Def.TurnInId == npcId);

    /// <summary>Quests in hand, still being worked on, that are turned in to this NPC.</summary>
    public IEnumerable<QuestState> InProgress(string npcId) =>
        _states.Values.Where(s => s.Status == QuestStatus.Active && s.Def.TurnInId == npcId);

    /// <summary>
    /// The marker over a head: <c>?</c> something to turn in, <c>!</c> something to be offered,
    /// <c>…</c> in hand already, nothing otherwise - the classic triad.
    /// </summary>
    public char MarkerFor(string npcId, int level)
    {
        if (TurnIns(npcId).Any()) return '?';
        if (Offers(npcId, level).Any()) return '!';
        if (InProgress(npcId).Any()) return '…';
        return ' ';
    }

    /// <summary>
    /// Active also includes Ready quests, so quests waiting to be turned in count toward MaxActive.
    /// </summary>
    public bool CanAccept(QuestDef q, int level) =>
        !_states.ContainsKey(q.Id)
        && level >= q.MinLevel
        && q.Requires.All(IsDone)
        && Active.Count() < MaxActive;

    /// <summary>Take an offered quest. False if you don't qualify (level, prerequisites, already doing it, log full).</summary>
    public bool Accept(string questId, int level)
    {
        if (!_db.TryQuest(questId, out var q) || !CanAccept(q, level)) return false;
        _states[q.Id] = new QuestState(q, QuestStatus.Active);
        // Evaluated at once, so a quest with no objectives goes straight to Ready.
        Evaluate(_states[q.Id]);
        Changed?.Invoke(q.Id);
        return true;
    }

    public bool Abandon(string questId)
    {
        // Only an Active or Ready quest can be abandoned. Removing it lets it be offered again.
        if (Get(questId) is not { Status: not QuestStatus.Done }) return false;
        _states.Remove(questId);
        Changed?.Invoke(questId);
        return true;
    }

    /// <summary>A creature was slain: tick any Kill objective on it, and roll any Collect objective on it.</summary>
    public void OnKill(string creatureId, IRandom rng)
    {
        // Snapshotted with ToList, because Evaluate and the Changed handlers run while the loop is
        // going.
        foreach (var s in _states.Values.Where(s => s.Status == QuestStatus.Active).ToList())
        {
            bool any = false;
            for (int i = 0; i < s.Def.Objectives.Count; i++)
            {
                var o = s.Def.Objectives[i];
                // Objectives already at their count are skipped, so tallies never go past Count.
                if (o.Target != creatureId || s.Progress[i] >= o.Count) continue;

                if (o.Kind is ObjectiveKind.Kill)
                {
                    s.Progress[i]++;
                    any = true;
                }
                else if (o.Kind is ObjectiveKind.Collect && (rng?.Next() ?? 1f) < o.Chance)
                {
                    s.Progress[i]++;
                    any = true;
                }
            }
            if (any) { Evaluate(s); Changed?.Invoke(s.Def.Id); }
        }
    }

    /// <summary>A conversation happened - Talk objectives complete on the spot.</summary>
    public void OnTalk(string npcId) => Tick(ObjectiveKind.Talk, npcId);

    /// <summary>Someone stood in an area - Explore objectives complete on the spot.</summary>
    public void OnExplore(string areaId) => Tick(ObjectiveKind.Explore, areaId);

    private void Tick(ObjectiveKind kind, string target)
    {
        foreach (var s in _states.Values.Where(s => s.Status == QuestStatus.Active).ToList())
        {
            bool any = false;
            for (int i = 0; i < s.Def.Objectives.Count; i++)
            {
                var o = s.Def.Objectives[i];
                if (o.Kind != kind || o.Target != target || s.Progress[i] >= o.Count) continue;
                // Talk and Explore objectives jump straight to their full count, even if Count is
                // more than 1.
                s.Progress[i] = o.Count;
                any = true;
            }
            if (any) { Evaluate(s); Changed?.Invoke(s.Def.Id); }
        }
    }

    /// <summary>Whether any active quest wants someone to stand in this area - lets the world skip ticking areas nobody needs.</summary>
    public bool WantsExplore(string areaId) => Active.Any(s => s.Status == QuestStatus.Active
        && s.Def.Objectives.Select((o, i) => (o, i)).Any(t => t.o.Kind == ObjectiveKind.Explore && t.o.Target == areaId && s.Progress[t.i] < t.o.Count));

    private static void Evaluate(QuestState s) { if (s.Status == QuestStatus.Active && s.ObjectivesMet) s.Status = QuestStatus.Ready; }

    /// <summary>
    /// Hand a completed quest in: grants its reward on the sheet and marks it done. False if it isn't ready, isn't here,
    /// or the reward won't fit (a full bag) - nothing is lost by trying later.
    /// </summary>
    public bool TryTurnIn(string questId, string npcId, CharacterSheet sheet, IRandom? rng,
        Func<long, int>? grantXp, out QuestTurnIn result)
    {
        result = default;
        var s = Get(questId);
        if (s is null || s.Status != QuestStatus.Ready || s.Def.TurnInId != npcId) return false;

        var reward = s.Def.Reward;
        Item? made = null;
        if (reward.ItemBase is not null)
        {
            // Checked before any gold or XP is granted, so a full bag leaves the quest Ready with
            // nothing given.
            if (sheet.Gear.BagFull) return false;
            made = ItemGenerator.Roll(_db.Items, sheet.Level, rng, reward.ItemBase, reward.ItemRarity);
            sheet.Gear.AddToBag(made);
        }
        if (reward.Gold > 0) sheet.Gear.AddGold(reward.Gold);
        // The grantXp callback, when supplied, replaces sheet.AddXp, and its return value is taken
        // as levels gained.
        int levels = reward.Xp > 0 ? (grantXp?.Invoke(reward.Xp) ?? sheet.AddXp(reward.Xp)) : 0;

        s.Status = QuestStatus.Done;
        result = new QuestTurnIn(reward.Xp, reward.Gold, made, levels);
        Changed?.Invoke(questId);
        return true;
    }

    /// <summary>Where the log stands, for a save - in-progress tallies survive a restart. Completed ones are remembered
    /// so nobody hands the same errand out twice.</summary>
    public IReadOnlyList<QuestRecord> Export() =>
        _states.Values.OrderBy(s => s.Def.Id, StringComparer.Ordinal)
              .Select(s => new QuestRecord(s.Def.Id, s.Status, s.Progress.ToArray()))
              .ToList();

    /// <summary>Put a save's quests back. Unknown ids - content that's since changed - are dropped rather than guessed at;
    /// a quest saved as Ready whose objectives are no longer all met comes back Active.</summary>
    public void Import(IEnumerable<QuestRecord>? records)
    {
        _states.Clear();
        if (records is null) return;
        foreach (var r in records)
        {
            if (!_db.TryQuest(r.Id, out var def)) continue;
            var progress = new int[def.Objectives.Count];
            // Tallies are clamped to 0..Count. Extra saved entries are ignored and missing ones
            // stay at 0, so a changed objective list still loads.
            for (int i = 0; i < progress.Length && i < r.Progress.Count; i++)
                progress[i] = Math.Max(0, Math.Min(def.Objectives[i].Count, r.Progress[i]));
            var s = new QuestState(def, r.Status, progress);
            // A stale Ready is dropped back to Active first; Evaluate can then promote it again
            // from the clamped tallies.
            if (s.Status == QuestStatus.Ready && !s.ObjectivesMet) s.Status = QuestStatus.Active;
            Evaluate(s);
            _states[def.Id] = s;
        }
    }
}

/// <summary>An immutable snapshot of a <see cref="QuestState"/>, ready to put in a save file.</summary>
public sealed class QuestRecord
{
    public string Id { get; }
    public QuestStatus Status { get; }
    public IReadOnlyList<int> Progress { get; }

    public QuestRecord(string id, QuestStatus status, IReadOnlyList<int>? progress)
    {
        Id = id; Status = status;
        Progress = progress ?? Array.Empty<int>();
    }
}
