/*
 * Loads the content database from the Content folder under streaming assets on first access and
 * keeps it until Reload drops the cache.
 */
using System.IO;
using UnityEngine;

namespace Drasatia.Client
{
    /// <summary>Wo die Inhaltsdaten liegen, und sie geladen.</summary>
    public static class ContentService
    {
        public const string Folder = "Content";

        static Drasatia.Sim.ContentDb _db;

        public static string ContentPath => Path.Combine(Application.streamingAssetsPath, Folder);

        /// <summary>
        /// The next read after Reload loads the whole directory again.
        /// </summary>
        public static Drasatia.Sim.ContentDb Db => _db ?? (_db = Drasatia.Data.ContentLoader.LoadDirectory(ContentPath));

        public static void Reload() => _db = null;
    }
}
