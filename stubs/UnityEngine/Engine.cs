// Stand-in for the Unity engine: the frame loop (MonoBehaviour messages, coroutines, async operations), Time,
// and the coroutine yield types. StandIn.Engine is the stand-in's own entry for the host; Unity has no such class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal IEnumerator Root;
        internal object Waiting;
        internal bool Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        internal float Until = -1f;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Waits real time, which the game's time scale does not slow; runs as a nested routine.</summary>
    public sealed class WaitForSecondsRealtime : IEnumerator
    {
        readonly float _until;
        public WaitForSecondsRealtime(float seconds) { _until = Time.realtimeSinceStartup + seconds; }
        public object Current => null;
        public bool MoveNext() => Time.realtimeSinceStartup < _until;
        public void Reset() { }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>Game time at the start of this frame: the sum of the frames' durations.</summary>
        public static float time { get; internal set; }
        /// <summary>Real time: each frame counts at least 1/60 s, time between frames counts as it passes.</summary>
        public static float realtimeSinceStartup => StandIn.Engine.RealBase + (float)StandIn.Engine.FrameWatch.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        public static string dataPath { get; set; } = "";
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The host's handle on the stand-in engine: runs frames and delivers MonoBehaviour messages.</summary>
    public static class Engine
    {
        internal static readonly Stopwatch FrameWatch = Stopwatch.StartNew();
        internal static float RealBase;
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<AsyncOperation> _pending = new List<AsyncOperation>();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();

        /// <summary>Extra real time (ms) that the next frame takes, as if another part of the game were slow.</summary>
        public static int SlowNextFrameMs;

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.Awoken) return;
            mb.Awoken = true;
            _behaviours.Add(mb);
            Call(mb, "Awake");
            if (mb && mb.enabled) Call(mb, "OnEnable");
        }

        internal static void Activated(GameObject go)
        {
            foreach (var g in go.Walk(false).ToList())
                foreach (var c in g.Components.ToList()) Awaken(c);
        }

        internal static void Destroyed(MonoBehaviour mb)
        {
            if (mb.Awoken) Call(mb, "OnDestroy");
            _behaviours.Remove(mb);
            foreach (var c in _coroutines.Where(c => c.Owner == mb)) c.Done = true;
        }

        internal static void Call(MonoBehaviour mb, string message)
        {
            for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException); }
                return;
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner, Root = routine };
            co.Stack.Push(routine);
            _coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(Coroutine co) { if (co != null) co.Done = true; }
        internal static void Stop(MonoBehaviour owner, IEnumerator routine) { foreach (var c in _coroutines.Where(c => c.Owner == owner && c.Root == routine)) c.Done = true; }

        internal static void Track(AsyncOperation op) => _pending.Add(op);

        /// <summary>Runs the coroutine until its next yield that waits.</summary>
        static void Step(Coroutine co)
        {
            while (!co.Done)
            {
                if (!co.Owner) { co.Done = true; return; }
                var top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); co.Done = true; return; }
                if (!more)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) co.Done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.Stack.Push(nested); continue; }
                if (y is WaitForSeconds w) w.Until = Time.time + w.Seconds;
                co.Waiting = y;
                return;
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.Waiting)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds w: return !endOfFrame && Time.time >= w.Until;
                case Coroutine other: return !endOfFrame && other.Done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                default: return !endOfFrame;
            }
        }

        static void Resume(bool endOfFrame)
        {
            foreach (var co in _coroutines.ToList())
                if (!co.Done && Ready(co, endOfFrame)) { co.Waiting = null; Step(co); }
            _coroutines.RemoveAll(c => c.Done);
        }

        static void Message(string name)
        {
            foreach (var mb in _behaviours.ToList())
                if (mb && mb.isActiveAndEnabled) Call(mb, name);
        }

        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, end of frame, async completions.</summary>
        public static void RunFrame()
        {
            RealBase += (float)FrameWatch.Elapsed.TotalSeconds;
            FrameWatch.Restart();
            Time.frameCount++;
            foreach (var mb in _behaviours.ToList())
                if (mb && mb.isActiveAndEnabled && !mb.Started) { mb.Started = true; Call(mb, "Start"); }
            Message("Update");
            Resume(false);
            Message("LateUpdate");
            Resume(true);
            foreach (var op in _pending.ToList()) { _pending.Remove(op); op.Complete(); }
            if (SlowNextFrameMs > 0) { System.Threading.Thread.Sleep(SlowNextFrameMs); SlowNextFrameMs = 0; }
            float real = (float)FrameWatch.Elapsed.TotalSeconds;
            Time.deltaTime = Math.Max(real, 1f / 60f);
            Time.time += Time.deltaTime;
            RealBase += Time.deltaTime;
            FrameWatch.Restart();
        }

        /// <summary>Runs frames until the given game seconds have passed.</summary>
        public static void RunSeconds(float seconds)
        {
            float until = Time.time + seconds;
            while (Time.time < until) RunFrame();
        }

        /// <summary>Loads text-format built-in assets (Unity's built-in shaders); they belong to no bundle.</summary>
        public static List<Object> LoadBuiltins(string path) => BundleFormat.Parse(System.IO.File.ReadAllText(path), null).CreateAll();

        /// <summary>Raises SceneManager.sceneLoaded, as a scene load does.</summary>
        public static void LoadScene(string name) => SceneManagement.SceneManager.Raise(name);
    }
}
