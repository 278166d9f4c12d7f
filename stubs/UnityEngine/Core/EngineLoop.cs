// Stand-in for the Unity engine (UnityEngine): plain data and behaviour the plug-in's code runs on; not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // The stand-in's frame loop: what the engine's player loop does each frame, run on demand.
    public static class EngineLoop
    {
        /// <summary>
        /// Every frame advances a fixed 1/60 s of unscaled time, while in Unity deltaTime follows
        /// the real time each frame took.
        /// </summary>
        internal const float Step = 1f / 60f;
        internal static List<(Object obj, double due)> PendingDestroys = new List<(Object, double)>();
        internal static List<Coroutine> Routines = new List<Coroutine>();
        internal static HashSet<KeyCode> Held = new HashSet<KeyCode>(), WasHeld = new HashSet<KeyCode>();
        static HashSet<KeyCode> nextKeys = new HashSet<KeyCode>();
        static HashSet<(int, int)> contacts = new HashSet<(int, int)>();
        static double fixedAcc;

        public static void Keys(params KeyCode[] keys) => nextKeys.UnionWith(keys);

        public static void Run(float seconds)
        {
            double end = Time.timeD + seconds - 1e-6;
            if (Time.timeScale <= 0f) { for (int i = (int)Math.Ceiling(seconds / Step - 1e-4); i > 0; i--) Frame(); return; }
            while (Time.timeD < end) Frame();
        }

        public static void Frame()
        {
            Time.frameCount++;
            (WasHeld, Held, nextKeys) = (Held, nextKeys, WasHeld);
            nextKeys.Clear();
            Time.delta = Step * Time.timeScale;
            Time.unscaledD += Step;
            Time.timeD += Time.delta;

            foreach (var mb in Live()) if (!mb.started && mb.live) { mb.started = true; Message.Call(mb, "Start"); }
            for (fixedAcc += Time.delta; fixedAcc >= Time.fixedDeltaTime - 1e-6; fixedAcc -= Time.fixedDeltaTime) {
                Time.fixedTimeD += Time.fixedDeltaTime;
                Time.inFixed = true;
                try { foreach (var mb in Live()) if (mb.started && mb.live) Message.Call(mb, "FixedUpdate"); }
                finally { Time.inFixed = false; }
            }
            Contacts();
            // No LateUpdate is sent after Update in this stub, while Unity calls it on each active
            // behaviour after Update.
            foreach (var mb in Live()) if (mb.started && mb.live) Message.Call(mb, "Update");
            foreach (var c in Routines.ToArray()) if (!c.done && c.Ready) c.Step();
            SceneManager.RunPending();
            foreach (var d in PendingDestroys.ToArray())
                if (d.due < 0 || d.due <= Time.timeD + 1e-6) { PendingDestroys.Remove(d); Object.DoDestroy(d.obj); }
            Routines.RemoveAll(c => c.done);
            Object.All.RemoveAll(o => o.destroyed);
        }

        static List<MonoBehaviour> Live() => Object.All.OfType<MonoBehaviour>().Where(mb => mb.live && !mb.destroyed).ToList();

        // Trigger contact: a character's collider within a trigger sphere sends OnTriggerEnter once per entry.
        static void Contacts()
        {
            // Unlike Unity physics, this tests only sphere triggers, and only against the sphere
            // centre or position of colliders on Character objects. It sends no OnTriggerStay,
            // OnTriggerExit or collision messages.
            var colliders = Object.All.OfType<Collider>().Where(c => !c.destroyed && c.enabled && c.gameObject.On).ToList();
            var now = new HashSet<(int, int)>();
            var isChar = new Dictionary<GameObject, bool>();
            foreach (var s in colliders.OfType<SphereCollider>().Where(s => s.isTrigger)) {
                Vector3 sc = s.transform.lossyScale, center = s.transform.TransformPoint(s.center);
                float r = s.radius * Math.Max(Math.Abs(sc.x), Math.Max(Math.Abs(sc.y), Math.Abs(sc.z)));
                foreach (var c in colliders) {
                    if (c == s || c.gameObject == s.gameObject) continue;
                    if (!isChar.TryGetValue(c.gameObject, out bool ch)) isChar[c.gameObject] = ch = IsCharacter(c.gameObject);
                    if (!ch) continue;
                    Vector3 p = c is SphereCollider cs ? cs.transform.TransformPoint(cs.center) : c.transform.position;
                    if ((p - center).magnitude > r) continue;
                    var key = (s.GetInstanceID(), c.GetInstanceID());
                    now.Add(key);
                    if (contacts.Contains(key)) continue;
                    var targets = s.GetComponents<MonoBehaviour>().ToList();
                    var rb = s.attachedRigidbody;
                    if (rb != null && rb.gameObject != s.gameObject) targets.AddRange(rb.GetComponents<MonoBehaviour>());
                    foreach (var mb in targets) if (!mb.destroyed && mb.awoken) Message.Call(mb, "OnTriggerEnter", c);
                }
            }
            contacts = now;
        }

        static bool IsCharacter(GameObject go)
        {
            foreach (var g in go.Above(true))
                foreach (var comp in g.components)
                    for (Type t = comp.GetType(); t != null; t = t.BaseType) if (t.Name == "Character") return true;
            return false;
        }

        public static void Reset()
        {
            foreach (var go in Object.All.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parentT is null).ToList()) {
                try { Object.DoDestroy(go); } catch (Exception e) { Debug.LogError(e.ToString()); }
            }
            Object.All.Clear();
            Object.NextId = 0;
            PendingDestroys.Clear();
            Routines.Clear();
            Held.Clear(); WasHeld.Clear(); nextKeys.Clear();
            contacts.Clear();
            fixedAcc = 0;
            Time.Reset();
            Resources.Paths.Clear();
            SceneManager.Reset();
        }
    }

    public static class Time
    {
        internal static double timeD, unscaledD, fixedTimeD;
        internal static float delta = EngineLoop.Step;
        internal static bool inFixed;
        public static float time => (float)(inFixed ? fixedTimeD : timeD);
        public static float deltaTime => inFixed ? fixedDeltaTime : delta;
        public static float unscaledTime => (float)unscaledD;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }

        internal static void Reset()
        {
            timeD = unscaledD = fixedTimeD = 0;
            delta = EngineLoop.Step;
            inFixed = false;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => EngineLoop.Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => EngineLoop.Held.Contains(key) && !EngineLoop.WasHeld.Contains(key);
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output with a prefix, not to Unity's console or log file.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        double until;
        int frame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }

        internal bool Ready {
            get {
                if (Object.IsNull(owner) || !owner.gameObject.On) { done = true; return false; }
                return wait switch {
                    AsyncOperation op => op.isDone,
                    Coroutine c => c.done,
                    WaitForSeconds _ => Time.timeD + 1e-6 >= until,
                    _ => Time.frameCount > frame,
                };
            }
        }

        internal void Step()
        {
            while (!done) {
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); } catch (Exception e) { Debug.LogError(e.ToString()); done = true; return; }
                if (done) return;
                if (!moved) {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator sub) { stack.Push(sub); continue; }
                wait = cur;
                frame = Time.frameCount;
                if (cur is WaitForSeconds w) until = Time.timeD + w.seconds;
                return;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        public bool isDone => done;
    }
}
