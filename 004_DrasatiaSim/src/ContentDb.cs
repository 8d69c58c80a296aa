/*
 * Indexes the game content by id. The constructor stores each list and fills one dictionary per
 * kind; lookups then either throw or report absence. Races, classes and skills are required, while
 * the other kinds fall back to empty lists or the empty item catalog. The throwing getters share
 * Get, and the Try methods answer through TryGetValue. Skills can also be found by class through a
 * linear scan.
 */
namespace Drasatia.Sim;

/// <summary>Der festgehaltene Spielstoff; von nun an unveränderlich.</summary>
public sealed class ContentDb
{
    private readonly Dictionary<string, RaceDef> _races = new();
    private readonly Dictionary<string, ClassDef> _classes = new();
    private readonly Dictionary<string, SkillDef> _skills = new();
    private readonly Dictionary<string, CreatureDef> _creatures = new();

    public IReadOnlyList<RaceDef> Races { get; }
    public IReadOnlyList<ClassDef> Classes { get; }
    public IReadOnlyList<SkillDef> Skills { get; }
    public IReadOnlyList<CreatureDef> Creatures { get; }
    public ItemCatalog Items { get; }
    public IReadOnlyList<NpcDef> Npcs { get; }
    public IReadOnlyList<QuestDef> Quests { get; }
    public IReadOnlyList<WaystoneDef> Waystones { get; }

    private readonly Dictionary<string, NpcDef> _npcs = new();
    private readonly Dictionary<string, QuestDef> _quests = new();
    private readonly Dictionary<string, WaystoneDef> _waystones = new();

    /// <summary>
    /// Each Add throws ArgumentException on a duplicate id and ArgumentNullException on a null id,
    /// so one bad entry aborts construction. A null races, classes or skills list throws only after
    /// the optional kinds have already been indexed.
    /// </summary>
    public ContentDb(IReadOnlyList<RaceDef> races, IReadOnlyList<ClassDef> classes, IReadOnlyList<SkillDef> skills, IReadOnlyList<CreatureDef> creatures = null, ItemCatalog items = null, IReadOnlyList<NpcDef> npcs = null, IReadOnlyList<QuestDef> quests = null, IReadOnlyList<WaystoneDef> waystones = null)
    {
        Waystones = waystones ?? Array.Empty<WaystoneDef>();
        foreach (var w in Waystones) _waystones.Add(w.Id, w);
        Npcs = npcs ?? Array.Empty<NpcDef>();
        Quests = quests ?? Array.Empty<QuestDef>();
        foreach (var n in Npcs) _npcs.Add(n.Id, n);
        foreach (var q in Quests) _quests.Add(q.Id, q);
        Items = items ?? ItemCatalog.Empty;
        Creatures = creatures ?? Array.Empty<CreatureDef>();
        foreach (var c in Creatures) _creatures.Add(c.Id, c);
        Races = races ?? throw new ArgumentNullException(nameof(races));
        Classes = classes ?? throw new ArgumentNullException(nameof(classes));
        Skills = skills ?? throw new ArgumentNullException(nameof(skills));
        foreach (var r in races) _races.Add(r.Id, r);
        foreach (var c in classes) _classes.Add(c.Id, c);
        foreach (var s in skills) _skills.Add(s.Id, s);
    }

    /// <summary>
    /// These getters throw KeyNotFoundException naming the kind in German; for example,
    /// Creature("x") with an unknown id reports Gegner "x".
    /// </summary>
    public RaceDef Race(string id) => Get(_races, id, "Rasse");
    public ClassDef Class(string id) => Get(_classes, id, "Klasse");
    public SkillDef Skill(string id) => Get(_skills, id, "Fertigkeit");
    public CreatureDef Creature(string id) => Get(_creatures, id, "Gegner");
    /// <summary>
    /// Unlike the getters, the Try methods pass id straight to TryGetValue, so a null id throws
    /// instead of returning false.
    /// </summary>
    public bool TryCreature(string id, out CreatureDef c) => _creatures.TryGetValue(id, out c);
    public NpcDef Npc(string id) => Get(_npcs, id, "NPC");
    public bool TryNpc(string id, out NpcDef n) => _npcs.TryGetValue(id, out n);
    public QuestDef Quest(string id) => Get(_quests, id, "Quest");
    public bool TryQuest(string id, out QuestDef q) => _quests.TryGetValue(id, out q);
    public bool TryWaystone(string id, out WaystoneDef w) => _waystones.TryGetValue(id, out w);

    public bool TryRace(string id, out RaceDef race) => _races.TryGetValue(id, out race);
    public bool TryClass(string id, out ClassDef cls) => _classes.TryGetValue(id, out cls);
    public bool TrySkill(string id, out SkillDef skill) => _skills.TryGetValue(id, out skill);

    /// <summary>Die Fertigkeiten einer Klasse, in der Reihenfolge des Spielstoffs.</summary>
    public IEnumerable<SkillDef> SkillsOfClass(string classId)
    {
        // Scans all skills lazily, once per enumeration. A null classId matches skills whose
        // ClassId is null.
        foreach (var s in Skills)
            if (s.ClassId == classId) yield return s;
    }

    /// <summary>Die eigene Begabung einer Rasse.</summary>
    public SkillDef RacialAbility(RaceDef race) => Skill(race.RacialAbilityId);

    /// <summary>
    /// Checking id for null first turns a null lookup into the same KeyNotFoundException that an
    /// unknown id gets.
    /// </summary>
    private static T Get<T>(Dictionary<string, T> map, string id, string what)
        => id is not null && map.TryGetValue(id, out var v) ? v : throw new KeyNotFoundException($"{what} \"{id}\" gibt es nicht.");
}
