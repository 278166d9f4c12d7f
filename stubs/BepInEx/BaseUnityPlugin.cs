// Replaces BepInEx 5's plug-in base (BepInEx.BepInPlugin, BepInEx.BaseUnityPlugin): Config and Logger are set up in the constructor, before Awake.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // An unparsable version string throws here; BepInEx instead stores a null Version.
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin]");
            Logger = new ManualLogSource(meta.Name);
            string root = Chainloader.RootDir ?? Directory.GetCurrentDirectory();
            Config = new ConfigFile(Path.Combine(root, "BepInEx", "config", meta.GUID + ".cfg"), meta);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
