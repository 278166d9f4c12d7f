// Stand-in for the Unity engine (UnityEngine.SceneManagement): plain data and behaviour the plug-in's code runs on; not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        internal int handle, buildIndex;
        internal string name, path;
        internal bool loaded;
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        internal SceneData Data => SceneManager.Get(_handle);
        public string name => Data?.name;
        public string path => Data?.path;
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data?.loaded ?? false;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects()
        {
            var d = Data;
            return Object.All.OfType<GameObject>().Where(g => !g.destroyed && d != null && g.sceneData == d && g.transform.parentT is null).ToArray();
        }
        public bool Equals(Scene other) => _handle == other._handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
    }

    public static class SceneManager
    {
        static readonly Dictionary<int, SceneData> scenes = new Dictionary<int, SceneData>();
        static readonly List<SceneData> loaded = new List<SceneData>();
        static readonly List<(string name, string path, Action build)> builds = new List<(string, string, Action)>();
        static readonly List<(int index, LoadSceneMode mode, AsyncOperation op, int frame)> pending = new List<(int, LoadSceneMode, AsyncOperation, int)>();
        static SceneData active, building, dontDestroy;
        static int nextHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() { Reset(); }

        internal static SceneData Get(int handle) => scenes.TryGetValue(handle, out var d) ? d : null;
        internal static SceneData Creating => building ?? active;
        internal static SceneData DontDestroyScene() => dontDestroy ??= NewScene("DontDestroyOnLoad", "", -1);

        static SceneData NewScene(string name, string path, int buildIndex)
        {
            var d = new SceneData { handle = ++nextHandle, name = name, path = path, buildIndex = buildIndex, loaded = true };
            scenes[d.handle] = d;
            return d;
        }

        public static int sceneCount => loaded.Count;
        public static int sceneCountInBuildSettings => builds.Count;
        public static Scene GetSceneAt(int index) => new Scene(loaded[index].handle);
        public static Scene GetActiveScene() => new Scene(active.handle);

        public static void AddBuildScene(string name, string path, Action build) => builds.Add((name, path, build));
        internal static string BuildPath(int i) => i >= 0 && i < builds.Count ? builds[i].path : "";

        static int Find(string sceneName)
        {
            int i = builds.FindIndex(b => b.name == sceneName || b.path == sceneName);
            if (i < 0) i = builds.FindIndex(b => string.Equals(b.name, sceneName, StringComparison.OrdinalIgnoreCase));
            if (i < 0) Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return i;
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => LoadSceneAsync(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            int i = Find(sceneName);
            if (i < 0) return null;
            var op = new AsyncOperation();
            pending.Add((i, mode, op, Time.frameCount));
            return op;
        }

        internal static void RunPending()
        {
            while (pending.Count > 0 && pending[0].frame < Time.frameCount) {
                var p = pending[0];
                pending.RemoveAt(0);
                var b = builds[p.index];
                if (p.mode == LoadSceneMode.Single) {
                    foreach (var go in Object.All.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parentT is null && loaded.Contains(g.sceneData)).ToList())
                        Object.DoDestroy(go);
                    // No unload event is raised here, whereas Unity raises
                    // SceneManager.sceneUnloaded for each scene removed this way.
                    foreach (var s in loaded) { s.loaded = false; scenes.Remove(s.handle); }
                    loaded.Clear();
                }
                var d = NewScene(b.name, b.path, p.index);
                loaded.Add(d);
                // Unity raises SceneManager.activeSceneChanged when the active scene switches;
                // this stub raises nothing.
                if (p.mode == LoadSceneMode.Single) active = d;
                var prev = building;
                building = d;
                try { b.build?.Invoke(); } catch (Exception e) { Debug.LogError(e.ToString()); } finally { building = prev; }
                p.op.done = true;
                sceneLoaded?.Invoke(new Scene(d.handle), p.mode);
            }
        }

        internal static void Reset()
        {
            scenes.Clear(); loaded.Clear(); builds.Clear(); pending.Clear();
            sceneLoaded = null;
            building = dontDestroy = null;
            // The starting scene here is not in the build list and has buildIndex -1, whereas a
            // Unity player starts in the scene at build index 0.
            active = NewScene("", "", -1);
            loaded.Add(active);
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) => SceneManager.BuildPath(buildIndex);
    }
}
