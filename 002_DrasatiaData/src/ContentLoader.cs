/*
 * Turns the text of the content files, keyed by file name, into a ContentDb of races, classes,
 * skills, creatures, items and the optional world data. Parsing does not stop at the first
 * problem: every reader reports errors into one shared Ctx, substitutes a fallback value and
 * carries on. Load throws a single ContentException with every collected message at the end.
 * Classes, races, skills and creatures are read first, then cross-checked, then items and world
 * are read against them. Ctx also remembers the current file for error prefixes and the set of all
 * IDs seen so far, so IDs must be unique across every file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Drasatia.Sim;

namespace Drasatia.Data
{
    /// <summary>
    /// Lädt Völker, Klassen und Fertigkeiten aus JSON-Dateien.
    /// </summary>
    public static class ContentLoader
    {
        /// <summary>
        /// These names serve both as keys into the dictionary that Load takes and as file names
        /// relative to the directory that LoadDirectory reads.
        /// </summary>
        public const string RacesFile = "races.json";

        /// <summary>Klassen, Werte und Profi-Ausstattung.</summary>
        public const string ClassesFile = "classes.json";

        /// <summary>Alle Fertigkeiten; Rassenfähigkeiten sind die mit <c>race</c>.</summary>
        public const string SkillsFile = "skills.json";

        /// <summary>Gegner mit Level, Werte, Angriff und Aussehen.</summary>
        public const string CreaturesFile = "creatures.json";

        /// <summary>Seltenheiten, Grundgegenstände, Affixe, Einzigartige und Sets.</summary>
        public const string ItemsFile = "items.json";

        /// <summary>Wegsteine, NPCs und Quests; optional.</summary>
        public const string WorldFile = "world.json";

        /// <summary>
        /// Only these five files are required; WorldFile is left out so LoadDirectory treats it as
        /// optional.
        /// </summary>
        public static readonly string[] Files = {RacesFile, ClassesFile, SkillsFile, CreaturesFile, ItemsFile};

        /// <summary>Erwartete Dateiversion je Inhaltsdatei.</summary>
        public static readonly Dictionary<string, int> Versions = new Dictionary<string, int>
        {
            [RacesFile] = 1, [ClassesFile] = 1, [SkillsFile] = 2, [CreaturesFile] = 1, [ItemsFile] = 1, [WorldFile] = 1,
        };

        /// <summary>Fassung, die diese Spielversion erwartet.</summary>
        public const int FormatVersion = 1;

        /// <summary>
        /// The pattern accepts a lowercase letter followed by 1 to 47 of a–z, 0–9 or underscore, so
        /// IDs are 2 to 48 characters long. For example "ab" and "wolf_2" pass, while "a", "Wolf"
        /// and "2wolf" fail.
        /// </summary>
        private static readonly Regex IdPattern = new Regex(@"^[a-z][a-z0-9_]{1,47}$");

        /// <summary>
        /// Lädt alle Inhaltsdateien aus <paramref name="directory"/> und prüft sie gemeinsam.
        /// Wirft <see cref="ContentException"/> mit der Liste aller Fehler.
        /// </summary>
        public static ContentDb LoadDirectory(string directory)
        {
            // This maps a file name to its raw text and is filled in the same shape that Load
            // expects.
            var files = new Dictionary<string, string>();
            // All absent required files are collected first, so one exception names every one of
            // them rather than only the first.
            var missing = new List<string>();
            foreach (string f in Files)
            {
                string path = Path.Combine(directory, f);
                // Files are read as UTF-8 text; their content is not parsed until Load runs.
                if (File.Exists(path)) files[f] = File.ReadAllText(path, Encoding.UTF8);
                else missing.Add(f + ": Datei fehlt (" + path + ")");
            }
            // The method throws before any parsing, so content errors are only reported once every
            // required file exists.
            if (missing.Count > 0) throw new ContentException(missing);
            // The world file is added only when it exists; without that key Load skips ReadWorld
            // and returns empty NPC, quest and waystone lists.
            string world = Path.Combine(directory, WorldFile);
            if (File.Exists(world)) files[WorldFile] = File.ReadAllText(world, Encoding.UTF8);
            return Load(files);
        }

        /// <summary>Lädt die Inhaltsdateien aus <paramref name="files"/> (Dateiname → Inhalt).</summary>
        public static ContentDb Load(IReadOnlyDictionary<string, string> files)
        {
            // A fresh context per call means the error list and the global ID set never carry over
            // from an earlier load.
            var ctx = new Ctx();

            // Classes are read before races, skills and creatures. Because IDs share one global
            // set, this order decides which of two entries with the same ID is reported as the
            // duplicate.
            var classes = new List<ClassDef>();
            // Root also sets ctx.File, so node-based errors raised while reading these entries are
            // prefixed with classes.json.
            foreach (JsonNode n in ctx.Root(files, ClassesFile, "classes"))
            {
                // A null result means the entry had no usable or unique ID; its errors are already
                // recorded and the entry is left out of every later check.
                ClassDef c = ReadClass(ctx, n);
                if (c != null) classes.Add(c);
            }

            var races = new List<RaceDef>();
            foreach (JsonNode n in ctx.Root(files, RacesFile, "races"))
            {
                RaceDef r = ReadRace(ctx, n);
                if (r != null) races.Add(r);
            }

            var skills = new List<SkillDef>();
            foreach (JsonNode n in ctx.Root(files, SkillsFile, "skills"))
            {
                SkillDef s = ReadSkill(ctx, n);
                if (s != null) skills.Add(s);
            }

            var creatures = new List<CreatureDef>();
            foreach (JsonNode n in ctx.Root(files, CreaturesFile, "creatures"))
            {
                CreatureDef c = ReadCreature(ctx, n);
                if (c != null) creatures.Add(c);
            }

            // The cross-checks run even after earlier errors, but they only see the entries that
            // got as far as a valid ID.
            CrossCheck(ctx, races, classes, skills);
            CrossCheckCreatures(ctx, races, skills, creatures);
            // Items are read after creatures because the loop below checks every unique drop
            // source against the creature list.
            ItemCatalog items = ReadItems(ctx, files);
            foreach (UniqueDef q in items.Uniques)
            {
                // Each dropsFrom name must be a known creature whose IsBoss is true. For example,
                // a unique that lists an ordinary wolf is reported even though the wolf exists.
                foreach (string src in q.DropsFrom)
                {
                    // This is a linear search per drop source; creature IDs are unique, so at most
                    // one match exists.
                    CreatureDef m = creatures.Find(x => x.Id == src);
                    if (m == null)
                        ctx.Err(ItemsFile, "Einzigartiges \"" + q.Id + "\": unbekannter Gegner \"" + src + "\" in dropsFrom");
                    else if (!m.IsBoss)
                        ctx.Err(ItemsFile, "Einzigartiges \"" + q.Id + "\": \"" + src + "\" ist kein Endgegner");
                }
            }
            // These lists stay empty when no world file is present, and the ContentDb still
            // receives them.
            var npcs = new List<NpcDef>();
            var quests = new List<QuestDef>();
            var waystones = new List<WaystoneDef>();
            // ReadWorld fills the three lists in place rather than returning them.
            if (files.ContainsKey(WorldFile)) ReadWorld(ctx, files, creatures, items, npcs, quests, waystones);

            // A ContentDb is returned only when no reader or check recorded any error. Otherwise
            // the full list goes into one exception.
            if (ctx.Errors.Count > 0) throw new ContentException(ctx.Errors);

            return new ContentDb(races, classes, skills, creatures, items, npcs, quests, waystones);
        }

        // --------------------------------------------------------- Klassen

        private static ClassDef ReadClass(Ctx ctx, JsonNode n)
        {
            // Obj reports any key that is not in this list, with the one exception of "$comment".
            var o = new Obj(ctx, n, "id", "name", "description", "resource", "primary", "spellAttr", "hpFactor",
                "gear", "weapons", "palette");
            // A null ID ends the entry. ReadClass returns null, and Load drops the class.
            string id = o.Id("classes");
            if (id == null) return null;
            // The primary attribute is required. An unknown value is reported, and the parser's
            // fallback of Attr.Str is used in its place.
            Attr primary = o.Enum<Attr>("primary", ParseAttr, true);
            // When spellAttr is absent it falls back to the primary attribute rather than to a
            // fixed default.
            Attr spellAttr = o.Has("spellAttr") ? o.Enum<Attr>("spellAttr", ParseAttr, true) : primary;
            // hpFactor has no fallback, so it is required. A missing or out-of-range value such as
            // 3.0 is reported and comes back as the minimum of 0.5.
            float hp = (float)o.Number("hpFactor", 0.5, 2.0);
            // Gear is optional and yields an empty list when absent; invalid and repeated IDs are
            // dropped by IdList.
            IReadOnlyList<string> gear = o.Has("gear")
                ? o.IdList("gear", false)
                : Array.Empty<string>();
            // Both hands stay null when "weapons" is absent or a slot is not given.
            string mainHand = null, offHand = null;
            JsonNode w = o.Raw("weapons");
            if (w != null)
            {
                // A weapons value that is not an object gets a single error, and its members are
                // never looked at.
                if (w.Kind != JsonKind.Object) ctx.Err(w, "Klasse \"" + id + "\": \"weapons\" muss ein Objekt mit main/off sein");
                else foreach (KeyValuePair<string, JsonNode> kv in w.Members)
                {
                    // Each slot value must be a string that matches IdPattern; only the keys
                    // "main" and "off" are accepted.
                    if (kv.Value.Kind != JsonKind.String || !IdPattern.IsMatch(kv.Value.String))
                        ctx.Err(kv.Value, "Klasse \"" + id + "\": weapons." + kv.Key + " muss eine ID sein");
                    else if (kv.Key == "main") mainHand = kv.Value.String;
                    else if (kv.Key == "off") offHand = kv.Value.String;
                    else ctx.Err(kv.Value, "Klasse \"" + id + "\": unbekannter Waffenplatz \"" + kv.Key + "\" (main, off)");
                }
            }
            // The name and the resource are required, and the description is optional. Arguments
            // are evaluated left to right, so their errors appear in that order.
            return new ClassDef(id, o.Text("name", true),
                o.Enum<ResourceKind>("resource", ParseResource, true), primary, spellAttr, hp, o.Text("description"),
                gear, mainHand, offHand, ReadPalette(o));
        }

        /// <summary>
        /// This reads one race entry, including its optional appearance presets. It returns null
        /// when the entry has no valid, unique ID.
        /// </summary>
        private static RaceDef ReadRace(Ctx ctx, JsonNode n)
        {
            // These are the keys that a race entry may use.
            var o = new Obj(ctx, n, "id", "name", "description", "bonus", "racialAbility", "classes", "palette",
                "presets");
            string id = o.Id("races");
            if (id == null) return null;
            // racialAbility goes through RefId, which treats the key as required. A race without
            // it is reported, and it is then left with a null ability ID. The list of allowed
            // classes is required too.
            RaceDef race = new RaceDef(
                id,
                o.Text("name", true),
                ReadBonus(o),
                o.RefId("racialAbility"),
                o.IdList("classes", true),
                o.Text("description"),
                ReadPalette(o));
            // Presets are optional and are stored per gender in the race's Presets dictionary
            // after the RaceDef has been built.
            JsonNode p = o.Raw("presets");
            if (p != null)
            {
                // When presets is not an object, the race keeps whatever Presets holds by default,
                // and one error is recorded.
                if (p.Kind != JsonKind.Object) ctx.Err(p, "Volk \"" + id + "\": presets { \"male\": [ … ], \"female\": [ … ] }");
                else foreach (KeyValuePair<string, JsonNode> kv in p.Members)
                {
                    // Only the keys "male" and "female" are mapped. Any other key is reported and
                    // skipped, and the loop goes on with the next key.
                    Gender g;
                    if (kv.Key == "male") g = Gender.Male;
                    else if (kv.Key == "female") g = Gender.Female;
                    else { ctx.Err(kv.Value, "Volk \"" + id + "\": presets nur male/female"); continue; }
                    // A gender whose value is not an array is skipped, so that gender gets no
                    // preset list from this entry.
                    if (kv.Value.Kind != JsonKind.Array)
                    {
                        ctx.Err(kv.Value, "Volk \"" + id + "\": presets." + kv.Key + " muss eine Liste sein");
                        continue;
                    }
                    var list = new List<AppearancePreset>();
                    foreach (JsonNode e in kv.Value.Items)
                    {
                        // Each preset is an object. Only the name is required, and every look
                        // value falls back to a neutral default.
                        var a = new Obj(ctx, e, "name", "height", "skinTone", "hair", "hairTone", "beard");
                        // The allowed ranges are: height from 0.94 to 1.06 with a default of 1.0,
                        // skinTone from 0 to 3, hair and hairTone from 0 to 4, and beard from 0 to
                        // 2. Integers default to 0, and a fractional value is reported and
                        // replaced by the minimum.
                        var look = new Appearance(
                            (float)a.Number("height", 0.94, 1.06, 1.0),
                            a.Int("skinTone", 0, 3, 0), a.Int("hair", 0, 4, 0), a.Int("hairTone", 0, 4, 0),
                            a.Int("beard", 0, 2, 0));
                        list.Add(new AppearancePreset(a.Text("name", true), look));
                    }
                    // Assigning replaces any list already stored for that gender instead of
                    // appending to it.
                    race.Presets[g] = list;
                }
            }
            return race;
        }

        /// <summary>
        /// Die Materialnamen, die in einer <c>palette</c> eingefärbt werden dürfen.
        /// </summary>
        public static readonly string[] PaletteMaterials =
        {
            "cloth", "cloth_dark", "leather", "metal", "metal_trim", "robe", "hood", "wrap",
            "hair",
        };

        /// <summary>
        /// Shared by classes, races, creature looks and NPC looks. It never returns null: an absent
        /// or invalid palette gives an empty dictionary.
        /// </summary>
        private static IReadOnlyDictionary<string, Rgb> ReadPalette(Obj o)
        {
            var pal = new Dictionary<string, Rgb>();
            JsonNode p = o.Raw("palette");
            if (p == null) return pal;
            // A non-object palette is reported once, and an empty dictionary is returned.
            if (p.Kind != JsonKind.Object) { o.Ctx.Err(p, "\"palette\" muss ein Objekt sein"); return pal; }
            // One out variable is reused for every member, and it is read only after a successful
            // TryParse.
            Rgb c = default(Rgb);
            foreach (KeyValuePair<string, JsonNode> kv in p.Members)
            {
                // A key must both match IdPattern and be one of PaletteMaterials. For example,
                // "metal" is accepted, while "gold" is reported together with the full list of
                // allowed names.
                if (!IdPattern.IsMatch(kv.Key) || !PaletteMaterials.Contains(kv.Key))
                    o.Ctx.Err(kv.Value, "palette: \"" + kv.Key + "\" ist kein Materialname ("
                        + string.Join(", ", PaletteMaterials) + ")");
                else if (kv.Value.Kind != JsonKind.String || !Rgb.TryParse(kv.Value.String, out c))
                    o.Ctx.Err(kv.Value, "palette." + kv.Key + ": Farbe als \"#rrggbb\" erwartet");
                else
                    pal[kv.Key] = c;
            }
            // Only the members that passed both checks are included.
            return pal;
        }

        /// <summary>
        /// This builds an attribute set from an optional "bonus" object by starting at
        /// AttributeSet.Zero and adding each valid member.
        /// </summary>
        private static AttributeSet ReadBonus(Obj o)
        {
            JsonNode b = o.Raw("bonus");
            // An absent bonus means no change to any attribute.
            if (b == null) return AttributeSet.Zero;
            if (b.Kind != JsonKind.Object) { o.Ctx.Err(b, "\"bonus\" muss ein Objekt sein"); return AttributeSet.Zero; }
            AttributeSet s = AttributeSet.Zero;
            foreach (KeyValuePair<string, JsonNode> kv in b.Members)
            {
                // Keys go through ParseAttr, so only str, sta, agi, dex, int and wis are accepted.
                if (!ParseAttr(kv.Key, out Attr a))
                    o.Ctx.Err(kv.Value, "Unbekanntes Attribut \"" + kv.Key + "\" in bonus (str, sta, agi, dex, int, wis)");
                else if (kv.Value.Kind != JsonKind.Number || kv.Value.Number != Math.Floor(kv.Value.Number) || Math.Abs(kv.Value.Number) > 10)
                    o.Ctx.Err(kv.Value, "bonus." + kv.Key + " muss eine ganze Zahl von -10 bis 10 sein");
                else
                    s = s.Add(a, (int)kv.Value.Number);
            }
            // Invalid members are left out of the total instead of being clamped.
            return s;
        }

        // ---------------------------------------------------- Fertigkeiten

        private static SkillDef ReadSkill(Ctx ctx, JsonNode n)
        {
            // Skills use the widest key list, because the fields of SkillCombat are read from the
            // same object.
            var o = new Obj(ctx, n, "id", "name", "description", "class", "race", "kind", "target", "cost", "gain",
                "cooldown", "maxRank", "level", "tier", "requires",
                "range", "radius", "projectile", "chain", "damage", "heal", "effects", "passive", "summon");
            string id = o.Id("skills");
            if (id == null) return null;

            // RefId hands back even a badly formed ID after reporting it, so such a value still
            // counts as present in the check below.
            string classId = o.Has("class") ? o.RefId("class") : null;
            string raceId = o.Has("race") ? o.RefId("race") : null;
            // The two sides are equal when both are null or both are set. Either case is reported,
            // because a skill must belong to exactly one class or one race.
            if ((classId == null) == (raceId == null))
                ctx.Err(n, "Fertigkeit \"" + id + "\": genau eines von \"class\" oder \"race\" angeben");

            // An unknown kind is reported, and ParseKind supplies Active as the fallback.
            SkillKind kind = o.Enum<SkillKind>("kind", ParseKind, true);
            // An absent target becomes None. An unknown target is also turned into None by
            // ParseTarget, so an active skill with a misspelled target gets a second error for
            // lacking a target.
            SkillTarget target = o.Has("target") ? o.Enum<SkillTarget>("target", ParseTarget, true) : SkillTarget.None;
            // Passive skills must have no target, and active skills must have one.
            if (kind == SkillKind.Passive && target != SkillTarget.None)
                ctx.Err(n, "Fertigkeit \"" + id + "\": passive Fertigkeiten haben kein \"target\"");
            if (kind == SkillKind.Active && target == SkillTarget.None)
                ctx.Err(n, "Fertigkeit \"" + id + "\": aktive Fertigkeiten brauchen \"target\"");

            // Ranges and defaults: cost and gain from 0 to 1000, defaulting to 0; cooldown from 0
            // to 3600 seconds, defaulting to 0; maxRank from 1 to 5; level from 1 to
            // Rules.LevelCap; and tier from 1 to 10. All of these default to 1 except cost, gain
            // and cooldown.
            return new SkillDef(
                id, o.Text("name", true), o.Text("description"), classId, raceId, kind, target,
                o.Int("cost", 0, 1000, 0), o.Int("gain", 0, 1000, 0),
                (float)o.Number("cooldown", 0, 3600, 0),
                o.Int("maxRank", 1, 5, 1), o.Int("level", 1, Rules.LevelCap, 1), o.Int("tier", 1, 10, 1),
                o.Has("requires") ? o.IdList("requires", false) : Array.Empty<string>(),
                ReadCombat(ctx, o, id, kind, target));
        }

        /// <summary>
        /// This reads the combat block of a skill from the same object as the skill, and then
        /// checks that the block fits the skill's kind and target.
        /// </summary>
        private static SkillCombat ReadCombat(Ctx ctx, Obj o, string id, SkillKind kind, SkillTarget target)
        {
            // All four values are optional and default to 0. An out-of-range value is reported and
            // comes back as the minimum, which is also 0.
            float range = (float)o.Number("range", 0, 60, 0);
            float radius = (float)o.Number("radius", 0, 20, 0);
            float projectile = (float)o.Number("projectile", 0, 120, 0);
            int chain = o.Int("chain", 0, 10, 0);

            // Damage is optional. Inside it, min and max default to 0, while scale and school are
            // required.
            DamageSpec damage = null;
            JsonNode d = o.Raw("damage");
            if (d != null)
            {
                // When damage is not an object, Obj reports it, and the required scale and school
                // are then reported as missing as well.
                var dd = new Obj(ctx, d, "min", "max", "scale", "school");
                int min = dd.Int("min", 0, 100000, 0), max = dd.Int("max", 0, 100000, 0);
                // The inverted range is reported, but the values are kept as given. For example,
                // min 10 and max 5 still produce a DamageSpec(10, 5, …).
                if (max < min) ctx.Err(d, "\"" + id + "\": damage.max < damage.min");
                damage = new DamageSpec(min, max, dd.Enum<ScaleKind>("scale", ParseScale, true), dd.Enum<School>("school", ParseSchool, true));
            }
            HealSpec heal = null;
            JsonNode h = o.Raw("heal");
            if (h != null)
            {
                // Heal may be flat (min and max), a fraction of health (pct from 0 to 1), or both.
                var hh = new Obj(ctx, h, "min", "max", "scale", "pct");
                float pct = (float)hh.Number("pct", 0, 1, 0);
                int min = hh.Int("min", 0, 100000, 0), max = hh.Int("max", 0, 100000, 0);
                // Because max defaults to 0, {"min": 5} alone fails this check, while {"pct": 0.2}
                // passes it.
                if (pct <= 0 && max <= 0) ctx.Err(h, "\"" + id + "\": heal braucht min/max oder pct");
                // Heal scaling defaults to Spell when "scale" is absent.
                heal = new HealSpec(min, max, hh.Has("scale") ? hh.Enum<ScaleKind>("scale", ParseScale, true) : ScaleKind.Spell, pct);
            }
            var effects = new List<EffectSpec>();
            JsonNode ef = o.Raw("effects");
            if (ef != null)
            {
                // Effects must be an array. Each entry needs a type and a duration from 0.1 to
                // 600, because duration has no fallback.
                if (ef.Kind != JsonKind.Array) ctx.Err(ef, "\"" + id + "\": effects muss eine Liste sein");
                else foreach (JsonNode e in ef.Items)
                {
                    var eo = new Obj(ctx, e, "type", "amount", "duration", "school");
                    EffectType t = eo.Enum<EffectType>("type", ParseEffect, true);
                    // amount ranges from -1 to 10000 and defaults to 0. The type-specific checks
                    // below narrow it further.
                    float amt = (float)eo.Number("amount", -1, 10000, 0);
                    float dur = (float)eo.Number("duration", 0.1, 600);
                    // For slow, amount must lie in the half-open range (0, 0.95]. For example, 0.3
                    // passes, while both 0 and 1 are reported.
                    if (t == EffectType.Slow && (amt <= 0 || amt > 0.95f))
                        ctx.Err(e, "\"" + id + "\": slow.amount 0..0,95");
                    // For dot, amount must be positive, so the default of 0 is rejected.
                    if (t == EffectType.Dot && amt <= 0)
                        ctx.Err(e, "\"" + id + "\": dot braucht amount (Schaden/s)");
                    // Effect school defaults to Physical when absent.
                    effects.Add(new EffectSpec(t, amt, dur, eo.Has("school") ? eo.Enum<School>("school", ParseSchool, true) : School.Physical));
                }
            }
            PassiveSpec passive = null;
            JsonNode ps = o.Raw("passive");
            if (ps != null)
            {
                // A passive block needs both stat and perRank, with perRank from 0 to 1000,
                // because neither key has a fallback.
                var po = new Obj(ctx, ps, "stat", "perRank");
                passive = new PassiveSpec(po.Enum<PassiveStat>("stat", ParsePassive, true), (float)po.Number("perRank", 0, 1000));
            }
            SummonSpec summon = null;
            JsonNode sm = o.Raw("summon");
            if (sm != null)
            {
                // The summoned creature ID is only checked for form here. Whether that creature
                // exists is checked later in CrossCheckCreatures.
                var so = new Obj(ctx, sm, "creature", "duration");
                summon = new SummonSpec(so.RefId("creature"), (float)so.Number("duration", 1, 3600));
            }

            // These checks use the values read above. A passive skill must carry a passive block,
            // and an active skill needs at least one of damage, heal, effects or summon.
            if (kind == SkillKind.Passive && passive == null)
                ctx.Err(o.Node, "\"" + id + "\": passive Fertigkeit braucht \"passive\"");
            if (kind == SkillKind.Active && damage == null && heal == null && effects.Count == 0 && summon == null)
                ctx.Err(o.Node, "\"" + id + "\": aktive Fertigkeit ohne Wirkung (damage/heal/effects/summon)");
            // Since an invalid range comes back as 0, a range of 70 on an enemy-target skill gives
            // both the out-of-range error and this error.
            if ((target == SkillTarget.Enemy || target == SkillTarget.Ground) && range <= 0)
                ctx.Err(o.Node, string.Format("\"{0}\": Ziel {1} braucht \"range\"", id, target));
            // Only damaging Area or Ground skills need a radius. A non-damaging area skill passes
            // this check with radius 0.
            if ((target == SkillTarget.Area || target == SkillTarget.Ground) && damage != null && radius <= 0)
                ctx.Err(o.Node, "\"" + id + "\": Flächenschaden braucht \"radius\"");

            // The combat block is built even when checks have failed. The recorded errors stop
            // Load later anyway.
            return new SkillCombat(range, radius, projectile, chain, damage, heal, effects, passive, summon);
        }

        // --------------------------------------------------------- Gegner

        private static CreatureDef ReadCreature(Ctx ctx, JsonNode n)
        {
            // These are the keys that a creature entry may use. The nested objects (attack, look
            // and phases) get their own key lists below.
            var o = new Obj(ctx, n, "id", "name", "description", "family", "levels", "hp", "hpPerLevel", "armor",
                "attack", "speed", "aggroRadius", "leashRadius", "xp", "look", "phases");
            string id = o.Id("creatures");
            if (id == null) return null;

            // Both levels default to 1, so the CreatureDef can still be built when "levels" is
            // malformed.
            int lo = 1, hi = 1;
            JsonNode lv = o.Raw("levels");
            // levels must be an array of exactly two numbers.
            if (lv == null || lv.Kind != JsonKind.Array || lv.Items.Count != 2
                || lv.Items[0].Kind != JsonKind.Number || lv.Items[1].Kind != JsonKind.Number)
                ctx.Err(n, "Gegner \"" + id + "\": \"levels\" muss [min, max] sein");
            else
            {
                // The cast truncates toward zero, so [2.7, 5] gives a minimum level of 2 without
                // an error.
                lo = (int)lv.Items[0].Number;
                hi = (int)lv.Items[1].Number;
                // The range must start at 1 or above, end at LevelCap or below, and not be
                // inverted. A minimum above the cap is caught by one of the other two conditions.
                if (lo < 1 || hi > Rules.LevelCap || hi < lo)
                    ctx.Err(lv, string.Format("Gegner \"{0}\": Level 1..{1}, min ≤ max", id, Rules.LevelCap));
            }

            // Attack is required. A missing attack leaves it null and records an error.
            AttackSpec attack = null;
            JsonNode a = o.Raw("attack");
            if (a == null) ctx.Err(n, "Gegner \"" + id + "\": \"attack\" fehlt");
            else
            {
                var ao = new Obj(ctx, a, "min", "max", "perLevel", "interval", "range", "school", "projectile");
                // min, max, interval (0.3 to 10), range (0.5 to 60) and school are required.
                // perLevel and projectile default to 0.
                attack = new AttackSpec(
                    (float)ao.Number("min", 0, 10000), (float)ao.Number("max", 0, 10000),
                    (float)ao.Number("perLevel", 0, 1000, 0), (float)ao.Number("interval", 0.3, 10),
                    (float)ao.Number("range", 0.5, 60), ao.Enum<School>("school", ParseSchool, true),
                    (float)ao.Number("projectile", 0, 120, 0));
            }

            // Look is required. Either a race body or a separate model must be given.
            CreatureLook look = null;
            JsonNode lk = o.Raw("look");
            if (lk == null) ctx.Err(n, "Gegner \"" + id + "\": \"look\" fehlt");
            else
            {
                var lo2 = new Obj(ctx, lk, "race", "gender", "skin", "gear", "palette", "weapon", "idle", "move",
                    "attack", "hit", "death", "scale", "model");
                // model is optional. When it is set, gender and race may both be left out.
                string model = lo2.Has("model") ? lo2.RefId("model") : null;
                // Gender is required unless a model is given and gender is absent; in that case it
                // defaults to "m".
                string gender = lo2.Has("gender") || model == null ? lo2.Str("gender", true) : "m";
                // Only "m" and "f" are valid. A missing or invalid gender ends up as Male below,
                // and an error is recorded.
                if (gender != null && gender != "m" && gender != "f")
                    ctx.Err(lk, "Gegner \"" + id + "\": gender \"m\" oder \"f\"");
                // This out variable is reused and copied into the nullable skin only when TryParse
                // succeeds.
                Rgb c = default(Rgb);
                Rgb? skin = null;
                // skin is optional. When present, it must parse as a color, or an error is
                // recorded and skin stays null.
                string sk = lo2.Has("skin") ? lo2.Str("skin", true) : null;
                if (sk != null)
                {
                    if (Rgb.TryParse(sk, out c)) skin = c;
                    else ctx.Err(lk, "Gegner \"" + id + "\": skin \"#rrggbb\"");
                }
                // When neither race nor model is present, RefId below also reports race as a
                // missing required field, so that case yields two messages.
                if (model == null && !lo2.Has("race")) ctx.Err(lk, "Gegner \"" + id + "\": \"race\" oder \"model\" angeben");
                // raceId is null only for a model with no race. CrossCheckCreatures skips the race
                // lookup for a null race.
                string raceId = model != null && !lo2.Has("race") ? null : lo2.RefId("race");
                // The five strings from idle through death are required non-empty texts. scale
                // ranges from 0.5 to 3 and defaults to 1, and gear, palette and weapon are
                // optional.
                look = new CreatureLook(
                    raceId, gender == "f" ? Gender.Female : Gender.Male, skin,
                    lo2.Has("gear") ? lo2.IdList("gear", false) : Array.Empty<string>(),
                    ReadPalette(lo2), lo2.Has("weapon") ? lo2.RefId("weapon") : null,
                    lo2.Str("idle", true), lo2.Str("move", true), lo2.Str("attack", true), lo2.Str("hit", true),
                    lo2.Str("death", true), (float)lo2.Number("scale", 0.5, 3, 1), model);
            }

            // Phases are optional and must be ordered by strictly falling health thresholds.
            var phases = new List<BossPhase>();
            JsonNode ph = o.Raw("phases");
            if (ph != null)
            {
                if (ph.Kind != JsonKind.Array) ctx.Err(ph, "Gegner \"" + id + "\": \"phases\" muss eine Liste sein");
                else
                {
                    // The first threshold is compared against full health (1). Each threshold must
                    // lie between 0.01 and 0.99.
                    float last = 1f;
                    foreach (JsonNode p in ph.Items)
                    {
                        var o2 = new Obj(ctx, p, "atHp", "summon", "count", "say");
                        float at = (float)o2.Number("atHp", 0.01, 0.99);
                        // For example, 0.75, 0.5, 0.25 passes, while 0.5 followed by 0.6 is
                        // reported.
                        if (at >= last) ctx.Err(p, "Gegner \"" + id + "\": Phasen absteigend nach atHp ordnen");
                        // last is updated even after an error, so the next phase is compared with
                        // the value that failed.
                        last = at;
                        // The phase summon is optional and is checked against the creature list in
                        // CrossCheckCreatures. count ranges from 0 to 8 and defaults to 0, and
                        // "say" is optional text.
                        phases.Add(new BossPhase(at, o2.Has("summon") ? o2.RefId("summon") : null,
                            o2.Int("count", 0, 8, 0), o2.Text("say")));
                    }
                }
            }

            // family falls back to an empty string. speed, aggroRadius, leashRadius and xp have no
            // fallback and are therefore required. hp ranges from 1 to 1000000, and attack or look
            // may be null here after an error.
            return new CreatureDef(
                id, o.Text("name", true), o.Text("description"), o.Str("family", true) ?? "",
                lo, hi,
                o.Int("hp", 1, 1000000, 1), o.Int("hpPerLevel", 0, 100000, 0),
                o.Int("armor", 0, 100000, 0), attack,
                (float)o.Number("speed", 0.5, 20), (float)o.Number("aggroRadius", 0, 100),
                (float)o.Number("leashRadius", 1, 500), (float)o.Number("xp", 0, 100), look,
                phases);
        }

        /// <summary>
        /// This checks references that point from creatures and skills to other content: body
        /// races, summons made by phases, and summons made by skills.
        /// </summary>
        private static void CrossCheckCreatures(Ctx ctx, List<RaceDef> races, List<SkillDef> skills, List<CreatureDef> creatures)
        {
            // Hash sets make each reference check a constant-time lookup instead of a scan through
            // the lists.
            var raceIds = new HashSet<string>();
            foreach (RaceDef r in races) raceIds.Add(r.Id);
            var creatureIds = new HashSet<string>();
            foreach (CreatureDef c in creatures) creatureIds.Add(c.Id);
            // Creatures that use only a model have a null race and are not checked here.
            foreach (CreatureDef m in creatures)
                if (m.Look != null && m.Look.Race != null && !raceIds.Contains(m.Look.Race))
                    ctx.Err(CreaturesFile, "Gegner \"" + m.Id + "\": Körper-Volk \"" + m.Look.Race + "\" gibt es nicht");
            // Der Diener, den eine Phase ruft, muss existieren.
            foreach (CreatureDef m in creatures)
                foreach (BossPhase p in m.Phases)
                    if (p.Summon != null && !creatureIds.Contains(p.Summon))
                        ctx.Err(CreaturesFile, "Gegner \"" + m.Id + "\": gerufener Diener \"" + p.Summon + "\" fehlt");
            // Only skills that have a summon block are checked. The creature they name must have
            // been loaded.
            foreach (SkillDef s in skills)
                if (s.Combat.Summon != null && !creatureIds.Contains(s.Combat.Summon.CreatureId))
                    ctx.Err(SkillsFile, "Fertigkeit \"" + s.Id + "\": beschworener Gegner \"" + s.Combat.Summon.CreatureId + "\" fehlt in creatures.json");
        }

        // ---------------------------------------------------------- Welt

        /// <summary>Lädt Wegsteine, NPCs und Quests; prüft Verweise auf NPCs, Gegner und Belohnungen.</summary>
        private static void ReadWorld(Ctx ctx, IReadOnlyDictionary<string, string> files,
            List<CreatureDef> creatures, ItemCatalog items, List<NpcDef> npcs, List<QuestDef> quests,
            List<WaystoneDef> waystones)
        {
            // The world file may hold npcs, quests and waystones. As in every file, "version" and
            // "$comment" are also allowed.
            JsonNode root = ctx.RootObject(files, WorldFile, "npcs", "quests", "waystones");
            // A missing, unparsable or non-object world file has already been reported, and
            // nothing is read from it.
            if (root == null) return;
            // Waystones are optional and read only when the key exists. npcs and quests go through
            // ArrayOf directly, which reports them as missing.
            if (root["waystones"] != null)
                foreach (JsonNode n in ctx.ArrayOf(root, "waystones"))
                {
                    // A waystone needs an ID, a name and a scene.
                    var wo = new Obj(ctx, n, "id", "name", "scene");
                    string wid = wo.Id("waystones");
                    if (wid == null) continue;
                    string scene = wo.Str("scene", true);
                    // A waystone without a usable scene is reported and not added, but its ID
                    // stays taken in the global set.
                    if (string.IsNullOrEmpty(scene))
                        ctx.Err(n, "Wegstein \"" + wid + "\": \"scene\" fehlt");
                    else
                        waystones.Add(new WaystoneDef(wid, wo.Text("name", true), scene));
                }

            foreach (JsonNode n in ctx.ArrayOf(root, "npcs"))
            {
                // These are the keys that an NPC entry may use.
                var o = new Obj(ctx, n, "id", "name", "title", "greeting", "roles", "look", "trains", "sells");
                string id = o.Id("npcs");
                if (id == null) continue;
                var roles = new List<NpcRole>();
                // roles is optional, so an NPC without roles gets an empty list. Each role string
                // must be one of the five names, and unknown ones are reported and skipped.
                foreach (string r in o.IdList("roles", false))
                {
                    if (r == "quest") roles.Add(NpcRole.Quest);
                    else if (r == "vendor") roles.Add(NpcRole.Vendor);
                    else if (r == "trainer") roles.Add(NpcRole.Trainer);
                    else if (r == "banker") roles.Add(NpcRole.Banker);
                    else if (r == "innkeeper") roles.Add(NpcRole.Innkeeper);
                    else ctx.Err(n, "NPC \"" + id + "\": unbekannte Rolle \"" + r + "\" (quest, vendor, trainer, banker, innkeeper)");
                }
                CreatureLook look = null;
                JsonNode lk = o.Raw("look");
                // Look is required for NPCs. A missing look leaves it null.
                if (lk == null) ctx.Err(n, "NPC \"" + id + "\": \"look\" fehlt");
                else
                {
                    // NPC looks accept fewer keys than creature looks. model, scale and the action
                    // names other than idle are not allowed here.
                    var l = new Obj(ctx, lk, "race", "gender", "skin", "gear", "palette", "weapon", "idle");
                    // Gender is required here and must be "m" or "f". Anything else ends up as
                    // Male, and an error is recorded.
                    string gender = l.Str("gender", true);
                    if (gender != null && gender != "m" && gender != "f")
                        ctx.Err(lk, "NPC \"" + id + "\": gender \"m\" oder \"f\"");
                    Rgb c = default(Rgb);
                    Rgb? skin = null;
                    // skin is optional. A value that does not parse is reported and leaves skin
                    // null.
                    string sk = l.Has("skin") ? l.Str("skin", true) : null;
                    if (sk != null)
                    {
                        if (Rgb.TryParse(sk, out c)) skin = c;
                        else ctx.Err(lk, "NPC \"" + id + "\": skin \"#rrggbb\"");
                    }
                    // race is required. idle defaults to "Idle_Loop" and move is always
                    // "Walk_Loop". The remaining action names and model are null, and scale is
                    // fixed at 1.
                    look = new CreatureLook(
                        l.RefId("race"), gender == "f" ? Gender.Female : Gender.Male, skin,
                        l.Has("gear") ? l.IdList("gear", false) : Array.Empty<string>(),
                        ReadPalette(l), l.Has("weapon") ? l.RefId("weapon") : null,
                        l.Has("idle") ? l.Str("idle", true) : "Idle_Loop",
                        "Walk_Loop", null, null, null, 1f, null);
                }
                // trains stays null when absent. That lets the role check below tell an absent
                // list from an empty one.
                IReadOnlyList<string> trains = o.Has("trains") ? o.IdList("trains", false) : null;
                // A training list is allowed only on an NPC with the trainer role.
                if (trains != null && !roles.Contains(NpcRole.Trainer))
                    ctx.Err(n, "NPC \"" + id + "\": \"trains\" nur mit Rolle trainer");
                List<VendorGoods> sells = null;
                // sells is still parsed when the vendor role is missing. The mismatch is reported,
                // but the list is kept.
                if (o.Has("sells"))
                {
                    if (!roles.Contains(NpcRole.Vendor))
                        ctx.Err(n, "NPC \"" + id + "\": \"sells\" nur mit Rolle vendor");
                    sells = new List<VendorGoods>();
                    // Only weapons, armor and jewelry are accepted. Other values are reported and
                    // left out.
                    foreach (string g in o.IdList("sells", false))
                    {
                        if (g == "weapons") sells.Add(VendorGoods.Weapons);
                        else if (g == "armor") sells.Add(VendorGoods.Armor);
                        else if (g == "jewelry") sells.Add(VendorGoods.Jewelry);
                        else ctx.Err(n, "NPC \"" + id + "\": unbekanntes Sortiment \"" + g + "\" (weapons, armor, jewelry)");
                    }
                }
                // The name and greeting are required, and the title is optional.
                npcs.Add(new NpcDef(id, o.Text("name", true), o.Text("title"), o.Text("greeting", true),
                    roles, look, trains, sells));
            }

            foreach (JsonNode n in ctx.ArrayOf(root, "quests"))
            {
                // These are the keys that a quest entry may use.
                var o = new Obj(ctx, n, "id", "name", "giver", "turnIn", "minLevel", "requires", "offer", "progress",
                    "complete", "objectives", "reward");
                string id = o.Id("quests");
                if (id == null) continue;
                var objs = new List<ObjectiveDef>();
                JsonNode objNode = o.Raw("objectives");
                // A quest needs at least one objective. A missing, non-array or empty list is
                // reported once, and no objectives are read.
                if (objNode == null || objNode.Kind != JsonKind.Array || objNode.Items.Count == 0)
                    ctx.Err(n, "Quest \"" + id + "\": \"objectives\" muss eine nicht-leere Liste sein");
                else
                    foreach (JsonNode on in objNode.Items)
                    {
                        var oo = new Obj(ctx, on, "kind", "target", "count", "chance", "label");
                        // kind is required. The switch maps the four names, and anything unknown
                        // stays Kill after it has been reported.
                        string k = oo.Str("kind", true);
                        ObjectiveKind kind = ObjectiveKind.Kill;
                        switch (k)
                        {
                            case "kill": kind = ObjectiveKind.Kill; break;
                            case "collect": kind = ObjectiveKind.Collect; break;
                            case "talk": kind = ObjectiveKind.Talk; break;
                            case "explore": kind = ObjectiveKind.Explore; break;
                            // A null kind has already been reported by Str as missing or empty, so
                            // no second message is added.
                            case null: break;
                            default:
                                ctx.Err(on, "Quest \"" + id + "\": Zielart \"" + k + "\" unbekannt (kill, collect, talk, explore)");
                                break;
                        }
                        // Talk and Explore objectives have the range 1 to 1, so their count must
                        // be exactly 1. Kill and Collect allow 1 to 1000, and an absent count
                        // gives 1.
                        int cap = kind == ObjectiveKind.Talk || kind == ObjectiveKind.Explore ? 1 : 1000;
                        // target and label are required. chance ranges from 0.01 to 1 and defaults
                        // to 1.
                        objs.Add(new ObjectiveDef(kind, oo.RefId("target"), oo.Int("count", 1, cap, 1),
                            oo.Text("label", true), (float)oo.Number("chance", 0.01, 1, 1)));
                    }
                // Without a reward block, a quest gives no XP, no gold and no item.
                QuestReward reward = new QuestReward(0, 0, null, null);
                JsonNode rw = o.Raw("reward");
                if (rw != null)
                {
                    var r = new Obj(ctx, rw, "xp", "gold", "item", "rarity");
                    // xp and gold range from 0 to 10000000, default to 0 and are stored as long.
                    // item and rarity are optional IDs.
                    reward = new QuestReward(
                        (long)r.Number("xp", 0, 10000000, 0), (long)r.Number("gold", 0, 10000000, 0),
                        r.Has("item") ? r.RefId("item") : null, r.Has("rarity") ? r.RefId("rarity") : null);
                    // A rarity without an item is rejected. An item without a rarity is allowed.
                    if (reward.ItemRarity != null && reward.ItemBase == null)
                        ctx.Err(rw, "Quest \"" + id + "\": \"rarity\" nur zusammen mit \"item\"");
                }
                // giver is required, while turnIn and requires are optional. minLevel ranges from
                // 1 to LevelCap and defaults to 1.
                quests.Add(new QuestDef(id, o.Text("name", true), o.RefId("giver"),
                    o.Has("turnIn") ? o.RefId("turnIn") : null,
                    o.Int("minLevel", 1, Rules.LevelCap, 1),
                    o.Has("requires") ? o.IdList("requires", false) : Array.Empty<string>(),
                    o.Text("offer", true), o.Text("progress", true), o.Text("complete", true),
                    objs, reward));
            }

            // The lookups are built only after every NPC and quest has been read, so quests may
            // refer to NPCs and quests that appear later in the file.
            var npcIds = new HashSet<string>(npcs.Select(x => x.Id));
            var questIds = new HashSet<string>(quests.Select(x => x.Id));
            var creatureIds = new HashSet<string>(creatures.Select(x => x.Id));
            foreach (QuestDef q in quests)
            {
                // GiverId is null only when the giver was missing, which has already been
                // reported.
                if (q.GiverId != null && !npcIds.Contains(q.GiverId))
                    ctx.Err(WorldFile, "Quest \"" + q.Id + "\": Auftraggeber \"" + q.GiverId + "\" gibt es nicht");
                if (q.TurnInId != null && !npcIds.Contains(q.TurnInId))
                    ctx.Err(WorldFile, "Quest \"" + q.Id + "\": Abgabe-NPC \"" + q.TurnInId + "\" gibt es nicht");
                // Each requirement must name a quest other than this one.
                foreach (string r in q.Requires)
                    if (r == q.Id || !questIds.Contains(r))
                        ctx.Err(WorldFile, "Quest \"" + q.Id + "\": Voraussetzung \"" + r + "\" ungültig");
                foreach (ObjectiveDef o in q.Objectives)
                {
                    // Kill and Collect targets are creature IDs, while Talk targets are NPC IDs.
                    if ((o.Kind == ObjectiveKind.Kill || o.Kind == ObjectiveKind.Collect)
                        && o.Target != null && !creatureIds.Contains(o.Target))
                        ctx.Err(WorldFile, "Quest \"" + q.Id + "\": Gegner \"" + o.Target + "\" gibt es nicht");
                    if (o.Kind == ObjectiveKind.Talk && o.Target != null && !npcIds.Contains(o.Target))
                        ctx.Err(WorldFile, "Quest \"" + q.Id + "\": NPC \"" + o.Target + "\" gibt es nicht");
                }
                // A reward item must be the ID of an item base, not of a unique, and its rarity
                // must be a loaded rarity ID.
                if (q.Reward.ItemBase != null && !items.Bases.Any(b => b.Id == q.Reward.ItemBase))
                    ctx.Err(WorldFile, "Quest \"" + q.Id + "\": Belohnung \"" + q.Reward.ItemBase + "\" fehlt in items.json");
                if (q.Reward.ItemRarity != null && !items.Rarities.Any(r => r.Id == q.Reward.ItemRarity))
                    ctx.Err(WorldFile, "Quest \"" + q.Id + "\": Rarität \"" + q.Reward.ItemRarity + "\" fehlt in items.json");
            }
            // Voraussetzungen dürfen keinen Kreis bilden, sonst ist die Quest nie annehmbar.
            var byId = quests.ToDictionary(x => x.Id);
            // For each quest, a depth-first walk follows its requirements and reports the quest
            // when it reaches the quest again. For example, with a requiring b and b requiring a,
            // the walk from a pops b, pushes a and then meets a, so a is reported, and b is
            // reported in the same way. The dictionary cannot hold duplicate keys, because Id()
            // already refused repeated IDs.
            foreach (QuestDef q in quests)
            {
                var seen = new HashSet<string>();
                var stack = new Stack<string>(q.Requires);
                while (stack.Count > 0)
                {
                    string r = stack.Pop();
                    // Reaching the starting quest is a cycle. After one report the walk stops, so
                    // a cycle is reported once per quest.
                    if (r == q.Id) { ctx.Err(WorldFile, "Quest \"" + q.Id + "\": Voraussetzungen bilden einen Kreis"); break; }
                    // seen stops the walk from looping forever on cycles that do not include the
                    // starting quest, and from repeating shared prerequisites.
                    if (!seen.Add(r)) continue;
                    QuestDef pre;
                    // Unknown IDs are skipped here, since they were already reported above.
                    if (byId.TryGetValue(r, out pre)) foreach (string p in pre.Requires) stack.Push(p);
                }
            }
        }

        // --------------------------------------------------------- Beute

        /// <summary>Lädt Seltenheiten, Grundgegenstände, Modifikatoren, Sets und Einzigartige.</summary>
        private static ItemCatalog ReadItems(Ctx ctx, IReadOnlyDictionary<string, string> files)
        {
            // These five arrays are the only top-level keys allowed in items.json, besides
            // "version" and "$comment".
            JsonNode root = ctx.RootObject(files, ItemsFile, "rarities", "bases", "affixes", "uniques", "sets");
            // On a failed root, the empty catalog keeps the unique drop checks in Load and the
            // world reward checks running without items.
            if (root == null) return ItemCatalog.Empty;

            var rarities = new List<RarityDef>();
            foreach (JsonNode n in ctx.ArrayOf(root, "rarities"))
            {
                // A rarity needs color, affixes, budget and weight. None of these has a fallback.
                var o = new Obj(ctx, n, "id", "name", "color", "affixes", "budget", "weight");
                string id = o.Id("rarities");
                if (id == null) continue;
                // color is required. An invalid color leaves col at its default value, and an
                // error is recorded.
                string color = o.Str("color", true);
                Rgb col = new Rgb();
                if (color != null && !Rgb.TryParse(color, out col)) ctx.Err(n, "Rarität \"" + id + "\": color \"#rrggbb\"");
                int min = 0, max = 0;
                JsonNode af = o.Raw("affixes");
                // affixes must be two numbers, giving the minimum and maximum affix count.
                if (af == null || af.Kind != JsonKind.Array || af.Items.Count != 2 ||
                    af.Items[0].Kind != JsonKind.Number || af.Items[1].Kind != JsonKind.Number) ctx.Err(n, "Rarität \"" + id + "\": affixes [min, max]");
                else
                {
                    // These casts truncate, so fractional counts are cut down to whole numbers
                    // without an error.
                    min = (int)af.Items[0].Number;
                    max = (int)af.Items[1].Number;
                    // The counts must satisfy 0 ≤ min ≤ max ≤ 6. For example, [1, 3] passes, while
                    // [3, 1] and [0, 7] are reported.
                    if (min < 0 || max < min || max > 6) ctx.Err(af, "Rarität \"" + id + "\": 0 ≤ min ≤ max ≤ 6");
                }
                // budget ranges from 0.1 to 10 and weight from 0 to 1000.
                rarities.Add(new RarityDef(id, o.Text("name", true), col, min, max,
                    (float)o.Number("budget", 0.1, 10), (float)o.Number("weight", 0, 1000)));
            }

            var bases = new List<ItemBaseDef>();
            foreach (JsonNode n in ctx.ArrayOf(root, "bases"))
            {
                // An item base needs a name and a slot. armor, damagePct, visual, weapon and color
                // are optional.
                var o = new Obj(ctx, n, "id", "name", "slot", "armor", "damagePct", "visual", "weapon", "color");
                string id = o.Id("bases");
                if (id == null) continue;
                string slot = o.Str("slot", true);
                // The slot must be one of ItemBaseDef.SlotKinds. An unknown slot is still stored
                // after it has been reported.
                if (slot != null && Array.IndexOf(ItemBaseDef.SlotKinds, slot) < 0)
                    ctx.Err(n, "Gegenstand \"" + id + "\": unbekannter Platz \"" + slot + "\"");
                float armorMin, armorMax, dmgMin, dmgMax;
                (armorMin, armorMax) = ReadRange(ctx, o, "armor", id);
                (dmgMin, dmgMax) = ReadRange(ctx, o, "damagePct", id);
                Rgb col = new Rgb();
                Rgb? albedo = null;
                // color is optional. When present, it must parse, and only then does albedo get a
                // value.
                if (o.Has("color"))
                {
                    string a = o.Str("color", true);
                    if (a != null && Rgb.TryParse(a, out col)) albedo = col;
                    else ctx.Err(n, "Gegenstand \"" + id + "\": color \"#rrggbb\"");
                }
                bases.Add(new ItemBaseDef(id, o.Text("name", true), slot, armorMin, armorMax, dmgMin, dmgMax,
                    o.Has("visual") ? o.RefId("visual") : null, o.Has("weapon") ? o.RefId("weapon") : null,
                    albedo));
            }

            var affixes = new List<AffixDef>();
            foreach (JsonNode n in ctx.ArrayOf(root, "affixes"))
            {
                // An affix needs kind, stat, min and max. perLevel defaults to 0.
                var o = new Obj(ctx, n, "id", "name", "kind", "stat", "min", "max", "perLevel");
                string id = o.Id("affixes");
                if (id == null) continue;
                string kind = o.Str("kind", true);
                // kind must be "prefix" or "suffix". Any other value, or a missing one, is stored
                // as a suffix, because only "prefix" sets the flag.
                if (kind != null && kind != "prefix" && kind != "suffix") ctx.Err(n, "Affix \"" + id + "\": kind prefix/suffix");
                ItemStat stat = o.Enum<ItemStat>("stat", ParseItemStat, true);
                // min and max are both required and range from 0 to 100000.
                float min = (float)o.Number("min", 0, 100000), max = (float)o.Number("max", 0, 100000);
                if (max < min) ctx.Err(n, "Affix \"" + id + "\": max < min");
                affixes.Add(new AffixDef(id, o.Text("name", true), kind == "prefix", stat, min, max,
                    (float)o.Number("perLevel", 0, 10000, 0)));
            }

            // This runs after rarities and bases have been read, even if some entries failed.
            // Entries that were dropped do not count.
            if (rarities.Count == 0 || bases.Count == 0) ctx.Err(ItemsFile, "mindestens eine Rarität und ein Grundgegenstand nötig");
            // Every slot kind needs at least one base, so adding a kind to SlotKinds makes content
            // without a base for it fail to load.
            foreach (string s in ItemBaseDef.SlotKinds)
                if (!bases.Exists(b => b.SlotKind == s)) ctx.Err(ItemsFile, "kein Grundgegenstand für den Platz \"" + s + "\"");

            var sets = new List<SetDef>();
            // Sets are optional and read before uniques, because a unique can join a set by ID.
            if (root["sets"] != null)
                foreach (JsonNode n in ctx.ArrayOf(root, "sets"))
                {
                    var o = new Obj(ctx, n, "id", "name", "bonuses");
                    string id = o.Id("sets");
                    if (id == null) continue;
                    var bonuses = new List<SetBonusDef>();
                    JsonNode b = o.Raw("bonuses");
                    // bonuses must be a non-empty array. A set with a bad list is reported and not
                    // added, so uniques that name it then get an unknown-set error as well.
                    if (b == null || b.Kind != JsonKind.Array || b.Items.Count == 0)
                        ctx.Err(n, "Set \"" + id + "\": bonuses [ … ]");
                    else
                    {
                        foreach (JsonNode bn in b.Items)
                        {
                            var bo = new Obj(ctx, bn, "pieces", "stats");
                            // pieces is read with Number, ranges from 2 to 8 and has no fallback.
                            // Its stats are read through StatMap, which requires a non-empty stats
                            // object.
                            bonuses.Add(new SetBonusDef((int)bo.Number("pieces", 2, 8),
                                StatMap(ctx, bo, "Set \"" + id + "\"")));
                        }
                        sets.Add(new SetDef(id, o.Text("name", true), bonuses));
                    }
                }

            var uniques = new List<UniqueDef>();
            // Uniques are optional. Each one refers to a base item and may join a set.
            if (root["uniques"] != null)
                foreach (JsonNode n in ctx.ArrayOf(root, "uniques"))
                {
                    var o = new Obj(ctx, n, "id", "name", "lore", "base", "stats", "dropsFrom", "set");
                    string id = o.Id("uniques");
                    if (id == null) continue;
                    string baseId = o.RefId("base");
                    // A unique whose base is unknown is skipped entirely, so its set and drop data
                    // are not checked.
                    ItemBaseDef bd = bases.Find(x => x.Id == baseId);
                    if (bd == null) { ctx.Err(n, "Einzigartiges \"" + id + "\": unbekannter Grundgegenstand \"" + baseId + "\""); continue; }
                    SetDef set = null;
                    if (o.Has("set"))
                    {
                        string sid = o.RefId("set");
                        // An unknown set leaves set null. The unique is still added, but it is not
                        // counted as a set piece.
                        set = sets.Find(x => x.Id == sid);
                        if (set == null) ctx.Err(n, "Einzigartiges \"" + id + "\": unbekanntes Set \"" + sid + "\"");
                    }
                    var drops = new List<string>();
                    JsonNode dn = o.Raw("dropsFrom");
                    // dropsFrom is optional. Its entries are only checked for being strings here;
                    // Load later checks that each one is a boss creature.
                    if (dn != null && dn.Kind != JsonKind.Array) ctx.Err(dn, "Einzigartiges \"" + id + "\": \"dropsFrom\" muss eine Liste sein");
                    else if (dn != null)
                        foreach (JsonNode d in dn.Items)
                            if (d.Kind == JsonKind.String) drops.Add(d.String);
                            else ctx.Err(d, "Einzigartiges \"" + id + "\": \"dropsFrom\" enthält keine gültige ID");
                    // lore is optional, and stats is required and must not be empty.
                    var q = new UniqueDef(id, o.Text("name", true), o.Has("lore") ? o.Text("lore", true) : default,
                        bd, StatMap(ctx, o, "Einzigartiges \"" + id + "\""), drops, set);
                    // The unique is added to the set's Pieces list, which the piece-count checks
                    // below use.
                    if (set != null) set.Pieces.Add(q);
                    uniques.Add(q);
                }

            // A set needs at least two uniques, and no bonus may require more pieces than the set
            // has. For example, two pieces with a bonus at 3 is reported.
            foreach (SetDef s in sets)
            {
                if (s.Pieces.Count < 2) ctx.Err(ItemsFile, "Set \"" + s.Id + "\": mindestens zwei Teile nötig");
                foreach (SetBonusDef b in s.Bonuses)
                    if (b.Pieces > s.Pieces.Count)
                        ctx.Err(ItemsFile, string.Format("Set \"{0}\": Bonus ab {1} Teilen, aber nur {2} Teile",
                            s.Id, b.Pieces, s.Pieces.Count));
            }
            // Uniques need a rarity with the ID "unique". The check is skipped when there are no
            // uniques.
            if (uniques.Count > 0 && !rarities.Exists(r => r.Id == "unique"))
                ctx.Err(ItemsFile, "Einzigartige brauchen die Seltenheit \"unique\"");
            return new ItemCatalog(rarities, bases, affixes, uniques, sets);
        }

        /// <summary>
        /// This reads "stats" as a list of (stat, value) pairs in member order for set bonuses and
        /// uniques. It rejects unknown stat names and non-numbers, but applies no range.
        /// </summary>
        private static List<(ItemStat, float)> StatMap(Ctx ctx, Obj o, string what)
        {
            var list = new List<(ItemStat, float)>();
            JsonNode s = o.Raw("stats");
            if (s == null || s.Kind != JsonKind.Object || s.Members.Count == 0)
            { ctx.Err(s ?? o.Node, what + ": stats { \"str\": 3, … }"); return list; }
            foreach (KeyValuePair<string, JsonNode> kv in s.Members)
            {
                ItemStat stat;
                if (!ParseItemStat(kv.Key, out stat)) ctx.Err(kv.Value, what + ": unbekannter Wert \"" + kv.Key + "\"");
                else if (kv.Value.Kind != JsonKind.Number) ctx.Err(kv.Value, what + ": \"" + kv.Key + "\" muss eine Zahl sein");
                else list.Add((stat, (float)kv.Value.Number));
            }
            return list;
        }

        /// <summary>
        /// This reads an optional two-number [min, max] array. For example, [5, 12] gives (5, 12),
        /// while an absent key gives (0, 0) without an error.
        /// </summary>
        private static (float, float) ReadRange(Ctx ctx, Obj o, string key, string id)
        {
            JsonNode v = o.Raw(key);
            if (v == null) return (0, 0);
            // A wrong shape is reported, and (0, 0) is returned.
            if (v.Kind != JsonKind.Array || v.Items.Count != 2 || v.Items.Any(i => i.Kind != JsonKind.Number))
            { ctx.Err(v, "\"" + id + "\": " + key + " muss [min, max] sein"); return (0, 0); }
            float min = (float)v.Items[0].Number, max = (float)v.Items[1].Number;
            // A negative or inverted range is reported, but the values are still returned as
            // given, so [12, 5] becomes (12, 5).
            if (min < 0 || max < min) ctx.Err(v, "\"" + id + "\": " + key + " 0 ≤ min ≤ max");
            return (min, max);
        }

        /// <summary>
        /// This maps the stat names used by affixes and stats objects. An unknown name returns
        /// false with Str as a placeholder.
        /// </summary>
        private static bool ParseItemStat(string s, out ItemStat v)
        {
            switch (s)
            {
                case "str": v = ItemStat.Str; return true;
                case "sta": v = ItemStat.Sta; return true;
                case "agi": v = ItemStat.Agi; return true;
                case "dex": v = ItemStat.Dex; return true;
                case "int": v = ItemStat.Int; return true;
                case "wis": v = ItemStat.Wis; return true;
                case "armor": v = ItemStat.Armor; return true;
                case "maxHp": v = ItemStat.MaxHp; return true;
                case "critChance": v = ItemStat.CritChance; return true;
                case "damagePct": v = ItemStat.DamagePct; return true;
                default: v = ItemStat.Str; return false;
            }
        }

        /// <summary>
        /// This matches the shape of every Parse… method in the class, so Obj.Enum can take any of
        /// them.
        /// </summary>
        private delegate bool EnumParser<T>(string s, out T value);

        /// <summary>
        /// The parsers below share one rule: on an unknown name they return false and give their
        /// first case as the placeholder, and Obj.Enum passes that placeholder on after reporting
        /// the error. For example, school "poison" becomes Physical.
        /// </summary>
        private static bool ParseScale(string s, out ScaleKind v)
        {
            switch (s) { case "melee": v = ScaleKind.Melee; return true; case "ranged": v = ScaleKind.Ranged; return true;
                case "spell": v = ScaleKind.Spell; return true; default: v = ScaleKind.Melee; return false; }
        }

        /// <summary>
        /// These are the eight damage schools. Physical is also the default school for effects when
        /// "school" is absent.
        /// </summary>
        private static bool ParseSchool(string s, out School v)
        {
            switch (s) { case "physical": v = School.Physical; return true; case "fire": v = School.Fire; return true;
                case "frost": v = School.Frost; return true; case "lightning": v = School.Lightning; return true;
                case "arcane": v = School.Arcane; return true; case "shadow": v = School.Shadow; return true;
                case "holy": v = School.Holy; return true; case "nature": v = School.Nature; return true;
                default: v = School.Physical; return false; }
        }

        /// <summary>
        /// These are the eight effect types. Only dot and slow get amount checks in ReadCombat.
        /// </summary>
        private static bool ParseEffect(string s, out EffectType v)
        {
            switch (s) { case "dot": v = EffectType.Dot; return true; case "slow": v = EffectType.Slow; return true;
                case "stun": v = EffectType.Stun; return true; case "damageTaken": v = EffectType.DamageTaken; return true;
                case "attackSpeed": v = EffectType.AttackSpeed; return true; case "lifesteal": v = EffectType.Lifesteal; return true;
                case "stealth": v = EffectType.Stealth; return true; case "absorb": v = EffectType.Absorb; return true;
                default: v = EffectType.Dot; return false; }
        }

        /// <summary>
        /// These are the passive stats that a passive skill can raise per rank.
        /// </summary>
        private static bool ParsePassive(string s, out PassiveStat v)
        {
            switch (s) { case "critChance": v = PassiveStat.CritChance; return true; case "damagePct": v = PassiveStat.DamagePct; return true;
                case "manaRegenPct": v = PassiveStat.ManaRegenPct; return true; case "armorPct": v = PassiveStat.ArmorPct; return true;
                case "resourceGainPct": v = PassiveStat.ResourceGainPct; return true; case "resourceOnKill": v = PassiveStat.ResourceOnKill; return true;
                case "maxHpPct": v = PassiveStat.MaxHpPct; return true; default: v = PassiveStat.CritChance; return false; }
        }

        // ------------------------------------------------------------ Gemeinsames

        private sealed class Ctx
        {
            /// <summary>
            /// Messages are kept in the order they were found. Node errors have the form
            /// "file:line: message", and file-level errors have the form "file: message".
            /// </summary>
            public readonly List<string> Errors = new List<string>();
            /// <summary>
            /// One set serves all files and sections, so an ID can be used only once in the whole
            /// content. A later duplicate is the one reported.
            /// </summary>
            public readonly HashSet<string> Ids = new HashSet<string>();
            /// <summary>
            /// Root and RootObject set this field. Every node-based error after that call is
            /// attributed to that file, until the next Root or RootObject call.
            /// </summary>
            public string File;

            public void Err(JsonNode at, string msg)
            {
                Errors.Add(string.Format("{0}:{1}: {2}", File, at != null ? at.Line : 0, msg));
            }

            /// <summary>
            /// Used for checks that span files, where no single node applies.
            /// </summary>
            public void Err(string file, string msg) { Errors.Add(file + ": " + msg); }

            /// <summary>
            /// Used for files with several top-level arrays. It reports unknown top-level keys and
            /// a wrong version, and returns the root even when the version is wrong, so the entries
            /// are still checked.
            /// </summary>
            public JsonNode RootObject(IReadOnlyDictionary<string, string> files, string file, params string[] keys)
            {
                // File is set before anything else, so that even parse errors found here belong to
                // this file.
                File = file;
                string text;
                if (!files.TryGetValue(file, out text)) { Err(file, "Datei fehlt"); return null; }
                JsonNode root;
                // A parse failure is recorded with the parser's message, and null is returned. The
                // caller then reads nothing from the file.
                try { root = Json.Parse(text); }
                catch (JsonParseException e) { Err(file, e.Message); return null; }
                if (root.Kind != JsonKind.Object) { Err(root, "Wurzel muss ein Objekt sein"); return null; }
                foreach (KeyValuePair<string, JsonNode> kv in root.Members)
                    if (kv.Key != "version" && kv.Key != "$comment" && Array.IndexOf(keys, kv.Key) < 0)
                        Err(kv.Value, "Unbekanntes Feld \"" + kv.Key + "\"");
                JsonNode v = root["version"];
                int expected;
                // The expected version is looked up per file, so skills.json must say 2 while the
                // others say 1. A file not in the table falls back to FormatVersion.
                int want = Versions.TryGetValue(file, out expected) ? expected : ContentLoader.FormatVersion;
                // The version is cast to int before the comparison. A missing or non-number
                // version is reported at the root node.
                if (v == null || v.Kind != JsonKind.Number || (int)v.Number != want)
                    Err(v ?? root, string.Format("\"version\": {0} erwartet", want));
                return root;
            }

            /// <summary>
            /// Returns the array under the given key. A missing or non-array key is reported, and
            /// an empty list is returned, so loops over it run zero times.
            /// </summary>
            public IReadOnlyList<JsonNode> ArrayOf(JsonNode root, string key)
            {
                JsonNode n = root[key];
                if (n == null || n.Kind != JsonKind.Array) { Err(root, "Array \"" + key + "\" fehlt"); return Array.Empty<JsonNode>(); }
                return n.Items;
            }

            /// <summary>
            /// Same checks as RootObject for files with one array, returning that array's items. It
            /// returns an array instead of yielding, so File is assigned as soon as it is called,
            /// and not later during iteration.
            /// </summary>
            public IEnumerable<JsonNode> Root(IReadOnlyDictionary<string, string> files, string file, string key)
            {
                File = file;
                string text;
                if (!files.TryGetValue(file, out text))
                {
                    Err(file, "Datei fehlt");
                    return Array.Empty<JsonNode>();
                }

                JsonNode root;
                try { root = Json.Parse(text); }
                catch (JsonParseException e) { Err(file, e.Message); return Array.Empty<JsonNode>(); }

                // Every failure returns an empty sequence, so the caller's foreach simply reads no
                // entries.
                if (root.Kind != JsonKind.Object) { Err(root, "Wurzel muss ein Objekt sein"); return Array.Empty<JsonNode>(); }
                foreach (KeyValuePair<string, JsonNode> kv in root.Members)
                    if (kv.Key != "version" && kv.Key != key && kv.Key != "$comment")
                        Err(kv.Value, "Unbekanntes Feld \"" + kv.Key + "\"");

                JsonNode v = root["version"];
                int expected;
                int want = Versions.TryGetValue(file, out expected) ? expected : ContentLoader.FormatVersion;
                if (v == null || v.Kind != JsonKind.Number || (int)v.Number != want)
                    Err(v ?? root, string.Format("\"version\": {0} erwartet", want));

                // The list is read even when the version was wrong, so content errors and version
                // errors are reported together.
                JsonNode list = root[key];
                if (list == null || list.Kind != JsonKind.Array)
                {
                    Err(root, "Array \"" + key + "\" fehlt");
                    return Array.Empty<JsonNode>();
                }
                return list.Items;
            }
        }

        /// <summary>
        /// Wraps one JSON object for typed reading. Each getter reports its own errors through Ctx
        /// and returns a fallback, so readers can build their definitions without checking every
        /// field.
        /// </summary>
        private sealed class Obj
        {
            public readonly Ctx Ctx;
            private readonly JsonNode _n;
            /// <summary>
            /// Messages use "Eintrag" until Id() has read an ID string; after that they show the
            /// quoted ID.
            /// </summary>
            private string _label = "Eintrag";

            /// <summary>
            /// allowed lists the permitted keys, and "$comment" is always accepted as well.
            /// </summary>
            public Obj(Ctx ctx, JsonNode n, params string[] allowed)
            {
                Ctx = ctx;
                _n = n;
                // A non-object node is reported once. After that, Has and Raw see no keys, so the
                // getters return their fallbacks or report required keys as missing.
                if (n.Kind != JsonKind.Object) { ctx.Err(n, "Eintrag muss ein Objekt sein"); return; }
                HashSet<string> allow = new HashSet<string>(allowed);
                allow.Add("$comment");
                foreach (KeyValuePair<string, JsonNode> kv in n.Members)
                    if (!allow.Contains(kv.Key)) ctx.Err(kv.Value, "Unbekanntes Feld \"" + kv.Key + "\" (erlaubt: " + string.Join(", ", allowed) + ")");
            }

            public JsonNode Node { get { return _n; } }

            /// <summary>
            /// Returns true only when the node is an object and the key is present.
            /// </summary>
            public bool Has(string key) { return _n.Kind == JsonKind.Object && _n[key] != null; }

            /// <summary>
            /// Returns the raw child node, or null when the key is missing or the node is not an
            /// object.
            /// </summary>
            public JsonNode Raw(string key)
            {
                return _n.Kind == JsonKind.Object ? _n[key] : null;
            }

            /// <summary>
            /// Returns the entry's ID, or null when it is missing, malformed or already used
            /// anywhere in the content.
            /// </summary>
            public string Id(string section)
            {
                if (_n.Kind != JsonKind.Object) return null;
                string id = Str("id", true);
                if (id == null) return null;
                // The label is set before validation, so even the pattern and duplicate errors
                // name the ID.
                _label = "\"" + id + "\"";
                if (!IdPattern.IsMatch(id))
                { Ctx.Err(_n, "ID " + _label + ": nur a-z, 0-9 und _, beginnt mit Buchstaben, 2–48 Zeichen"); return null; }
                // HashSet.Add returns false for an ID that is already present. The first entry
                // keeps the ID, and later ones are dropped.
                if (!Ctx.Ids.Add(id)) { Ctx.Err(_n, "ID " + _label + " ist doppelt vergeben"); return null; }
                return id;
            }

            /// <summary>
            /// The key is treated as required. A value that fails the pattern is reported but still
            /// returned, so callers may hold a malformed ID.
            /// </summary>
            public string RefId(string key)
            {
                string v = Str(key, true);
                if (v != null && !IdPattern.IsMatch(v)) Ctx.Err(_n[key], _label + ": \"" + key + "\" ist keine gültige ID");
                return v;
            }

            /// <summary>
            /// Accepts only a non-empty string. Anything else is reported and returned as null; a
            /// missing key is reported only when required is true.
            /// </summary>
            public string Str(string key, bool required)
            {
                JsonNode v = Raw(key);
                if (v == null) { if (required) Ctx.Err(_n, _label + ": Pflichtfeld \"" + key + "\" fehlt"); return null; }
                if (v.Kind != JsonKind.String || v.String.Length == 0)
                { Ctx.Err(v, _label + ": \"" + key + "\" muss ein nicht-leerer Text sein"); return null; }
                return v.String;
            }

            /// <summary>
            /// Reads a localized text object of the form {"de": …, "en": …}. "de" must be present
            /// and not blank; "en" is optional.
            /// </summary>
            public LocText Text(string key, bool required = false)
            {
                JsonNode v = Raw(key);
                // A missing optional text returns default(LocText) without an error.
                if (v == null) { if (required) Ctx.Err(_n, _label + ": Pflichtfeld \"" + key + "\" fehlt"); return default(LocText); }
                if (v.Kind != JsonKind.Object) { Ctx.Err(v, _label + ": \"" + key + "\" muss {\"de\": …, \"en\": …} sein"); return default(LocText); }
                string de = null, en = null;
                foreach (KeyValuePair<string, JsonNode> kv in v.Members)
                {
                    // Non-string values and languages other than de and en are reported and
                    // ignored.
                    if (kv.Value.Kind != JsonKind.String) Ctx.Err(kv.Value, _label + ": " + key + "." + kv.Key + " muss Text sein");
                    else if (kv.Key == "de") de = kv.Value.String;
                    else if (kv.Key == "en") en = kv.Value.String;
                    else Ctx.Err(kv.Value, _label + ": unbekannte Sprache \"" + kv.Key + "\" in " + key + " (de, en)");
                }
                // An empty or whitespace-only de is reported too, and the LocText is still built.
                if (string.IsNullOrWhiteSpace(de)) Ctx.Err(v, _label + ": " + key + ".de fehlt");
                return new LocText(de, en);
            }

            /// <summary>
            /// The fallback is used only when the key is absent. A wrong type or an out-of-range
            /// value is reported and returns min. For example, hpFactor 3 with the range 0.5 to 2
            /// yields 0.5.
            /// </summary>
            public double Number(string key, double min, double max, double? fallback = null)
            {
                JsonNode v = Raw(key);
                // Without a fallback, the key is required. The minimum is returned so that the
                // caller can go on.
                if (v == null) { if (fallback.HasValue) return fallback.Value; Ctx.Err(_n, _label + ": Pflichtfeld \"" + key + "\" fehlt"); return min; }
                if (v.Kind != JsonKind.Number) { Ctx.Err(v, _label + ": \"" + key + "\" muss eine Zahl sein"); return min; }
                if (v.Number < min || v.Number > max) { Ctx.Err(v, string.Format("{0}: \"{1}\" = {2} liegt nicht zwischen {3} und {4}", _label, key, v.Number, min, max)); return min; }
                return v.Number;
            }

            /// <summary>
            /// A fallback is always passed, so every Int field is optional. A fractional value such
            /// as 2.5 is reported and replaced by min.
            /// </summary>
            public int Int(string key, int min, int max, int fallback)
            {
                double d = Number(key, min, max, fallback);
                // Raw(key) is null when the value came from the fallback. That cannot reach this
                // branch, since all the fallbacks passed in are whole numbers.
                if (d != Math.Floor(d)) { Ctx.Err(Raw(key), _label + ": \"" + key + "\" muss eine ganze Zahl sein"); return min; }
                return (int)d;
            }

            /// <summary>
            /// Reads a string and maps it with the given parser. A missing optional key gives
            /// default(T), and an unknown name gives the parser's placeholder value.
            /// </summary>
            public T Enum<T>(string key, EnumParser<T> parse, bool required)
            {
                string s = Str(key, required);
                if (s == null) return default(T);
                T value;
                // The parser's out value is returned even when parsing fails; that placeholder is
                // the value the caller receives.
                if (!parse(s, out value)) Ctx.Err(Raw(key), _label + ": \"" + key + "\" hat den unbekannten Wert \"" + s + "\"");
                return value;
            }

            /// <summary>
            /// Reads an array of IDs. Invalid and repeated items are reported and left out, and an
            /// absent key gives an empty list. For example, ["a_b", "a_b", "X"] gives ["a_b"] and
            /// two errors.
            /// </summary>
            public IReadOnlyList<string> IdList(string key, bool required)
            {
                JsonNode v = Raw(key);
                var list = new List<string>();
                if (v == null) { if (required) Ctx.Err(_n, _label + ": Pflichtfeld \"" + key + "\" fehlt"); return list; }
                if (v.Kind != JsonKind.Array) { Ctx.Err(v, _label + ": \"" + key + "\" muss eine Liste sein"); return list; }
                // Duplicates are tracked only within this one list, not against the global ID set.
                var seen = new HashSet<string>();
                foreach (JsonNode item in v.Items)
                {
                    if (item.Kind != JsonKind.String || !IdPattern.IsMatch(item.String))
                        Ctx.Err(item, _label + ": \"" + key + "\" enthält keine gültige ID");
                    else if (!seen.Add(item.String))
                        Ctx.Err(item, _label + ": \"" + item.String + "\" steht doppelt in \"" + key + "\"");
                    else
                        list.Add(item.String);
                }
                return list;
            }
        }

        /// <summary>
        /// This maps the six attribute names used for primary, spellAttr and bonus keys. An unknown
        /// name returns false with Str as a placeholder.
        /// </summary>
        private static bool ParseAttr(string s, out Attr a)
        {
            switch (s) { case "str": a = Attr.Str; return true; case "sta": a = Attr.Sta; return true;
                case "agi": a = Attr.Agi; return true; case "dex": a = Attr.Dex; return true;
                case "int": a = Attr.Int; return true; case "wis": a = Attr.Wis; return true;
                default: a = Attr.Str; return false; }
        }

        /// <summary>
        /// This maps the four resource names. Mana is the placeholder for unknown names.
        /// </summary>
        private static bool ParseResource(string s, out ResourceKind r)
        {
            switch (s) { case "mana": r = ResourceKind.Mana; return true; case "rage": r = ResourceKind.Rage; return true;
                case "focus": r = ResourceKind.Focus; return true; case "energy": r = ResourceKind.Energy; return true;
                default: r = ResourceKind.Mana; return false; }
        }

        /// <summary>
        /// This maps "active" and "passive". Active is the placeholder for unknown names.
        /// </summary>
        private static bool ParseKind(string s, out SkillKind k)
        {
            switch (s) { case "active": k = SkillKind.Active; return true; case "passive": k = SkillKind.Passive; return true;
                default: k = SkillKind.Active; return false; }
        }

        /// <summary>
        /// Unlike the other parsers, an unknown target gives None, the same value used for an
        /// absent target.
        /// </summary>
        private static bool ParseTarget(string s, out SkillTarget t)
        {
            switch (s) { case "self": t = SkillTarget.Self; return true; case "enemy": t = SkillTarget.Enemy; return true;
                case "ally": t = SkillTarget.Ally; return true; case "ground": t = SkillTarget.Ground; return true;
                case "area": t = SkillTarget.Area; return true; default: t = SkillTarget.None; return false; }
        }

        // -------------------------------------------------- Querbezüge prüfen

        private static void CrossCheck(Ctx ctx, List<RaceDef> races, List<ClassDef> classes, List<SkillDef> skills)
        {
            // ID sets for classes and races, and a skill lookup. Because IDs are unique, no entry
            // is overwritten here.
            var classIds = new HashSet<string>();
            foreach (ClassDef c in classes) classIds.Add(c.Id);
            var raceIds = new HashSet<string>();
            foreach (RaceDef r in races) raceIds.Add(r.Id);
            var skillById = new Dictionary<string, SkillDef>();
            foreach (SkillDef s in skills) skillById[s.Id] = s;

            foreach (RaceDef r in races)
            {
                // Every race must allow at least one class, and every class it lists must exist.
                if (r.AllowedClassIds.Count == 0) ctx.Err(RacesFile, "Rasse \"" + r.Id + "\": keine Klasse erlaubt");
                foreach (string c in r.AllowedClassIds)
                    if (!classIds.Contains(c)) ctx.Err(RacesFile, "Rasse \"" + r.Id + "\": unbekannte Klasse \"" + c + "\"");
                // The racial ability must exist in skills.json, and its race field must name this
                // very race.
                if (r.RacialAbilityId != null)
                {
                    SkillDef s;
                    if (!skillById.TryGetValue(r.RacialAbilityId, out s))
                        ctx.Err(RacesFile, "Rasse \"" + r.Id + "\": Rassenfähigkeit \"" + r.RacialAbilityId + "\" fehlt in skills.json");
                    else if (s.RaceId != r.Id)
                        ctx.Err(SkillsFile, "Fertigkeit \"" + s.Id + "\" ist Rassenfähigkeit von \"" + r.Id + "\", hat aber race=\"" + s.RaceId + "\"");
                }
            }

            // Each class must be playable by at least one race, according to that race's Allows.
            foreach (ClassDef c in classes)
            {
                bool anyRace = false;
                foreach (RaceDef r in races) if (r.Allows(c.Id)) anyRace = true;
                if (!anyRace) ctx.Err(ClassesFile, "Klasse \"" + c.Id + "\": keine Rasse darf sie spielen");
            }

            // Each skill's class or race must exist. Racial skills may not have prerequisites.
            foreach (SkillDef s in skills)
            {
                if (s.ClassId != null && !classIds.Contains(s.ClassId))
                    ctx.Err(SkillsFile, "Fertigkeit \"" + s.Id + "\": unbekannte Klasse \"" + s.ClassId + "\"");
                if (s.RaceId != null && !raceIds.Contains(s.RaceId))
                    ctx.Err(SkillsFile, "Fertigkeit \"" + s.Id + "\": unbekannte Rasse \"" + s.RaceId + "\"");
                if (s.IsRacial && s.Requires.Count > 0)
                    ctx.Err(SkillsFile, "Fertigkeit \"" + s.Id + "\": Rassenfähigkeiten haben keine Voraussetzungen");
                foreach (string req in s.Requires)
                {
                    // A skill that requires itself is reported, and the other prerequisite checks
                    // are skipped for that entry.
                    if (req == s.Id) { ctx.Err(SkillsFile, "Fertigkeit \"" + s.Id + "\": setzt sich selbst voraus"); continue; }
                    SkillDef pre;
                    // A prerequisite must exist, belong to the same class and have a strictly
                    // smaller tier number. For example, a tier 3 skill may require a tier 2 skill
                    // but not another tier 3 skill. Since the tier falls along every chain,
                    // prerequisite cycles cannot pass this check.
                    if (!skillById.TryGetValue(req, out pre))
                        ctx.Err(SkillsFile, "Fertigkeit \"" + s.Id + "\": Voraussetzung \"" + req + "\" gibt es nicht");
                    else if (pre.ClassId != s.ClassId)
                        ctx.Err(SkillsFile, "Fertigkeit \"" + s.Id + "\": Voraussetzung \"" + req + "\" gehört zu einer anderen Klasse");
                    else if (pre.Tier >= s.Tier)
                        ctx.Err(SkillsFile, string.Format("Fertigkeit \"{0}\" (Reihe {1}): Voraussetzung \"{2}\" muss in einer höheren Reihe liegen (ist {3})", s.Id, s.Tier, req, pre.Tier));
                }
            }
        }
    }
}
