// Stand-in for the Unity engine (UnityEngine): plain data and behaviour the plug-in's code runs on; not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// Only these four tags are defined here, and the set is fixed; in Unity the defined tags
        /// come from the project's tag settings.
        /// </summary>
        internal static readonly HashSet<string> Tags = new HashSet<string> { "Untagged", "MainCamera", "Player", "Trap" };
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfF = true, isAsset;
        internal SceneData sceneData;
        private string _tag = "Untagged";

        public GameObject(string name) : this(name, typeof(Transform), SceneManager.Creating) { }
        internal GameObject(string name, Type transformType, SceneData scene)
        {
            this.name = name;
            sceneData = scene;
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.go = this;
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];
        public Scene scene => isAsset || sceneData == null ? default : new Scene(sceneData.handle);
        /// <summary>
        /// Any int is stored as the layer here; Unity accepts only layers 0 to 31 and reports an
        /// error for others.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => activeSelfF;
        public bool activeInHierarchy => activeSelfF && (transform.parentT is null || transform.parentT.gameObject.activeInHierarchy);
        public string tag {
            get => _tag;
            set { if (!Tags.Contains(value ?? "")) throw new UnityException("Tag: " + value + " is not defined."); _tag = value; }
        }
        public bool CompareTag(string tag)
        {
            if (!Tags.Contains(tag ?? "")) throw new UnityException("Tag: " + tag + " is not defined.");
            return _tag == tag;
        }

        public void SetActive(bool value)
        {
            if (activeSelfF == value) return;
            activeSelfF = value;
            Sync();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) {
                Transform old = transform;
                if (type.IsInstanceOfType(old)) return old;
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.go = this;
                nt.parentT = old.parentT; nt.children = old.children;
                nt.localPos = old.localPos; nt.localRot = old.localRot; nt.localScale = old.localScale;
                if (old.parentT is not null) old.parentT.children[old.parentT.children.IndexOf(old)] = nt;
                foreach (var ch in nt.children) ch.parentT = nt;
                components[0] = nt;
                old.destroyed = true;
                return nt;
            }
            // Attributes such as RequireComponent and DisallowMultipleComponent are not consulted
            // in this stub, so required components are not added and duplicates are allowed; Unity
            // adds required components and refuses a second disallowed one.
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) mb.Sync(On, false);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (!c.destroyed && c is T t) return t; return default; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Below(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Below(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => Above(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();

        internal IEnumerable<GameObject> Below(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform.children.ToArray())
                foreach (var g in ch.gameObject.Below(includeInactive)) yield return g;
        }

        internal IEnumerable<GameObject> Above(bool includeInactive)
        {
            for (Transform t = transform; t is not null; t = t.parentT)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        internal bool On => !isAsset && !destroyed && activeInHierarchy;

        // Brings every behaviour below this object in line with its active state: Awake, OnEnable, OnDisable.
        internal void Sync(bool dying = false)
        {
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed) mb.Sync(!dying && On, dying);
            foreach (var ch in transform.children.ToArray()) ch.gameObject.Sync(dying);
        }

        internal void MoveToScene(SceneData s)
        {
            sceneData = s;
            foreach (var ch in transform.children) ch.gameObject.MoveToScene(s);
        }

        internal void MakeAsset()
        {
            isAsset = true;
            sceneData = null;
            Sync();
            foreach (var ch in transform.children) ch.gameObject.MakeAsset();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go is not null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledF = true;
        public bool enabled {
            get => enabledF;
            set {
                if (enabledF == value) return;
                enabledF = value;
                if (this is MonoBehaviour mb && mb.awoken && !destroyed) mb.Sync(go.On, false);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;

        internal void Sync(bool on, bool dying)
        {
            if (on) {
                if (!awoken) {
                    awoken = true;
                    Message.Call(this, "Awake");
                    if (destroyed || !go.On) return;
                }
                if (enabledF && !live) { live = true; Message.Call(this, "OnEnable"); }
                else if (!enabledF && live) { live = false; Message.Call(this, "OnDisable"); }
            } else {
                if (live) { live = false; Message.Call(this, "OnDisable"); }
                if (dying || !go.On) StopAllCoroutines();
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!go.On) {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            EngineLoop.Routines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in EngineLoop.Routines) if (c.owner == this && c.root == routine) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in EngineLoop.Routines) if (c.owner == this) c.done = true; }
    }
}
