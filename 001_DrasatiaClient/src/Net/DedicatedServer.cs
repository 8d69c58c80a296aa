using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Drasatia.Client.Net
{
    /// <summary>
    /// Der Server ohne Mensch: er hostet die Gruppe in einer festen Zone, zeichnet nicht,
    /// spielt keinen Ton und hat keinen eigenen Spieler.
    ///
    /// Zustandekommen (Konsole):
    ///   <c>game.exe -server [port] -scene Sandbox</c>
    /// </summary>
    public static class DedicatedServer
    {
        public const int TargetFps = 30;

        /// <summary>Die Zone, in der der Server wohnt und auf jeden Spieler wartet.</summary>
        public static string Scene { get; private set; } = "Sandbox";
        public static int Port { get; private set; } = Drasatia.Net.TcpTransport.DefaultPort;
        public static bool IsActive { get; private set; }

        /// <summary>Startet, bevor die erste Szene lebt.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            var args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "-server");
            IsActive = at >= 0;
            if (!IsActive) return;

            // A number directly after -server sets the port; otherwise 7777 is kept.
            if (at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var p)) Port = p;
            int scene = Array.IndexOf(args, "-scene");
            if (scene >= 0 && scene + 1 < args.Length) Scene = args[scene + 1];

            // Caps the frame rate at TargetFps with vsync off, because a headless build has no
            // display to sync to and would otherwise run as fast as possible.
            UnityEngine.Application.targetFrameRate = TargetFps;
            UnityEngine.QualitySettings.vSyncCount = 0;
            // Keeps the simulation running while the window has no focus.
            UnityEngine.Application.runInBackground = true;
            Debug.Log($"[DRASATIA] Server startet: Zone {Scene}, Port {Port}, Protokoll {Drasatia.Net.CoopProtocol.Version}");

            // Hosting waits for a loaded scene because StartHost needs a GameWorld.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Zurück in die eigene Zone, falls eine andere geladen wurde.
            if (scene.name != Scene) { SceneManager.LoadScene(Scene); return; }

            var session = CoopSession.Ensure();
            // Hosts only once; later reloads of the zone keep the running session.
            if (session.Role == CoopRole.None && !session.StartHost(Port))
            {
                Debug.LogError("[DRASATIA] Server konnte nicht starten: " + session.Status);
                // Exits with a nonzero code so a calling script can see that startup failed.
                UnityEngine.Application.Quit(2);
            }
        }

        /// <summary>
        /// Schaltet die Teile aus, die ein Server ohne Anzeige nicht braucht.
        /// </summary>
        public static void StripPresentation()
        {
            // HUD, Karte, Journal und Baum sind reine Anzeige.
            Disable<UI.Hud>();
            Disable<UI.QuestUi>();
            Disable<UI.SkillTreeUi>();
            Disable<UI.Minimap>();
            Disable<Game.PlayerController>();
            Disable<Game.CameraRig>();
            Disable<Audio.AudioDirector>();
            Disable<World.DayNightCycle>();
            Disable<World.WeatherFx>();
            Disable<World.GrassField>();
            // Flackernde Kerzen sind nur fürs Auge.
            Disable<World.CandleFlicker>();
            foreach (var cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                cam.enabled = false;
            foreach (var l in UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                l.enabled = false;
        }

        /// <summary>
        /// Finds every active instance in the loaded scenes; objects created later are not
        /// affected.
        /// </summary>
        static void Disable<T>() where T : UnityEngine.Behaviour
        {
            foreach (var o in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None)) o.enabled = false;
        }
    }
}
