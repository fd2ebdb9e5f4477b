// Stand-in for the Unity engine's player loop: Engine.Step is the frame the host calls (Time advances,
// Start, Update, coroutines, LateUpdate, then the deferred Destroy calls), plus Time, coroutines,
// WaitForSeconds, Debug, Resources and Application. Not part of Unity's API: Engine is the hook the
// stand-in host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Where Debug.Log lines go; the console by default.</summary>
        public static Action<string> Log = Console.WriteLine;

        internal static void Register(Behaviour b) { if (!Behaviours.Contains(b)) Behaviours.Add(b); }
        internal static void Unregister(Behaviour b) => Behaviours.Remove(b);
        internal static void DestroyLater(Object o, float at) { if (!Doomed.Any(d => ReferenceEquals(d.obj, o))) Doomed.Add((o, at)); }

        internal static MethodInfo Find(Type t, string name)
        {
            if (Methods.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && m == null; k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(t, name)] = m;
        }

        static int Order(Behaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        /// <summary>One frame of dt seconds.</summary>
        public static void Step(float dt = 1f / 30f)
        {
            Time.Advance(dt);
            var live = Behaviours.Where(b => b.isActiveAndEnabled).OrderBy(Order).ToList();
            foreach (var b in live)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Call("Start"); }
            foreach (var b in live) if (b.isActiveAndEnabled) b.Call("Update");
            foreach (var m in live.OfType<MonoBehaviour>())
                foreach (var co in m.coroutines.ToList())
                    if (m.isActiveAndEnabled && !co.done) co.Step();
            foreach (var b in live) if (b.isActiveAndEnabled) b.Call("LateUpdate");
            foreach (var m in live.OfType<MonoBehaviour>()) m.coroutines.RemoveAll(c => c.done);
            var due = Doomed.Where(d => d.at <= Time.time).ToList();
            foreach (var d in due) { Doomed.Remove(d); if (d.obj) d.obj.DestroyNow(); }
        }

        /// <summary>Frames of dt until the given seconds have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 30f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        /// <summary>The scene's root objects, for the host's listing.</summary>
        public static IEnumerable<GameObject> Roots() =>
            Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList();
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Advances only by the dt summed from Engine.Step calls, so it follows frames and not
        /// wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float deltaTime { get; private set; } = 1f / 30f;
        /// <summary>
        /// Returns the scaled delta, so with timeScale 0.5 and a 1/30 frame it gives 1/60, where
        /// Unity would give 1/30.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            frameCount++;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        readonly MonoBehaviour _owner;
        float _waitUntil = float.NegativeInfinity;
        Coroutine _waitFor;
        internal bool done;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner) { _stack.Push(routine); _owner = owner; }

        internal void Step()
        {
            if (done || Time.time < _waitUntil || (_waitFor != null && !_waitFor.done)) return;
            _waitFor = null;
            while (_stack.Count > 0)
            {
                bool more;
                try { more = _stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                var y = _stack.Peek().Current;
                if (y is WaitForSeconds w) { _waitUntil = Time.time + w.seconds; return; }
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                if (y is Coroutine c) { _waitFor = c; return; }
                // WaitForEndOfFrame lands here like null and resumes on the next Step, where Unity
                // resumes at the end of the same frame.
                return;
            }
            done = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Log?.Invoke(message?.ToString());
        public static void LogWarning(object message) => Engine.Log?.Invoke("Warning: " + message);
        public static void LogError(object message) => Engine.Log?.Invoke("Error: " + message);
        public static void LogException(Exception e) => Engine.Log?.Invoke("Exception: " + e);
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f) { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
        /// <summary>
        /// Always null in this stub, where Unity loads the asset at that path under a Resources
        /// folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public static class Application
    {
        public static bool isPlaying => true;
        /// <summary>
        /// Gives the system temp folder, not Unity's per-application data folder.
        /// </summary>
        public static string persistentDataPath => System.IO.Path.GetTempPath();
    }
}
