// Stand-in for the Unity player: boots the client like the engine's host does — the
// [RuntimeInitializeOnLoadMethod] methods, the first scene, then frames in real time until
// Application.Quit or the end of standard input (with -server it keeps running). Standard input
// is the player's keyboard, mouse and screen, one line at a time:
//   key K · hold K S · click TEXT · type TEXT · slide V · wait S · screen · quit
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace Drasatia.Player
{
    public static class Program
    {
        static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        static volatile bool _eof;
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static double _next;

        public static int Main(string[] args)
        {
            bool server = Array.IndexOf(args, "-server") >= 0;
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) Lines.Enqueue(line);
                _eof = true;
            }) { IsBackground = true }.Start();

            Scenes.Register();
            RunInit(RuntimeInitializeLoadType.BeforeSceneLoad);
            StandIn.LoadFirstScene(Scenes.First);
            RunInit(RuntimeInitializeLoadType.AfterSceneLoad);
            Frame();

            while (!StandIn.QuitRequested)
            {
                bool eof = _eof;
                if (Lines.TryDequeue(out var line)) Command(line.Trim());
                else if (eof && !server) break;
                else Frame();
            }
            int code = StandIn.ExitCode;
            StandIn.Shutdown();
            return code;
        }

        /// <summary>
        /// Only the assembly holding Drasatia.Client.GameSession is searched, and only
        /// BeforeSceneLoad and AfterSceneLoad methods run. Unity searches every loaded assembly and
        /// also has the SubsystemRegistration, AfterAssembliesLoaded and BeforeSplashScreen stages,
        /// which never run here.
        /// </summary>
        static void RunInit(RuntimeInitializeLoadType when)
        {
            var methods = typeof(Drasatia.Client.GameSession).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == when);
            foreach (var m in methods)
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { UnityEngine.Debug.LogError(e.InnerException); }
        }

        // One frame, paced to FrameSeconds of real time (the frame rate the game asked for, else 60).
        static void Frame()
        {
            // When the game asks for no frame rate, frames are paced at 60 per second. Unity
            // instead leaves the rate to the platform and vSync.
            StandIn.FrameSeconds = Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 1f / 60f;
            try { StandIn.RunFrame(); }
            catch (Exception e) { UnityEngine.Debug.LogError(e); }
            double now = Clock.Elapsed.TotalSeconds;
            _next = Math.Max(_next + StandIn.FrameSeconds, now - 0.25);
            if (_next > now) Thread.Sleep(TimeSpan.FromSeconds(_next - now));
        }

        // Two frames after an input: a scene load asked for lands at the end of the first, its Start runs in the second.
        static void Settle() { Frame(); Frame(); }

        static void Frames(float seconds)
        {
            for (int n = Math.Max(1, (int)Math.Round(seconds / StandIn.FrameSeconds)); n > 0 && !StandIn.QuitRequested; n--) Frame();
        }

        static void Command(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            try
            {
                switch (cmd)
                {
                    case "": return;
                    case "key":
                        if (!StandIn.Tap(Control(arg))) { Console.WriteLine("? unknown key: " + arg); return; }
                        Settle();
                        return;
                    case "hold":
                        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length != 2 || !Seconds(parts[1], out var s)
                            || !StandIn.Press(Control(parts[0]))) { Console.WriteLine("? hold K S: " + arg); return; }
                        Frames(s);
                        StandIn.Release(Control(parts[0]));
                        Frame();
                        return;
                    case "wait":
                        if (!Seconds(arg, out var w)) { Console.WriteLine("? wait S: " + arg); return; }
                        Frames(w);
                        return;
                    case "click": Click(arg); return;
                    case "type": Type(arg); return;
                    case "slide": Slide(arg); return;
                    case "screen": PrintScreen(); return;
                    case "quit": Application.Quit(); return;
                    default: Console.WriteLine("? unknown command: " + line); return;
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogError(e); }
        }

        static bool Seconds(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        // Digits stand for the number row: "key 1" is digit1.
        static string Control(string k) => k.Length == 1 && char.IsDigit(k[0]) ? "digit" + k : k;

        static string Plain(Text t) => t == null ? null : (t.supportRichText ? Regex.Replace(t.text, "<[^>]*>", "") : t.text).Trim();

        static bool Same(string a, string b) => a != null && Regex.Replace(a, @"\s+", " ") == Regex.Replace(b, @"\s+", " ");

        static void Click(string label)
        {
            var b = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .FirstOrDefault(x => x.isActiveAndEnabled && x.interactable && Same(Plain(x.GetComponentInChildren<Text>()), label));
            if (b == null) { Console.WriteLine("? no active button: " + label); return; }
            b.onClick.Invoke();
            Settle();
        }

        static void Type(string text)
        {
            var fields = UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None);
            var visible = fields.Where(f => f.isActiveAndEnabled && f.interactable).ToArray();
            var field = fields.FirstOrDefault(f => f.isFocused) ?? (visible.Length == 1 ? visible[0] : null);
            if (field == null) { Console.WriteLine($"? no input field to type into ({visible.Length} visible)"); return; }
            field.ActivateInputField();
            field.text = text;
            field.DeactivateInputField();
            Settle();
        }

        // Drags the only visible slider to the value V.
        static void Slide(string v)
        {
            var sliders = UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsSortMode.None).Where(x => x.isActiveAndEnabled && x.interactable).ToArray();
            if (sliders.Length != 1 || !float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) { Console.WriteLine($"? slide V: {v} ({sliders.Length} sliders visible)"); return; }
            sliders[0].value = f;
            Settle();
        }

        static void PrintScreen()
        {
            Console.WriteLine("=== screen ===");
            foreach (var t in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
                if (t.isActiveAndEnabled && !string.IsNullOrEmpty(Plain(t))) Console.WriteLine(Plain(t));
            Console.WriteLine("=== end ===");
        }
    }
}
