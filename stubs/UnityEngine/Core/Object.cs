// Stand-in for the Unity engine (UnityEngine): plain data and behaviour the plug-in's code runs on; not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal static List<Object> All = new List<Object>();
        internal static int NextId;
        internal int id;
        internal bool destroyed;
        private string _name;

        public Object() { id = ++NextId; All.Add(this); }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => (destroyed ? "null" : name) + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && IsNull(this);

        internal static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, position, rotation, parent, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, null, null, parent, false);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.PendingDestroys.Add((obj, t > 0f ? Time.timeD + t : -1d));
        }
        public static void DestroyImmediate(Object obj) => DoDestroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go) || go.isAsset) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.MoveToScene(SceneManager.DontDestroyScene());
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = InScene<T>(findObjectsInactive == FindObjectsInactive.Include).ToList();
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.id.CompareTo(b.id));
            return list.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object => InScene<T>(false).FirstOrDefault();

        internal static IEnumerable<T> InScene<T>(bool includeInactive) where T : Object
        {
            foreach (var o in All.ToArray()) {
                if (o.destroyed || !(o is T t)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go is null || go.isAsset || (!includeInactive && !go.activeInHierarchy)) continue;
                yield return t;
            }
        }

        internal static void DoDestroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) {
                go.Sync(true);
                foreach (var c in go.components.ToArray()) if (c is MonoBehaviour mb && mb.awoken) Message.Call(mb, "OnDestroy");
                foreach (var child in go.transform.children.ToArray()) DoDestroy(child.gameObject);
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                foreach (var c in go.components) c.destroyed = true;
                go.destroyed = true;
            } else if (obj is Transform) {
                Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
            } else if (obj is Component c) {
                if (c is MonoBehaviour mb) {
                    mb.StopAllCoroutines();
                    if (mb.live) { mb.live = false; Message.Call(mb, "OnDisable"); }
                    if (mb.awoken) Message.Call(mb, "OnDestroy");
                }
                c.go?.components.Remove(c);
                c.destroyed = true;
            } else obj.destroyed = true;
        }

        // Instantiate: deep copy of the hierarchy; references into the copied hierarchy are remapped.
        internal static Object Clone(Object original, Vector3? pos, Quaternion? rot, Transform parent, bool worldSpace)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (srcGo is null) {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, original.GetType(), map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var scene = parent != null ? parent.gameObject.sceneData : SceneManager.Creating;
            GameObject root = CloneTree(srcGo, map, scene);
            root.name = srcGo.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component sc) CopyFields(sc, pair.Value, sc.GetType(), map);
            Transform rt = root.transform, st = srcGo.transform;
            if (parent != null) {
                rt.parentT = parent; parent.children.Add(rt);
                if (worldSpace && pos == null) rt.SetPositionAndRotation(st.position, st.rotation);
            } else if (pos == null) rt.SetPositionAndRotation(st.position, st.rotation);
            if (pos != null) rt.SetPositionAndRotation(pos.Value, rot.Value);
            root.Sync();
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, SceneData scene)
        {
            var go = new GameObject(src.name, src.transform.GetType(), scene) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            go.activeSelfF = src.activeSelf;
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            map[st] = t;
            t.localPos = st.localPos; t.localRot = st.localRot; t.localScale = st.localScale;
            foreach (var c in src.components) {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in st.children) {
                var cg = CloneTree(child.gameObject, map, scene);
                cg.transform.parentT = t;
                t.children.Add(cg.transform);
            }
            return go;
        }

        static readonly Type[] Bookkeeping = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map, int depth = 0)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType) {
                if (Array.IndexOf(Bookkeeping, t) >= 0) continue;
                // Every instance field is copied here, private and NonSerialized ones included,
                // whereas Unity's Instantiate copies only serialized fields (public or
                // SerializeField) and leaves the rest at the copy's constructed values.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    object v = CopyValue(f.GetValue(src), map, depth);
                    if (v != Keep) f.SetValue(dst, v);
                }
            }
            if (src is Behaviour b) ((Behaviour)dst).enabledF = b.enabledF;
        }

        // Like Unity's serialized copy: arrays, lists and [Serializable] classes are copied; runtime state the engine
        // does not serialize (delegates, sets, dictionaries) keeps the copy's own freshly constructed value.
        static readonly object Keep = new object();

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : v;
            if (v is Delegate || depth > 8) return Keep;
            Type t = v.GetType();
            if (v is Array a) {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(Element(a.GetValue(i), map, depth), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) nl.Add(Element(e, map, depth));
                return nl;
            }
            if (v is IEnumerable) return Keep;
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly) {
                var copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                    ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(v, copy, t, map, depth + 1);
                return copy;
            }
            return v;
        }

        static object Element(object e, Dictionary<object, object> map, int depth)
        {
            object c = CopyValue(e, map, depth + 1);
            return c == Keep ? e : c;
        }
    }

    // Unity messages (Awake, Start, Update, OnTriggerEnter...) are found by name on the runtime type and called through reflection.
    internal static class Message
    {
        static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int n = 0)
        {
            if (Cache.TryGetValue((type, name + n), out var m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == n && !x.IsGenericMethodDefinition);
            return Cache[(type, name + n)] = m;
        }

        internal static object Call(MonoBehaviour mb, string name, object arg = null)
        {
            var m = Find(mb.GetType(), name, arg == null ? 0 : 1);
            if (m == null) return null;
            try {
                var r = m.Invoke(mb, arg == null ? null : new[] { arg });
                if (r is IEnumerator e && mb.gameObject.activeInHierarchy) mb.StartCoroutine(e);
                return r;
            } catch (TargetInvocationException e) {
                Debug.LogError(e.InnerException?.ToString() ?? e.ToString());
                return null;
            }
        }
    }
}
