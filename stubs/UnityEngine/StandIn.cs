// Stand-in for Unity: StandIn is the host API of this engine stand-in, for the player stand-in.
//   AddScene(name, build)  enters a scene in the table; build creates its objects. While it runs,
//                          Awake/OnEnable wait; then they run in execution order, then sceneLoaded.
//   LoadFirstScene(name)   builds that scene now (false if it is not in the table).
//   RunFrame()             one frame: Time advances by FrameSeconds, Start, Update, LateUpdate, then
//                          the destroys due, a scene switch asked for by SceneManager.LoadScene, the input reset.
//   QuitRequested/ExitCode set by Application.Quit; Shutdown() sends OnApplicationQuit and destroys all.
//   Press/Release/Tap(control) feed Keyboard.current / Mouse.current before the next frame: a Keyboard
//                          key by its name without "Key" ("w", "digit1", "f9", "escape", "enter", "tab"),
//                          a Mouse button as "left", "right", "middle"; Tap releases after one frame.
//   MoveMouse(position)    sets Mouse.position; the move is the next frame's Mouse.delta.
//   MakeAsset(go)          turns go's hierarchy into a prefab: kept, silent, unseen by Find; copies are live.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static class StandIn
    {
        public static float FrameSeconds { get; set; } = 1f / 60f;
        public static bool QuitRequested => Application.quitRequested;
        public static int ExitCode => Application.exitCode;
        static readonly List<ButtonControl> Tapped = new List<ButtonControl>();

        public static void AddScene(string name, Action build) => Engine.Scenes[name] = build;

        public static bool LoadFirstScene(string name)
        {
            if (!Engine.Scenes.ContainsKey(name)) return false;
            Engine.Build(name);
            return true;
        }

        public static void RunFrame()
        {
            Engine.RunFrame();
            foreach (var c in Tapped) Release(c);
            Tapped.Clear();
            Mouse.current.delta.value = Vector2.zero;
        }

        public static void Shutdown()
        {
            Engine.Shutdown();
            Engine.PendingScene = null;
            Application.quitRequested = false;
        }

        public static void MakeAsset(GameObject go)
        {
            var root = go.transform.Root.gameObject;
            root.asset = true;
            Engine.Refresh(root);
        }

        public static bool Press(string control) { var c = Find(control); if (c != null) Press(c); return c != null; }
        public static bool Release(string control) { var c = Find(control); if (c != null) Release(c); return c != null; }
        public static bool Tap(string control)
        {
            var c = Find(control);
            if (c == null) return false;
            Press(c);
            Tapped.Add(c);
            return true;
        }

        public static void MoveMouse(Vector2 position)
        {
            var m = Mouse.current;
            m.delta.value += position - m.position.value;
            m.position.value = position;
        }

        static void Press(ButtonControl c) { if (!c.held) { c.held = true; c.down = Time.frameCount + 1; } }
        static void Release(ButtonControl c) { if (c.held) { c.held = false; c.up = Time.frameCount + 1; } }

        static ButtonControl Find(string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase;
            return typeof(Keyboard).GetField(name + "Key", flags)?.GetValue(Keyboard.current) as ButtonControl
                ?? typeof(Mouse).GetField(name + "Button", flags)?.GetValue(Mouse.current) as ButtonControl;
        }
    }
}
