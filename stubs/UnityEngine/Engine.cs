// Stand-in for Unity: the engine's lifecycle. Messages (Awake, OnEnable, Start, Update, LateUpdate,
// OnDisable, OnDestroy, OnApplicationQuit) are found by name on any Behaviour, public or private,
// and cached per type; DefaultExecutionOrder orders them. Destroy and scene loads happen at the end
// of the frame. The player drives it through StandIn (StandIn.cs).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        /// <summary>
        /// Engine sends only these messages. FixedUpdate, OnGUI, OnApplicationPause,
        /// OnApplicationFocus and the physics messages that Unity calls never run in this stub.
        /// </summary>
        internal enum Msg { Awake, OnEnable, OnDisable, Start, Update, LateUpdate, OnDestroy, OnApplicationQuit }
        sealed class Info { public MethodInfo[] M; public int Order; }

        internal static readonly List<GameObject> All = new List<GameObject>();
        static readonly List<Behaviour> Frame = new List<Behaviour>();   // those with Start/Update/LateUpdate, in execution order
        static readonly List<(Object o, float due)> Doomed = new List<(Object, float)>();
        static readonly Dictionary<Type, Info> Infos = new Dictionary<Type, Info>();
        internal static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>();
        internal static Scene ActiveScene = new Scene(""), KeptScene = new Scene("DontDestroyOnLoad");
        internal static string PendingScene;
        static List<Behaviour> _deferred;   // while a scene is built: Awake/OnEnable wait for the whole scene

        static Info InfoOf(Type type)
        {
            if (Infos.TryGetValue(type, out var info)) return info;
            var names = Enum.GetNames(typeof(Msg));
            info = new Info { M = new MethodInfo[names.Length], Order = ((DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder)))?.order ?? 0 };
            for (int i = 0; i < names.Length; i++)
                for (var t = type; t != null && t != typeof(Behaviour) && info.M[i] == null; t = t.BaseType)
                    info.M[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Infos[type] = info;
        }

        // Unity logs an exception thrown by a message and goes on with the frame.
        internal static void Send(Behaviour b, Msg m)
        {
            var mi = InfoOf(b.GetType()).M[(int)m];
            if (mi == null) return;
            try { mi.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal static void Register(Component c)
        {
            if (!(c is Behaviour b)) return;
            var info = InfoOf(b.GetType());
            if (info.M[(int)Msg.Start] == null && info.M[(int)Msg.Update] == null && info.M[(int)Msg.LateUpdate] == null) return;
            int i = Frame.Count;
            while (i > 0 && InfoOf(Frame[i - 1].GetType()).Order > info.Order) i--;
            Frame.Insert(i, b);
        }

        // Brings one behaviour's Awake/OnEnable/OnDisable in line with its enabled flag and its object's activity.
        internal static void Sync(Behaviour b)
        {
            if (b is null || b.destroyed || b.go == null) return;
            if (_deferred != null && !b.awoken) { if (!_deferred.Contains(b)) _deferred.Add(b); return; }
            bool active = b.go.activeInHierarchy && !b.go.tf.Root.gameObject.asset;
            if (active && !b.awoken) { b.awoken = true; Send(b, Msg.Awake); if (b.destroyed) return; }
            bool want = active && b.enabled && b.awoken;
            if (want == b.live) return;
            b.live = want;
            Send(b, want ? Msg.OnEnable : Msg.OnDisable);
        }

        internal static void Refresh(GameObject go)
        {
            foreach (var c in go.components.ToArray()) Sync(c as Behaviour);
            foreach (var k in go.tf.kids.ToArray()) Refresh(k.gameObject);
        }

        internal static void DestroyLater(Object o, float due) => Doomed.Add((o, due));

        internal static void Kill(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var k in go.tf.kids.ToArray()) Kill(k.gameObject);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) Kill(c);
                go.tf.par?.kids.Remove(go.tf);
                go.tf.par = null;
                go.tf.destroyed = go.destroyed = true;
            }
            else if (o is Component c)
            {
                if (c is Transform) { Kill(c.go); return; }
                if (c is Behaviour b)
                {
                    if (b.live) { b.live = false; Send(b, Msg.OnDisable); }
                    if (b.awoken) Send(b, Msg.OnDestroy);
                }
                c.go.components.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        internal static void RunFrame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            for (bool any = true; any;)
            {
                any = false;
                foreach (var b in Frame.ToArray())
                    if (b.live && !b.started && !b.destroyed) { b.started = true; any = true; Send(b, Msg.Start); }
            }
            foreach (var b in Frame.ToArray()) if (b.live && b.started && !b.destroyed) Send(b, Msg.Update);
            foreach (var b in Frame.ToArray()) if (b.live && b.started && !b.destroyed) Send(b, Msg.LateUpdate);
            EndOfFrame();
        }

        static void EndOfFrame()
        {
            var due = Doomed.FindAll(d => d.due <= Time.time);
            Doomed.RemoveAll(d => d.due <= Time.time);
            foreach (var d in due) Kill(d.o);
            if (PendingScene != null)
            {
                var name = PendingScene;
                PendingScene = null;
                foreach (var go in All.ToArray()) if (!go.destroyed && go.tf.par == null && !go.kept && !go.asset) Kill(go);
                Build(name);
            }
            All.RemoveAll(g => g.destroyed);
            Frame.RemoveAll(b => b.destroyed);
        }

        // Builds a scene from the player's table: Awake/OnEnable in execution order once all its objects exist, then sceneLoaded.
        internal static void Build(string name)
        {
            ActiveScene = new Scene(name);
            _deferred = new List<Behaviour>();
            try { Scenes[name](); }
            finally
            {
                var list = _deferred;
                _deferred = null;
                var order = new List<(Behaviour b, int i)>();
                for (int i = 0; i < list.Count; i++) order.Add((list[i], i));
                order.Sort((x, y) => InfoOf(x.b.GetType()).Order != InfoOf(y.b.GetType()).Order
                    ? InfoOf(x.b.GetType()).Order.CompareTo(InfoOf(y.b.GetType()).Order) : x.i.CompareTo(y.i));
                foreach (var (b, _) in order) Sync(b);
            }
            SceneManager.RaiseLoaded(ActiveScene);
        }

        internal static void Shutdown()
        {
            foreach (var go in All.ToArray())
                foreach (var c in go.components.ToArray())
                    if (c is Behaviour b && b.awoken && !b.destroyed) Send(b, Msg.OnApplicationQuit);
            foreach (var go in All.ToArray()) if (!go.destroyed && go.tf.par == null) Kill(go);
            All.Clear(); Frame.Clear(); Doomed.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    /// <summary>
    /// Only a name here; Unity's Scene also has buildIndex, path, isLoaded and a handle.
    /// </summary>
    public struct Scene
    {
        public string name { get; }
        internal Scene(string name) { this.name = name; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => Engine.ActiveScene;

        // Done at the end of the frame, as in Unity.
        public static void LoadScene(string name)
        {
            if (name != null && Engine.Scenes.ContainsKey(name)) Engine.PendingScene = name;
            else Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
        }

        /// <summary>
        /// This always reports LoadSceneMode.Single, since LoadScene here takes no mode, whereas
        /// Unity's LoadScene can also load additively.
        /// </summary>
        internal static void RaiseLoaded(Scene s) => sceneLoaded?.Invoke(s, LoadSceneMode.Single);
    }
}
