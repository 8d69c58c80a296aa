// Stand-in for Unity: Application, Time, Debug, Screen, Resources, QualitySettings and Physics.
// Paths come from the environment: DRASATIA_DATA (persistentDataPath) and DRASATIA_STREAMING
// (streamingAssetsPath); without them, a folder in the user's local data and the shipped
// 001_DrasatiaClient/StreamingAssets found above the program.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        internal static bool quitRequested;
        internal static int exitCode;

        public static string persistentDataPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("DRASATIA_DATA");
                if (!string.IsNullOrEmpty(env)) return env;
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(string.IsNullOrEmpty(local) ? Path.GetTempPath() : local, "Drasatia");
            }
        }

        public static string streamingAssetsPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("DRASATIA_STREAMING");
                if (!string.IsNullOrEmpty(env)) return env;
                for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                {
                    var p = Path.Combine(d.FullName, "001_DrasatiaClient", "StreamingAssets");
                    if (Directory.Exists(p)) return p;
                }
                return Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            }
        }

        public static bool CanStreamedLevelBeLoaded(string scene) => scene != null && Engine.Scenes.ContainsKey(scene);
        public static void Quit(int exitCode = 0) { quitRequested = true; Application.exitCode = exitCode; }
    }

    public static class Time
    {
        /// <summary>
        /// A fixed step taken from StandIn.FrameSeconds, never the measured frame time that Unity
        /// reports.
        /// </summary>
        public static float deltaTime => StandIn.FrameSeconds;
        public static float time { get; internal set; }
        internal static int frameCount;
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.WriteLine("Error: " + m);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();

        // A blank object of the asked type, one per path.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!Builtin.TryGetValue(path, out var o) || o == null)
                Builtin[path] = o = (Object)Activator.CreateInstance(typeof(T), true);
            o.name = path;
            return o as T;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    // No colliders are traced: a ray finds nothing.
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            return false;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q) => new RaycastHit[0];
    }
}
