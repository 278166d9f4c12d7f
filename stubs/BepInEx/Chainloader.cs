// Replaces BepInEx 5's chainloader (BepInEx.Bootstrap.Chainloader): adds a plug-in to the kept manager object, as the loader does; UnloadAll destroys it.
using System;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static string RootDir;
        private static GameObject manager;

        public static BaseUnityPlugin LoadPlugin(Type pluginType, string rootDir)
        {
            RootDir = rootDir;
            if (manager == null) {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }

        public static void UnloadAll()
        {
            if (manager != null) UnityEngine.Object.DestroyImmediate(manager);
            manager = null;
        }
    }
}
