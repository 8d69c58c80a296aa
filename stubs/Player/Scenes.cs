// Stand-in for the Unity player: the scene table. There are no scene files; each scene is built
// by code with the smallest set of objects the scripts need, wired as the editor would wire them.
// Zones: the first scene of the game and the other zone of world.json's waystones, joined by a door.
// Ground plane y = 0: soul stone at the origin facing +z (the hero appears 2.5 m ahead), the NPCs
// in a row 3 m apart to the right, the first 3 m ahead of the hero, facing back; the door 20 m
// ahead (arrivals 4 m beyond it, facing on), waystones to the left, quest areas to the right,
// creatures behind.
using System.Linq;
using Drasatia.Client;
using Drasatia.Client.Audio;
using Drasatia.Client.CharacterCreation;
using Drasatia.Client.Game;
using Drasatia.Client.UI;
using Drasatia.Client.World;
using Drasatia.Sim;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasatia.Player
{
    /// <summary>
    /// Register fills StandIn's scene table with builders for the title screen, character creation
    /// and two zones. It reads GameSession.FirstScene and ContentService.Db when called, and each
    /// builder runs later, when its scene is built. The second zone is the first waystone scene
    /// that differs from the first zone, so LINQ's First throws if there is none. Zone puts the
    /// first creature spawn at (0, -16) and the others alternately at x -24 and +24, z -22. It adds
    /// explore quest areas only in the zone built with explore set to true.
    /// </summary>
    public static class Scenes
    {
        public const string First = "Title";

        public static void Register()
        {
            Art.Build();
            string zone1 = GameSession.FirstScene;
            string zone2 = ContentService.Db.Waystones.Select(w => w.Scene).First(s => s != zone1);
            StandIn.AddScene(First, () => { Add<TitleScreen>("TitleScreen"); Add<EventSystem>("EventSystem"); });
            StandIn.AddScene("Creation", Creation);
            StandIn.AddScene(zone1, () => Zone(zone1, zone2, "GRAUWEILER", WeatherFx.Kind.Rain, false, "ghoul", "ash_wolf", "bandit_cutthroat"));
            StandIn.AddScene(zone2, () => Zone(zone2, zone1, "ASCHENHAIN", WeatherFx.Kind.Snow, true, "ghoul", "crypt_cultist", "crypt_lord"));
        }

        static T Add<T>(string name, float x = 0f, float z = 0f, float yaw = 0f) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(new Vector3(x, 0f, z), Quaternion.Euler(0f, yaw, 0f));
            return go.AddComponent<T>();
        }

        static void Creation()
        {
            var cam = Add<Camera>("Main Camera", 0f, -4f);
            cam.transform.position += Vector3.up * 1.5f;
            var screen = Add<CharacterCreationScreen>("CharacterCreation");
            screen.catalog = Art.Catalog;
            screen.idleClip = Art.Catalog.FindClip("Idle_Loop");
            screen.stage = new GameObject("Stage").transform;
            screen.uiCamera = cam;
            screen.gameObject.AddComponent<CreationFlow>();
            Add<EventSystem>("EventSystem");
        }

        static void Zone(string zone, string other, string title, WeatherFx.Kind weather, bool explore, params string[] creatures)
        {
            var db = ContentService.Db;
            var cam = Add<Camera>("Main Camera");
            cam.gameObject.AddComponent<AudioListener>();
            var rig = cam.gameObject.AddComponent<CameraRig>();
            var world = Add<GameWorld>("GameWorld");
            world.catalog = Art.Catalog;
            world.cameraRig = rig;
            var pc = Add<PlayerController>("PlayerController");
            pc.cameraRig = rig;
            pc.cam = cam;
            Add<Hud>("Hud");
            Add<QuestUi>("QuestUi").cam = cam;
            Add<SkillTreeUi>("SkillTreeUi");
            Add<Minimap>("Minimap").title = title;
            Add<AudioDirector>("AudioDirector").bank = Art.Bank;
            var sun = Add<Light>("Sun", 0f, 0f, -30f);
            sun.type = LightType.Directional;
            Add<DayNightCycle>("DayNightCycle").sun = sun;
            Add<WeatherFx>("WeatherFx").kind = weather;
            var candle = Add<CandleFlicker>("Candle", 3f, -1f);
            candle.transform.position += Vector3.up * 1.2f;
            Add<EventSystem>("EventSystem");

            var data = new TerrainData { size = new Vector3(60f, 0f, 60f) };
            var paint = new float[4, 4, 1];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) paint[i, j, 0] = 1f;
            data.SetAlphamaps(0, 0, paint);
            var terrain = Add<Terrain>("Terrain", -30f, -30f);
            terrain.terrainData = data;
            var grass = terrain.gameObject.AddComponent<GrassField>();
            grass.terrain = terrain;
            grass.meshes = new[] { new Mesh { name = "grass" } };
            grass.materials = new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "grass" } };

            Add<SoulStone>("SoulStone");
            for (int i = 0; i < creatures.Length; i++)
            {
                var def = db.Creature(creatures[i]);
                var sp = Add<SpawnPoint>("Spawn_" + def.Id, i == 0 ? 0f : (i % 2 == 1 ? -24f : 24f), i == 0 ? -16f : -22f);
                sp.creatureId = def.Id;
                sp.minLevel = def.MinLevel;
                sp.maxLevel = Mathf.Min(def.MaxLevel, def.MinLevel + 1);
                if (def.IsBoss) sp.count = 1;
            }
            for (int i = 0; i < db.Npcs.Count; i++)
                Add<NpcSpot>("NpcSpot_" + db.Npcs[i].Id, 3f * i, 5.5f, 180f).npcId = db.Npcs[i].Id;
            if (explore)
            {
                var areas = db.Quests.SelectMany(q => q.Objectives).Where(o => o.Kind == ObjectiveKind.Explore).Select(o => o.Target).Distinct().ToList();
                for (int i = 0; i < areas.Count; i++) Add<QuestArea>("Area_" + areas[i], 15f, 10f + 14f * i).areaId = areas[i];
            }
            var stones = db.Waystones.Where(w => w.Scene == zone).ToList();
            for (int i = 0; i < stones.Count; i++)
            {
                Add<Waystone>("Waystone_" + stones[i].Id, -6f, -6f * i).waystoneId = stones[i].Id;
                Add<SceneSpawn>(stones[i].SpawnId, -6f, 2f - 6f * i).spawnId = stones[i].SpawnId;
            }
            var door = Add<SceneDoor>("Door_" + other, 0f, 20f);
            door.targetScene = other;
            door.targetSpawn = "from_" + zone;
            door.label = other;
            Add<SceneSpawn>("from_" + other, 0f, 24f).spawnId = "from_" + other;
        }
    }
}
