/*
 * Turns a saved character (sheet, gear, appearance, position, hotbar, waystones, quests and save
 * time) into indented JSON text built by hand, and parses such text back into a SavedCharacter.
 * Writing always emits the current field set in a fixed order through Field, with Str escaping
 * strings and Num formatting floats. Reading parses the text into a JsonNode tree, checks the
 * version, rebuilds the sheet through CharacterSheet.Restore and then adds gear, bank, rested XP,
 * appearance, position and the rest. Fields are read only when the stored version is at least the
 * number that gates them. Each ID is looked up in the ContentDb, and any rejected value ends in a
 * SaveException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Drasatia.Sim;

namespace Drasatia.Data
{
    /// <summary>
    /// Schreibt einen <see cref="SavedCharacter"/> als ordentliches, von Hand lesbares JSON und
    /// liest ihn wieder. Eine unbekannte ID oder ein ungültiger Wert fällt beim Lesen auf
    /// (SaveException), statt ungültige Werte einzuspeisen.
    /// </summary>
    public static class SaveCodec
    {
        /// <summary>
        /// Version stamped into every save written; Read accepts any whole number from 1 up to this
        /// value.
        /// </summary>
        public const int Version = 6;

        /// <summary>
        /// Each Field call ends its line with a comma except the last one, so the order of calls
        /// here is the order in the file. Numbers go through the invariant culture so decimals
        /// always use a dot.
        /// </summary>
        public static string Write(SavedCharacter c)
        {
            var s = c.Sheet;
            var a = s.Allocated;
            var w = new StringBuilder();
            w.Append("{\n");
            Field(w, "version", Version.ToString(CultureInfo.InvariantCulture));
            Field(w, "name", Str(s.Name));
            Field(w, "race", Str(s.Race.Id));
            Field(w, "class", Str(s.Class.Id));
            // Male is written as "m" and any other value as "f", the only two strings Read
            // accepts.
            Field(w, "gender", Str(s.Gender == Gender.Male ? "m" : "f"));
            Field(w, "level", s.Level.ToString(CultureInfo.InvariantCulture));
            Field(w, "xp", s.Xp.ToString(CultureInfo.InvariantCulture));
            Field(w, "allocated", $"{{ \"str\": {a.Str}, \"sta\": {a.Sta}, \"agi\": {a.Agi}, \"dex\": {a.Dex}, \"int\": {a.Int}, \"wis\": {a.Wis} }}");
            Field(w, "unspentAttributePoints", s.UnspentAttributePoints.ToString(CultureInfo.InvariantCulture));
            Field(w, "unspentSkillPoints", s.UnspentSkillPoints.ToString(CultureInfo.InvariantCulture));
            // Sorting by key gives the same text for the same ranks whatever order the dictionary
            // holds them in.
            Field(w, "skillRanks", "{ " + string.Join(", ", s.SkillRanks.OrderBy(k => k.Key).Select(k => $"{Str(k.Key)}: {k.Value}")) + " }");
            Field(w, "gold", s.Gear.Gold.ToString(CultureInfo.InvariantCulture));
            // Each item goes on its own line, indented four spaces. The closing bracket moves to a
            // new line only when the list has entries, so an empty bag prints as "[]".
            Field(w, "bag", "[" + string.Join(",", s.Gear.Bag.Select(i => "\n    " + ItemJson(i))) + (s.Gear.Bag.Count > 0 ? "\n  ]" : "]"));
            // Slot keys are ItemSlot enum names, which Read turns back into slots with
            // Enum.TryParse; the entries are sorted by slot.
            Field(w, "equipped", "{" + string.Join(",", s.Gear.Equipped.OrderBy(k => k.Key).Select(k => "\n    " + Str(k.Key.ToString()) + ": " + ItemJson(k.Value))) + (s.Gear.Equipped.Count > 0 ? "\n  }" : "}"));
            Field(w, "bank", "[" + string.Join(",", s.Gear.Bank.Select(i => "\n    " + ItemJson(i))) + (s.Gear.Bank.Count > 0 ? "\n  ]" : "]"));
            Field(w, "rested", s.RestedXp.ToString(CultureInfo.InvariantCulture));
            var ap = c.Appearance;
            // Num keeps at most four decimals, so a height of 1.23456 is written as 1.2346.
            Field(w, "appearance", $"{{ \"height\": {Num(c.Appearance.HeightScale)}, \"skinTone\": {c.Appearance.SkinTone}, " +
                $"\"hair\": {ap.Hair}, \"hairTone\": {ap.HairTone}, \"beard\": {ap.Beard} }}");
            // A null scene is written as an empty string, because Read requires "scene" to be
            // text.
            Field(w, "scene", Str(c.Scene ?? ""));
            Field(w, "position", $"[{Num(c.PosX)}, {Num(c.PosY)}, {Num(c.PosZ)}]");
            // Empty hotbar slots become JSON null, so the remaining skills keep their positions.
            Field(w, "hotbar", "[" + string.Join(", ", c.Hotbar.Select(h => h == null ? "null" : Str(h))) + "]");
            Field(w, "waystones", "[" + string.Join(", ", c.Waystones.OrderBy(x => x).Select(Str)) + "]");
            // The status enum name is lowercased here; Read maps "active", "ready" and "done" back
            // to the enum.
            Field(w, "quests", "[" + string.Join(",", c.Quests.Select(q => "\n    { \"id\": " + Str(q.Id) +
                ", \"status\": " + Str(q.Status.ToString().ToLowerInvariant()) +
                ", \"progress\": [" + string.Join(", ", q.Progress) + "] }")) +
                (c.Quests.Count > 0 ? "\n  ]" : "]"));
            // The "o" round-trip format keeps the full precision and the DateTimeKind marker that
            // Read restores with RoundtripKind; last: true leaves off the trailing comma.
            Field(w, "savedAt", Str(c.SavedAtUtc.ToString("o", CultureInfo.InvariantCulture)), last: true);
            w.Append("}\n");
            return w.ToString();
        }

        /// <summary>Ein einzelner Gegenstand als JSON-Fragment des Spielstand-Feldes.</summary>
        public static string WriteItem(Item item) => ItemJson(item);

        /// <summary>Liest einen einzelnen Gegenstand (Truhenfach); wirft <see cref="SaveException"/> bei defektem Spielstand.</summary>
        public static Item ReadItem(string json, ContentDb db)
        {
            // Parse errors are wrapped in SaveException; the private ReadItem then checks that the
            // root is an object.
            JsonNode node;
            try { node = Json.Parse(json); }
            catch (JsonParseException ex) { throw new SaveException("Gegenstand ist kein gültiges JSON: " + ex.Message, ex); }
            return ReadItem(node, db);
        }

        /// <summary>
        /// Checks run in a fixed order: version, race, class, gender, name, sheet, then the
        /// optional blocks. The first failure throws, so a partly read character is never returned.
        /// </summary>
        public static SavedCharacter Read(string json, ContentDb db)
        {
            JsonNode o;
            try { o = Json.Parse(json); }
            catch (JsonParseException ex) { throw new SaveException("Spielstand ist kein gültiges JSON: " + ex.Message, ex); }
            if (o.Kind != JsonKind.Object) throw new SaveException("Spielstand: Wurzel muss ein Objekt sein");

            // Int rejects fractions, so a version of 2.5 fails here before the range check.
            var version = Int(o, "version");
            if (version < 1 || version > Version) throw new SaveException($"Spielstand-Version {version} wird nicht unterstützt (erwartet {Version})");

            // StrField is called a second time only to build the error message.
            if (!db.TryRace(StrField(o, "race"), out var race)) throw new SaveException($"Unbekanntes Volk \"{StrField(o, "race")}\"");
            if (!db.TryClass(StrField(o, "class"), out var cls)) throw new SaveException($"Unbekannte Klasse \"{StrField(o, "class")}\"");
            var gender = StrField(o, "gender");
            if (gender != "m" && gender != "f") throw new SaveException("Geschlecht muss \"m\" oder \"f\" sein");

            var name = StrField(o, "name");
            // ValidateName returns null for a valid name and otherwise the reason text.
            var reason = CharacterDraft.ValidateName(name);
            if (reason != null) throw new SaveException($"Name ungültig: {reason}");

            var ap = Obj(o, "allocated");
            var alloc = new AttributeSet(Int(ap, "str"), Int(ap, "sta"), Int(ap, "agi"), Int(ap, "dex"), Int(ap, "int"), Int(ap, "wis"));

            CharacterSheet sheet;
            try
            {
                // For version 1 saves raw stays null and Restore receives no skill ranks.
                Dictionary<string, int>? raw = null;
                if (version >= 2)
                {
                    raw = new Dictionary<string, int>();
                    foreach (var kv in Obj(o, "skillRanks").Members)
                    {
                        // A rank is accepted only for a skill that exists and belongs to the
                        // character's class or race.
                        if (!db.TrySkill(kv.Key, out var sd) || (sd.ClassId != cls.Id && sd.RaceId != race.Id))
                            throw new SaveException($"Fertigkeit \"{kv.Key}\" passt nicht zum Charakter");
                        if (kv.Value.Kind != JsonKind.Number) throw new SaveException("Rang muss eine Zahl sein");
                        // Only the JSON kind is checked here, so the cast truncates: a rank of 2.7
                        // becomes 2.
                        raw[kv.Key] = (int)kv.Value.Number;
                    }
                }
                // Restore signals bad values with ArgumentException or InvalidOperationException,
                // which the catch below turns into SaveException.
                sheet = CharacterSheet.Restore(name, race, cls, gender == "m" ? Gender.Male : Gender.Female,
                    level: Int(o, "level"), xp: Long(o, "xp"), allocated: alloc,
                    unspentAttributePoints: Int(o, "unspentAttributePoints"), unspentSkillPoints: Int(o, "unspentSkillPoints"),
                    skillRanks: raw);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                throw new SaveException($"Charakterwerte ungültig: {ex.Message}", ex);
            }

            if (version >= 2)
            {
                // Gold is added to whatever the freshly restored gear already holds.
                var gold = Long(o, "gold");
                if (gold < 0) throw new SaveException("Gold < 0");
                sheet.Gear.AddGold(gold);
                var bag = Need(o, "bag");
                // The size is checked before any item is added, so an oversized bag fails without
                // a partial fill.
                if (bag.Kind != JsonKind.Array || bag.Items.Count > Gear.BagSize) throw new SaveException($"\"bag\" muss eine Liste (max. {Gear.BagSize}) sein");
                foreach (var item in bag.Items) sheet.Gear.AddToBag(ReadItem(item, db));
                foreach (var kv in Obj(o, "equipped").Members)
                {
                    // Keys must be ItemSlot names as written by Write.
                    if (!Enum.TryParse<ItemSlot>(kv.Key, out var slot)) throw new SaveException($"Unbekannter Platz \"{kv.Key}\"");
                    var item = ReadItem(kv.Value, db);
                    // An item may only be equipped in one of the slots its base lists.
                    if (!item.Base.Slots.Contains(slot)) throw new SaveException($"{item.Name} passt nicht auf {slot}");
                    sheet.Gear.SetEquipped(slot, item);
                }
            }

            if (version >= 5)
            {
                // The bank follows the same rules as the bag but is capped by Gear.BankSize and
                // goes through RestoreBank.
                var bank = Need(o, "bank");
                if (bank.Kind != JsonKind.Array || bank.Items.Count > Gear.BankSize) throw new SaveException($"\"bank\" muss eine Liste (max. {Gear.BankSize}) sein");
                foreach (var item in bank.Items) sheet.Gear.RestoreBank(ReadItem(item, db));
                var rested = Long(o, "rested");
                if (rested < 0) throw new SaveException("\"rested\" < 0");
                sheet.RestoreRested(rested);
            }

            var app = Obj(o, "appearance");
            // Opt returns 0 when hair, hairTone or beard is missing or not a number, so only
            // height and skinTone are required. Numbers are truncated, not checked for being
            // whole.
            int Opt(string key) => app[key] != null && app[key].Kind == JsonKind.Number ? (int)app[key].Number : 0;
            var result = new SavedCharacter(sheet, new Appearance((float)NumField(app, "height"), Int(app, "skinTone"), Opt("hair"), Opt("hairTone"), Opt("beard")))
            {
                Scene = StrField(o, "scene"),
            };
            var pos = o["position"];
            // Position must be exactly three numbers, for example [12.5, 0, -3].
            if (pos == null || pos.Kind != JsonKind.Array || pos.Items.Count != 3 || pos.Items.Any(i => i.Kind != JsonKind.Number))
                throw new SaveException("\"position\" muss [x, y, z] sein");
            result.PosX = (float)pos.Items[0].Number;
            result.PosY = (float)pos.Items[1].Number;
            result.PosZ = (float)pos.Items[2].Number;
            // RoundtripKind keeps the kind written by the "o" format, so a trailing "Z" yields a
            // UTC value.
            if (!DateTime.TryParse(StrField(o, "savedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var savedAt))
                throw new SaveException("\"savedAt\" ist kein Datum");
            result.SavedAtUtc = savedAt;
            if (version >= 4)
            {
                var hb = Need(o, "hotbar");
                // At most 8 entries. Each is either null or the ID of an active skill of the
                // character's class; race skills are refused here.
                if (hb.Kind != JsonKind.Array || hb.Items.Count > 8) throw new SaveException("\"hotbar\" muss eine Liste (max. 8) sein");
                foreach (var node in hb.Items)
                {
                    if (node.Kind == JsonKind.Null) result.Hotbar.Add(null);
                    else if (node.Kind == JsonKind.String && db.TrySkill(node.String, out var hotbarSkill) && hotbarSkill.ClassId == cls.Id && hotbarSkill.Kind == SkillKind.Active)
                        result.Hotbar.Add(node.String);
                    else throw new SaveException("Hotbar enthält eine fremde Fertigkeit");
                }
            }

            if (version >= 6)
            {
                var ws = Need(o, "waystones");
                if (ws.Kind != JsonKind.Array) throw new SaveException("\"waystones\" muss eine Liste sein");
                foreach (var node in ws.Items)
                {
                    if (node.Kind != JsonKind.String) throw new SaveException("Wegstein muss eine ID sein");
                    // Unlike other IDs, an unknown waystone is skipped rather than rejected, and
                    // the load goes on without it.
                    if (db.TryWaystone(node.String, out _))
                        result.Waystones.Add(node.String);
                }
            }
            if (version >= 3)
            {
                var quests = Need(o, "quests");
                if (quests.Kind != JsonKind.Array) throw new SaveException("\"quests\" muss eine Liste sein");
                foreach (var qNode in quests.Items)
                {
                    if (qNode.Kind != JsonKind.Object) throw new SaveException("Quest-Eintrag muss ein Objekt sein");
                    // Any status other than the three lowercase names written by Write aborts the
                    // load.
                    var status = StrField(qNode, "status") switch
                    {
                        "active" => QuestStatus.Active,
                        "ready" => QuestStatus.Ready,
                        "done" => QuestStatus.Done,
                        var s => throw new SaveException($"Quest-Status \"{s}\" unbekannt"),
                    };
                    var prog = Need(qNode, "progress");
                    // Progress must be a list of non-negative numbers; fractions pass this check
                    // and are truncated by the cast below.
                    if (prog.Kind != JsonKind.Array || prog.Items.Any(i => i.Kind != JsonKind.Number || i.Number < 0))
                        throw new SaveException("Quest-Fortschritt muss eine Liste nicht-negativer Zahlen sein");
                    result.Quests.Add(new QuestRecord(StrField(qNode, "id"), status, prog.Items.Select(i => (int)i.Number).ToList()));
                }
            }
            return result;
        }

        /// <summary>
        /// The "unique" key is written only when the item has one, because ReadItem uses the key's
        /// presence to decide whether to look it up.
        /// </summary>
        private static string ItemJson(Item i)
        {
            var affixes = string.Join(", ", i.Affixes.Select(a => $"{{ \"id\": {Str(a.Affix.Id)}, \"value\": {Num(a.Value)} }}"));
            return $"{{ \"base\": {Str(i.Base.Id)}, \"rarity\": {Str(i.Rarity.Id)}, \"level\": {i.Level}, \"armor\": {Num(i.Armor)}, " +
                   $"\"damagePct\": {Num(i.DamagePct)}, \"affixes\": [{affixes}]" +
                   (i.Unique != null ? $", \"unique\": {Str(i.Unique.Id)}" : "") + " }";
        }

        /// <summary>
        /// Catalog lookups throw KeyNotFoundException for unknown IDs, which is turned into
        /// SaveException so callers only need to handle one error type.
        /// </summary>
        private static Item ReadItem(JsonNode n, ContentDb db)
        {
            if (n.Kind != JsonKind.Object) throw new SaveException("Gegenstand muss ein Objekt sein");
            var cat = db.Items;
            ItemBaseDef @base;
            RarityDef rarity;
            try { @base = cat.Base(StrField(n, "base")); rarity = cat.Rarity(StrField(n, "rarity")); }
            catch (KeyNotFoundException ex) { throw new SaveException(ex.Message, ex); }
            var level = Int(n, "level");
            // The item level must lie between 1 and Rules.LevelCap inclusive.
            if (level is < 1 or > Rules.LevelCap) throw new SaveException("Gegenstandslevel ungültig");
            var affixes = new List<(AffixDef, float)>();
            var arr = Need(n, "affixes");
            // More than six affixes make the item invalid.
            if (arr.Kind != JsonKind.Array || arr.Items.Count > 6) throw new SaveException("\"affixes\" ungültig");
            foreach (var a in arr.Items)
            {
                AffixDef ad;
                try { ad = cat.Affix(StrField(a, "id")); }
                catch (KeyNotFoundException ex) { throw new SaveException(ex.Message, ex); }
                affixes.Add((ad, (float)NumField(a, "value")));
            }
            UniqueDef? uniq = null;
            if (n["unique"] != null)
                try { uniq = cat.Unique(StrField(n, "unique")); }
                catch (KeyNotFoundException ex) { throw new SaveException(ex.Message, ex); }
            // Armor, damagePct and the affix values are read as doubles and narrowed to float.
            return new Item(@base, rarity, level, (float)NumField(n, "armor"), (float)NumField(n, "damagePct"), affixes, uniq);
        }

        /// <summary>
        /// The key is inserted without escaping; only the value arrives already encoded.
        /// </summary>
        private static void Field(StringBuilder w, string key, string value, bool last = false)
            => w.Append($"  \"{key}\": {value}{(last ? "\n" : ",\n")}");
        /// <summary>
        /// "0.####" drops trailing zeros and rounds after four decimals: 3f gives "3" and 12.5f
        /// gives "12.5".
        /// </summary>
        private static string Num(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        // ordentliche JSON-Zeichenketten-Escapes (Steuerzeichen, Anführungszeichen, Backslash)
        private static string Str(string s)
        {
            // The result includes the surrounding quotes, so callers insert it directly as a JSON
            // value.
            var inner = new StringBuilder("\"");
            foreach (var ch in s)
            {
                switch (ch)
                {
                    case '"': inner.Append("\\\""); break;
                    case '\\': inner.Append("\\\\"); break;
                    case '\n': inner.Append("\\n"); break;
                    case '\r': inner.Append("\\r"); break;
                    case '\t': inner.Append("\\t"); break;
                    default: if (ch < 0x20) inner.Append("\\u").Append(((int)ch).ToString("x4")); else inner.Append(ch); break;
                }
            }
            return inner.Append('"').ToString();
        }

        /// <summary>
        /// An absent key yields null from the indexer and is reported as a missing field.
        /// </summary>
        private static JsonNode Need(JsonNode o, string key) => o[key] ?? throw new SaveException($"Spielstand: Feld \"{key}\" fehlt");
        private static JsonNode Obj(JsonNode o, string key) { var n = Need(o, key); if (n.Kind != JsonKind.Object) throw new SaveException($"\"{key}\" muss ein Objekt sein"); return n; }
        private static string StrField(JsonNode o, string key) { var n = Need(o, key); if (n.Kind != JsonKind.String) throw new SaveException($"\"{key}\" muss Text sein"); return n.String; }
        private static double NumField(JsonNode o, string key) { var n = Need(o, key); if (n.Kind != JsonKind.Number) throw new SaveException($"\"{key}\" muss eine Zahl sein"); return n.Number; }
        /// <summary>
        /// Int rejects fractional values and values outside the int range, so 3.5 or 3e10 throw
        /// instead of being truncated or wrapped.
        /// </summary>
        private static int Int(JsonNode o, string key) { var d = NumField(o, key); if (d != Math.Floor(d) || d is < int.MinValue or > int.MaxValue) throw new SaveException($"\"{key}\" muss eine ganze Zahl sein"); return (int)d; }
        /// <summary>
        /// Long rejects fractional values before the cast to long.
        /// </summary>
        private static long Long(JsonNode o, string key) { var d = NumField(o, key); if (d != Math.Floor(d)) throw new SaveException($"\"{key}\" muss eine ganze Zahl sein"); return (long)d; }
}
}
