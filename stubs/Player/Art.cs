// Stand-in for the Unity player: the placeholder art the scenes are wired with, in place of the
// game's imported assets. Built once at start, no files: a blank figure per race × gender (an
// Animator and the bones the code asks for), an equipment set with one skinned part per gear and
// hair piece, a blank model per weapon and creature id, a blank clip per clip name, blank sounds.
using System.Collections.Generic;
using System.Linq;
using Drasatia.Client;
using Drasatia.Client.Audio;
using Drasatia.Client.Characters;
using Drasatia.Client.Game;
using Drasatia.Sim;
using UnityEngine;

namespace Drasatia.Player
{
    public static class Art
    {
        public static CharacterArtCatalog Catalog { get; private set; }
        public static AudioBank Bank { get; private set; }

        static readonly string[] Weapons = { "sword", "shield", "staff", "bow", "dagger", "scythe" };
        static readonly string[] Hair = { "hair_short", "hair_long", "hair_topknot", "beard" };
        static readonly string[] Clips =
        {
            "Idle_Loop", "Walk_Loop", "Jog_Fwd_Loop", "Hit_Chest", "Death01", "Sitting_Idle_Loop", "horse_idle_loop",
            "horse_walk_loop", "Summon_Raise", "Sword_Regular_A", "Sword_Regular_C", "Sword_Attack", "Shield_OneShot",
            "Spell_Simple_Shoot", "OverhandThrow", "Bow_Shoot", "Interact", "Dagger_Dual_Stab",
        };
        static readonly string[] Sounds =
        {
            "ambient_day", "music_town", "hit_physical", "hit_fire", "hit_frost", "hit_lightning", "hit_holy",
            "hit_shadow", "hit_nature", "cast", "swing", "death", "level_up", "coin", "quest_accept", "quest_done",
        };

        // The bones the code asks the Animator for, in a standing pose: name, parent, local position.
        static readonly (string name, string parent, Vector3 at)[] Bones =
        {
            ("Hips", null, new Vector3(0f, 1f, 0f)), ("Head", "Hips", new Vector3(0f, 0.68f, 0f)),
            ("LeftLowerArm", "Hips", new Vector3(-0.3f, 0.25f, 0f)), ("LeftHand", "LeftLowerArm", new Vector3(-0.05f, -0.25f, 0f)),
            ("LeftMiddleProximal", "LeftHand", new Vector3(0f, -0.08f, 0f)), ("LeftThumbProximal", "LeftHand", new Vector3(0f, -0.03f, 0.04f)),
            ("RightLowerArm", "Hips", new Vector3(0.3f, 0.25f, 0f)), ("RightHand", "RightLowerArm", new Vector3(0.05f, -0.25f, 0f)),
            ("RightMiddleProximal", "RightHand", new Vector3(0f, -0.08f, 0f)), ("RightThumbProximal", "RightHand", new Vector3(0f, -0.03f, 0.04f)),
        };

        public static void Build()
        {
            var db = ContentService.Db;
            var looks = db.Creatures.Select(c => c.Look).Concat(db.Npcs.Select(n => n.Look)).ToList();
            Catalog = new CharacterArtCatalog();
            foreach (var race in db.Races)
                foreach (var g in new[] { Gender.Male, Gender.Female })
                    Catalog.figures.Add(new CharacterArtCatalog.Figure { race = race.Id, gender = g, body = Body(race.Id + "_" + g), equipment = Equipment("Equipment_" + race.Id + "_" + g) });
            foreach (var id in Weapons.Concat(db.Classes.SelectMany(c => new[] { c.MainHand, c.OffHand })).Concat(looks.Select(l => l.Weapon)).Where(i => i != null).Distinct())
                Catalog.weapons.Add(new CharacterArtCatalog.Weapon { id = id, model = Model(id) });
            foreach (var id in looks.Select(l => l.Model).Where(i => i != null).Append(Mount.ModelId).Distinct())
            {
                var m = Model(id);
                m.AddComponent<Animator>();
                Catalog.creatures.Add(new CharacterArtCatalog.Creature { id = id, model = m });
            }
            foreach (var n in Clips.Concat(looks.SelectMany(l => l.Clips)).Where(i => i != null).Distinct())
                Catalog.clips.Add(new AnimationClip { name = n });
            Catalog.mountPose = new AnimationClip { name = "MountPose" };

            Bank = new AudioBank();
            foreach (var n in Sounds) Bank.clips.Add(new AudioClip { name = n });
        }

        static Material Mat(string name) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };

        static GameObject Model(string id)
        {
            var go = new GameObject(id);
            StandIn.MakeAsset(go);
            return go;
        }

        static GameObject Body(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<Animator>();
            var bones = new Dictionary<string, Transform>();
            foreach (var (n, parent, at) in Bones)
            {
                var b = new GameObject(n).transform;
                b.SetParent(parent == null ? go.transform : bones[parent], false);
                b.localPosition = at;
                bones[n] = b;
            }
            Part(go.transform, "Body", "skin_body", bones["Hips"]);
            StandIn.MakeAsset(go);
            return go;
        }

        static GameObject Equipment(string name)
        {
            var go = new GameObject(name);
            var hips = new GameObject("Hips").transform;
            hips.SetParent(go.transform, false);
            foreach (var part in CharacterAssembler.PartMaterial.Keys.Concat(Hair))
                Part(go.transform, part, CharacterAssembler.PartMaterial.TryGetValue(part, out var m) ? m : "hair", hips);
            StandIn.MakeAsset(go);
            return go;
        }

        static void Part(Transform parent, string name, string material, Transform bone)
        {
            var r = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
            r.transform.SetParent(parent, false);
            r.sharedMesh = new Mesh { name = name };
            r.sharedMaterials = new[] { Mat(material) };
            r.bones = new[] { bone };
            r.rootBone = bone;
        }
    }
}
