/*
 * Assembles character GameObjects from a catalog. Build, BuildPlayer and BuildLook each work out a
 * gear list, a palette keyed by material name and weapon ids, then pass them to BuildFigure; looks
 * that name a Model go to BuildCreatureModel instead. BuildFigure instantiates the body, binds
 * each gear and hair mesh to the body skeleton under one "Equipment" child, mounts weapons, scales
 * the figure and recolours skin materials. Tinted and skin-toned materials are copies held in two
 * static caches shared by all figures, so equal source material and colour reuse one copy.
 * PlayerLook feeds both BuildPlayer and LookKey, so the key and the built player figure derive
 * from the same values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasatia.Sim;
using UnityEngine;

namespace Drasatia.Client.Characters
{
    /// <summary>
    /// Baut lebende Figuren: instanziiert Figur + Ausrüstungsteile des
    /// Katalogs, bindet jede Ausrüstung gegen das Figur-Skelett und
    /// tönt alle Teile nach der Palette (Rasse ⊕ Job, datengetrieben).
    /// </summary>
    public static class CharacterAssembler
    {
        /// <summary>
        /// Name of the child object that holds every bound gear and hair part; BuildFigure skips
        /// renderers below it when applying skin tone.
        /// </summary>
        public const string EquipmentRootName = "Equipment";

        /// <summary>
        /// Shorthand for the overload below with Appearance.Default.
        /// </summary>
        public static GameObject Build(
            CharacterArtCatalog catalog, ContentDb db,
            string raceId, Gender gender, string classId,
            Transform parent = null)
            => Build(catalog, db, raceId, gender, classId, Appearance.Default, parent);

        // Aussehens-Eckpunkte (Frisur, Bart, Haar-/Hautton, Größe): NSC-Vielfalt.
        public static GameObject Build(
            CharacterArtCatalog catalog, ContentDb db,
            string raceId, Gender gender, string classId, Appearance look,
            Transform parent = null)
        {
            // Only catalog is checked here; after the race and class lookups, race.Allows rejects
            // a race/class pairing before anything is instantiated.
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            var race = db.Race(raceId);
            var clsDef = db.Class(classId);
            if (!race.Allows(classId))
                throw new InvalidOperationException($"{race.Name} kann nicht {clsDef.Name} werden.");
            // No skin override is passed, so skin changes come only from look.SkinTone.
            var go = BuildFigure(catalog, raceId, gender,
                clsDef.Gear, MergePalette(race, clsDef),
                clsDef.MainHand, clsDef.OffHand, look, null, parent);
            // The object name joins race, "m" or "f", and class with underscores, e.g. raceId
            // "elyr", female, classId "x" gives "elyr_f_x".
            go.name = $"{raceId}_{(gender == Gender.Male ? "m" : "f")}_{classId}";
            return go;
        }

        /// <summary>Die Spielerfigur: ausgerüstetes Berufs-Outfit + Palette + Waffen.</summary>
        public static GameObject BuildPlayer(
            CharacterArtCatalog catalog, ContentDb db, CharacterSheet sheet, Appearance look,
            Transform parent = null)
        {
            // Equipped items add their visuals, colours and weapons on top of the class outfit
            // before the figure is built.
            var (gear, palette, mainHand, offHand) = PlayerLook(db, sheet);
            var go = BuildFigure(catalog, sheet.Race.Id, sheet.Gender,
                                 gear, palette, mainHand, offHand, look, null, parent);
            go.name = $"{sheet.Race.Id}_{(sheet.Gender == Gender.Male ? "m" : "f")}_{sheet.Class.Id}";
            return go;
        }

        /// <summary>Gear + Palette + Waffenlook der Spielerfigur — eine
        /// Quelle für Bau und Outfit-Signatur.</summary>
        public static (List<string> gear, Dictionary<string, Rgb> palette,
            string mainHand, string offHand) PlayerLook(ContentDb db, CharacterSheet sheet)
        {
            // A copy of the class gear list, because equipped visuals are appended to it below.
            var gear = new List<string>(sheet.Class.Gear);
            var palette = MergePalette(sheet.Race, sheet.Class);
            string mainHand = sheet.Class.MainHand, offHand = sheet.Class.OffHand;

            // Ausrüstung trägt ihr Aussehen mit: ihr Visual wird angelegt,
            // ihre Farbe gilt für sein Material.
            foreach (var (slot, it) in sheet.Gear.Equipped)
            {
                var def = it.Base;
                if (def.Visual != null)
                {
                    // A visual already in the outfit is not added twice. With a Color, the item
                    // sets the palette entry of its material role, or of the visual name when
                    // PartMaterial has no entry. Since Tint matches palette keys against material
                    // names, an item with visual "boots" sets "leather" and so recolours every
                    // other part whose material is named "leather".
                    if (!gear.Contains(def.Visual)) gear.Add(def.Visual);
                    if (def.Color.HasValue)
                        palette[PartMaterial.TryGetValue(def.Visual, out var m)
                                    ? m : def.Visual] = def.Color.Value;
                }
                if (def.Weapon != null)
                {
                    // Bows and shields go to the off hand, any other weapon follows its slot.
                    // Example: a bow in the MainHand slot sets offHand to "bow", then the next
                    // check clears mainHand, so the bow is mounted on the left with the right hand
                    // empty. Later items in Equipped order overwrite earlier choices.
                    if (def.Weapon == "bow" || def.Weapon == "shield" || slot == ItemSlot.OffHand)
                        offHand = def.Weapon;
                    else
                        mainHand = def.Weapon;
                    if (def.Weapon == "bow" && slot == ItemSlot.MainHand) mainHand = null;
                }
            }
            return (gear, palette, mainHand, offHand);
        }

        // Signatur des Figur-Outfits: wechselt mit dem angelegten Gear,
        // der Waffenhaltung und der Palette.
        public static string LookKey(ContentDb db, CharacterSheet sheet)
        {
            // Gear keeps its list order in the key, while palette entries are sorted by name so
            // dictionary order cannot change the key; the four parts are separated by "|".
            var (gear, palette, mainHand, offHand) = PlayerLook(db, sheet);
            return string.Join(",", gear) + "|"
                + string.Join(",", palette.OrderBy(k => k.Key).Select(k => k.Key + k.Value)) + "|"
                + mainHand + "|" + offHand;
        }

        /// <summary>
        /// Uses the creature's Look and its id as the object name.
        /// </summary>
        public static GameObject BuildCreature(
            CharacterArtCatalog catalog, ContentDb db, CreatureDef creature,
            Transform parent = null)
            => BuildLook(catalog, db, creature.Look, creature.Id, parent);

        // NSC und Kreaturen teilen eine Figur.
        public static GameObject BuildLook(
            CharacterArtCatalog catalog, ContentDb db, CreatureLook l, string name,
            Transform parent = null)
        {
            // Kreaturmodelle behalten ihr eigenes Mesh.
            if (l.Model != null) return BuildCreatureModel(catalog, l, name, parent);
            // The race palette comes first; the look's own palette overrides entries with the same
            // key.
            var palette = new Dictionary<string, Rgb>();
            foreach (var k in db.Race(l.Race).Palette) palette[k.Key] = k.Value;
            foreach (var k in l.Palette) palette[k.Key] = k.Value;
            // Such figures carry at most one weapon, mounted in the right hand, and use the look's
            // Skin as skin override.
            var go = BuildFigure(catalog, l.Race, l.Gender, l.Gear, palette,
                                 l.Weapon, null, Appearance.Default, l.Skin, parent);
            go.name = name;
            return go;
        }

        /// <summary>
        /// The catalog must hold a figure for race and gender and every gear entry must name a part
        /// of its equipment asset; otherwise InvalidOperationException is thrown.
        /// </summary>
        public static GameObject BuildFigure(
            CharacterArtCatalog catalog, string raceId, Gender gender,
            IReadOnlyList<string> gear, IReadOnlyDictionary<string, Rgb> palette,
            string mainHand, string offHand, Appearance look,
            Rgb? skinOverride, Transform parent)
        {
            var fig = catalog.FindFigure(raceId, gender)
                ?? throw new InvalidOperationException($"Keine Figur für {raceId}/{gender} im Katalog");
            var go = UnityEngine.Object.Instantiate(fig.body, parent);
            var animator = go.GetComponent<Animator>();

            // Ausrüstung: Objekt je Teil, gegen das Figur-Skelett gebunden,
            // gemeinsam unter einem "Equipment"-Wurzelknoten.
            var boneMap = EquipmentBinder.BoneMap(go.transform);
            var eq = new GameObject(EquipmentRootName).transform;
            eq.SetParent(go.transform, false);
            var byName = new Dictionary<string, SkinnedMeshRenderer>();
            // Source parts are keyed by PartId of their renderer name, inactive ones included; if
            // two names reduce to the same id, the later renderer wins.
            foreach (var r in fig.equipment.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                byName[PartId(r.name)] = r;
            foreach (var part in gear)
            {
                if (!byName.TryGetValue(part, out var src))
                    throw new InvalidOperationException(
                        $"Ausrüstungsteil \"{part}\" fehlt in {fig.equipment.name}");
                var s = EquipmentBinder.Bind(src, go.transform, boneMap);
                s.name = part;
                s.transform.SetParent(eq, false);
                // Tint returns a new array, so the equipment source materials are untouched.
                s.sharedMaterials = Tint(s.sharedMaterials, palette);
            }

            // Haarton färbt das Haar (NSC-Vielfalt).
            if (look.HairTone > 0)
                palette = new Dictionary<string, Rgb>(palette.ToDictionary(k => k.Key, k => k.Value))
                {
                    ["hair"] = HairToneColors[look.HairTone],
                };
            // Frisur und Bart: Wahl überschreibt, die Vermummung gewinnt
            // den Kopf.
            foreach (var hair in HairFor(raceId, gender, gear, look))
                if (byName.TryGetValue(hair, out var h))
                {
                    var s = EquipmentBinder.Bind(h, go.transform, boneMap);
                    s.name = hair;
                    s.transform.SetParent(eq, false);
                    s.sharedMaterials = Tint(s.sharedMaterials, palette);
                }

            // Weapon scale follows figure height relative to 1.8 m, clamped to 0.85–1.12: a 1.62 m
            // figure gives 0.9, a 2.2 m one gives 1.22, clamped to 1.12. Height is measured before
            // look.HeightScale is applied.
            var scale = Mathf.Clamp(HeightOf(animator) / 1.8f, 0.85f, 1.12f);
            // Waffen: Attach-Empties unter den Handknoten (ein Rebind für alle)
            if (catalog.mountPose != null)
            {
                // Montagehaltung: die Waffen werden in dieser Pose angesetzt.
                animator.applyRootMotion = false;
                // Sampling frame 0 poses the skeleton so WeaponMount reads hand and arm bone
                // positions in the mount pose.
                catalog.mountPose.SampleAnimation(go, 0f);
            }
            // The right hand gets mainHand, the left offHand; each throws if the catalog has no
            // model for the id.
            if (mainHand != null) Mount(catalog, animator, mainHand, right: true, scale);
            if (offHand != null) Mount(catalog, animator, offHand, right: false, scale);
            // Rebind runs after both mounts and only when a pose was sampled.
            if (catalog.mountPose != null) animator.Rebind();

            // Größe: Figur wird skaliert.
            go.transform.localScale = Vector3.one * look.HeightScale;

            // Hautton: Eckpunkt 0 ohne Override lässt die Materialien unberührt.
            if (look.SkinTone != 0 || skinOverride != null)
            {
                // Renderers under the Equipment root are skipped, so only body meshes with
                // materials named "skin_…" change.
                foreach (var sr in go.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (sr.transform.IsChildOf(eq)) continue;
                    var ms = sr.sharedMaterials;
                    for (var i = 0; i < ms.Length; i++)
                        if (ms[i] != null && ms[i].name.StartsWith("skin_"))
                        {
                            // A copy leaves the shared source material unchanged; as with Tint,
                            // equal requests share one copy.
                            var key = (ms[i], look.SkinTone, skinOverride);
                            // The cache key holds both tone and override; a cached material that
                            // Unity has destroyed compares equal to null and is rebuilt.
                            if (SkinCache.TryGetValue(key, out var cached) && cached != null) { ms[i] = cached; continue; }
                            var m = new Material(ms[i]) { name = ms[i].name };
                            // An override colour replaces the base colour outright; otherwise the
                            // factor row for look.SkinTone scales each channel, e.g. (0.8, 0.6,
                            // 0.5) with tone 1 (0.82, 0.80, 0.78) gives (0.656, 0.48, 0.39). Alpha
                            // is set to 1 in both cases.
                            if (skinOverride != null)
                                m.SetColor("_BaseColor", new Color32(
                                    skinOverride.Value.R, skinOverride.Value.G,
                                    skinOverride.Value.B, 255));
                            else
                            {
                                var f = SkinToneFactors[look.SkinTone];
                                var c = ms[i].GetColor("_BaseColor");
                                m.SetColor("_BaseColor", new Color(c.r * f.x, c.g * f.y, c.b * f.z, 1f));
                            }
                            // The new copy goes into both the array and the cache; the array is
                            // written back to the renderer after the loop.
                            ms[i] = SkinCache[key] = m;
                        }
                    sr.sharedMaterials = ms;
                }
            }
            return go;
        }

        /// <summary>
        /// The holding kind is derived from the same id that FindWeapon resolves.
        /// </summary>
        private static void Mount(
            CharacterArtCatalog catalog, Animator animator, string weaponId, bool right, float scale)
        {
            var model = catalog.FindWeapon(weaponId)
                ?? throw new InvalidOperationException($"Waffe \"{weaponId}\" fehlt im Katalog");
            WeaponMount.Attach(animator, model, right, WeaponMount.KindOf(weaponId), scale);
        }

        /// <summary>Haartöne je Eckpunkt, 0 = Ausgangston.</summary>
        public static readonly Rgb[] HairToneColors =
        {
            new Rgb(0, 0, 0),
            new Rgb(28, 24, 22),
            new Rgb(74, 46, 28),
            new Rgb(138, 60, 26),
            new Rgb(214, 197, 146),
        };

        /// <summary>
        /// Builds the list in fixed order: race default, hair choice, beard choice, then headgear.
        /// Example: kharrum male with Hair 2 and a helmet starts with hair_short and beard, swaps
        /// to hair_long, then the helmet removes it, leaving only beard. A Hair value above 3
        /// removes the default style without adding one.
        /// </summary>
        public static List<string> HairFor(
            string raceId, Gender gender, IReadOnlyList<string> gear,
            Appearance look = default)
        {
            var hair = DefaultHair(raceId, gender);
            if (look.Hair > 0) // Frisur-Wahl 1–3
            {
                hair.RemoveAll(h => h.StartsWith("hair_"));
                if (look.Hair == 1) hair.Add("hair_short");
                else if (look.Hair == 2) hair.Add("hair_long");
                else if (look.Hair == 3) hair.Add("hair_topknot");
            }
            if (look.Beard == 1 && !hair.Contains("beard")) hair.Add("beard");
            if (look.Beard == 2) hair.Remove("beard");
            if (gear.Contains("hood") || gear.Contains("helmet"))
                hair.RemoveAll(h => h.StartsWith("hair_"));
            if (gear.Contains("wrap")) hair.Remove("beard");
            return hair;
        }

        /// <summary>
        /// Returns a fresh list each call so HairFor can edit it; races not listed get no hair.
        /// </summary>
        private static List<string> DefaultHair(string raceId, Gender gender) => (raceId, gender) switch
        {
            ("aldriner", Gender.Male) => new List<string>{"hair_short"},
            ("aldriner", _) => new List<string>{"hair_long"},
            ("elyr", _) => new List<string>{"hair_long"},
            ("kharrum", Gender.Male) => new List<string>{"hair_short", "beard"},
            ("kharrum", _) => new List<string>{"hair_topknot"},
            ("gorran", Gender.Male) => new List<string>{"hair_topknot"},
            ("gorran", _) => new List<string>{"hair_long"},
            _ => new List<string>(),
        };

        /// <summary>Teil-ID aus dem Objektnamen (pants.001 → pants).</summary>
        public static string PartId(string objectName)
        {
            // Only a dot after the first character splits: ".x" and "pants" stay whole,
            // "pants.001" gives "pants".
            var i = objectName.IndexOf('.');
            return i > 0 ? objectName.Substring(0, i) : objectName;
        }

        /// <summary>Palette der Figur: Rasse, dann überschreibt der Job.</summary>
        public static Dictionary<string, Rgb> MergePalette(RaceDef race, ClassDef cls)
        {
            // Class entries overwrite race entries with the same key; the result is a new
            // dictionary the caller may change, as PlayerLook does.
            var pal = new Dictionary<string, Rgb>();
            foreach (var kv in race.Palette) pal[kv.Key] = kv.Value;
            foreach (var kv in cls.Palette) pal[kv.Key] = kv.Value;
            return pal;
        }

        /// <summary>
        /// Getönte Materialien — Kopien, damit Katalog und Quell-Assets
        /// unberührt bleiben. Ein Material je Muster und Farbe (gecacht).
        /// </summary>
        private static readonly Dictionary<(Material, Rgb), Material> TintCache = new();
        /// <summary>
        /// SkinCache keys on source material, tone index and override; neither cache is cleared in
        /// this class.
        /// </summary>
        private static readonly Dictionary<(Material, int, Rgb?), Material> SkinCache = new();

        /// <summary>Hautton-Faktor je Eckpunkt (0 = neutral, der
        /// Standardfall).</summary>
        public static readonly Vector3[] SkinToneFactors =
        {
            new Vector3(1f, 1f, 1f), new Vector3(0.82f, 0.80f, 0.78f),
            new Vector3(1.12f, 1.10f, 1.08f), new Vector3(0.66f, 0.62f, 0.60f),
        };

        /// <summary>Ausrüstungsteil → Paletten-Rolle seines Materials.</summary>
        public static readonly Dictionary<string, string> PartMaterial = new Dictionary<string, string>
        {
            ["tunic"] = "cloth",
            ["trousers"] = "cloth_dark",
            ["boots"] = "leather",
            ["bracers"] = "leather",
            ["pauldrons"] = "metal",
            ["chestplate"] = "metal_trim",
            ["hood"] = "hood",
            ["wrap"] = "wrap",
            ["robe"] = "robe",
            ["helmet"] = "metal",
            ["belt"] = "leather",
        };

        /// <summary>
        /// Palette keys are matched against material names; null slots and materials without an
        /// entry keep the original. The input array is cloned, so the caller's array is unchanged,
        /// and each copy keeps the source name so a later Tint or "skin_" check still matches by
        /// name.
        /// </summary>
        public static Material[] Tint(Material[] mats, IReadOnlyDictionary<string, Rgb> palette)
        {
            mats = (Material[])mats.Clone();
            for (var i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null || !palette.TryGetValue(m.name, out var c)) continue;
                if (!TintCache.TryGetValue((m, c), out var tinted) || tinted == null)
                {
                    tinted = new Material(m) { name = m.name };
                    tinted.SetColor("_BaseColor", new Color32(c.R, c.G, c.B, 255));
                    TintCache[(m, c)] = tinted;
                }
                mats[i] = tinted;
            }
            return mats;
        }

        /// <summary>
        /// Creature models keep their own meshes and materials; only Skin, when set, recolours
        /// materials named "skin_…".
        /// </summary>
        public static GameObject BuildCreatureModel(
            CharacterArtCatalog catalog, CreatureLook l, string name, Transform parent)
        {
            var asset = catalog.FindCreature(l.Model)
                ?? throw new InvalidOperationException(
                    $"Kreaturmodell \"{l.Model}\" fehlt im Katalog (Art/Creatures)");
            var go = UnityEngine.Object.Instantiate(asset, parent);
            go.name = name;
            // Animator ohne Wurzelbewegung.
            var a = go.GetComponent<Animator>();
            // Adding a missing Animator means the returned object always carries one with root
            // motion off.
            if (a == null) a = go.AddComponent<Animator>();
            a.applyRootMotion = false;
            if (l.Skin.HasValue)
            {
                // Hautton färbt die Haut-Materialien des Modells.
                foreach (var r in go.GetComponentsInChildren<Renderer>())
                {
                    var ms = r.sharedMaterials;
                    for (var i = 0; i < ms.Length; i++)
                        if (ms[i] != null && ms[i].name.StartsWith("skin_"))
                        {
                            // Wie bei Tint: ein Material je Muster und Farbe.
                            if (!TintCache.TryGetValue((ms[i], l.Skin.Value), out var m) || m == null)
                            {
                                m = new Material(ms[i]) { name = ms[i].name };
                                m.SetColor("_BaseColor", new Color32(
                                    l.Skin.Value.R, l.Skin.Value.G, l.Skin.Value.B, 255));
                                TintCache[(ms[i], l.Skin.Value)] = m;
                            }
                            ms[i] = m;
                        }
                    r.sharedMaterials = ms;
                }
            }
            return go;
        }

        /// <summary>Figurenhöhe: Kopfknoten + 12 cm, ohne Hüte und Helme;
        /// Kreaturmodelle nach den Grenzen ihrer Renderer.</summary>
        public static float HeightOf(Animator animator)
        {
            // Non-humanoid rigs are measured from the combined renderer bounds: top of the bounds
            // minus the root's y, at least 0.4; with no renderers the height is 1.
            if (animator != null && !animator.isHuman) // Kreaturmodell
            {
                var renderers = animator.GetComponentsInChildren<Renderer>();
                if (renderers.Length == 0) return 1f;
                var b = renderers[0].bounds;
                foreach (var r in renderers) b.Encapsulate(r.bounds);
                return Mathf.Max(0.4f, b.max.y - animator.transform.position.y);
            }
            // Humanoids use the head bone plus 0.12; a rig without a head bone counts as 1.8,
            // which gives BuildFigure a weapon scale of 1.
            var head = animator.GetBoneTransform(HumanBodyBones.Head);
            return head != null
                ? head.position.y - animator.transform.position.y + 0.12f
                : 1.8f;
        }

    }
}
