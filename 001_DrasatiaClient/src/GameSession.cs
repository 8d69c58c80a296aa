/*
 * Keeps the one active hero. StartNew or Continue set Current, Slot and a quest log built from the
 * content database, and SaveNow and Travel write them back through the store. During play the
 * quest log is the live copy, and it is copied into Current before each of those saves. Without a
 * session, both save paths return early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Drasatia.Client
{
    /// <summary>Der aktuell angemeldete Held und die Orte zwischen bzw. in der Welt.</summary>
    public static class GameSession
    {
        public const string FirstScene = "Sandbox";

        static Drasatia.Sim.ISaveStore _store;

        /// <summary>
        /// Made on first use in a saves folder under the persistent data path, which also loads the
        /// content database.
        /// </summary>
        public static Drasatia.Sim.ISaveStore Store =>
            _store ?? (_store = new Drasatia.Data.FileSaveStore(
                Path.Combine(Application.persistentDataPath, "saves"), ContentService.Db));

        public static Drasatia.Sim.SavedCharacter Current { get; private set; }
        public static string Slot { get; private set; }

        public static Drasatia.Sim.QuestLog Quests { get; private set; }

        static void AttachQuests()
        {
            Quests = new Drasatia.Sim.QuestLog(ContentService.Db);
            Quests.Import(Current.Quests);
        }

        static void SyncQuests()
        {
            if (Current == null || Quests == null)
            {
                return;
            }
            // Clearing before AddRange makes the saved list mirror the live log instead of piling
            // up repeated exports.
            Current.Quests.Clear();
            Current.Quests.AddRange(Quests.Export());
        }

        public static void StartNew(Drasatia.Sim.CharacterSheet sheet, Drasatia.Sim.Appearance appearance)
        {
            var slot = Drasatia.Data.FileSaveStore.SlotFor(sheet.Name);
            var candidate = slot;
            var taken = Store.List();
            // Tries the base slot, then base_2, base_3 and so on until no listed save uses the
            // name, so a second hero with the same name gets its own slot.
            for (int n = 2; taken.Exists(s => s.Slot == candidate); n++)
            {
                candidate = $"{slot}_{n}";
            }

            Current = new Drasatia.Sim.SavedCharacter(sheet, appearance) { Scene = FirstScene };
            Slot = candidate;
            AttachQuests();
            Store.Save(candidate, Current);
            Debug.Log($"[DRASATIA] Gespeichert: {candidate} ({sheet.Name})");
        }

        public static void Continue(string slot)
        {
            Current = Store.Load(slot);
            Slot = slot;
            AttachQuests();
        }

        public static void SaveNow(Vector3 position)
        {
            if (Current == null)
            {
                return;
            }
            Current.Scene = SceneManager.GetActiveScene().name;
            Current.PosX = position.x;
            Current.PosY = position.y;
            Current.PosZ = position.z;
            SyncQuests();
            Store.Save(Slot, Current);
            Saved?.Invoke();
        }

        public static event Action Saved;

        public static string PendingSpawn { get; set; }

        /// <summary>Die eine Tür zwischen Außenwelt und Innenräumen: Ziel, dann ins Tor gesetzt.</summary>
        public static void Travel(string scene, string spawnId)
        {
            if (Current == null)
            {
                return;
            }
            // Quests are synced and the position zeroed before saving, so the record names the
            // destination scene; PendingSpawn carries the arrival gate across the scene load.
            PendingSpawn = spawnId;
            SyncQuests();
            Current.Scene = scene;
            Current.PosX = Current.PosY = Current.PosZ = 0f;
            Store.Save(Slot, Current);
            SceneManager.LoadScene(scene);
        }

        public static void UseStore(Drasatia.Sim.ISaveStore store)
        {
            // Clearing the session keeps Current and Slot from pointing into the old store;
            // StartNew or Continue must run again before saves resume.
            _store = store;
            Current = null;
            Slot = null;
            Quests = null;
        }

        /// <summary>
        /// StartNew's slot search needs this because IReadOnlyList has no Exists method.
        /// </summary>
        static bool Exists(this IReadOnlyList<Drasatia.Sim.SaveSlotInfo> list, Predicate<Drasatia.Sim.SaveSlotInfo> match)
        {
            foreach (var item in list)
            {
                if (match(item))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
