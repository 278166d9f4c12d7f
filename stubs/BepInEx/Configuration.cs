// Replaces BepInEx 5's configuration (BepInEx.Configuration): a .cfg file really read and written; entries found in the file but not bound yet are kept as orphans.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        internal string Description { get; }
        public abstract object BoxedValue { get; }

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        internal static object Read(string text, Type type) =>
            type == typeof(string) ? text : type.IsEnum ? Enum.Parse(type, text, true) : type == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T value, T defaultValue, string description)
            : base(configFile, definition, typeof(T), defaultValue, description) => _value = value;

        public T Value {
            get => _value;
            set {
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue => _value;
    }

    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath)) {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                string[] kv = line.Split('=', 2);
                if (kv.Length == 2) orphans[new ConfigDefinition(section, kv[0].Trim())] = kv[1].Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            var bound = entries.Find(e => e.Definition == def);
            if (bound != null) return bound as ConfigEntry<T> ?? throw new ArgumentException($"{def} is already bound as {bound.SettingType.Name}");
            T value = defaultValue;
            if (orphans.Remove(def, out string text)) {
                try { value = (T)ConfigEntryBase.Read(text, typeof(T)); }
                catch (Exception e) { Log.LogWarning($"Config value of setting \"{def}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
            }
            var entry = new ConfigEntry<T>(this, def, value, defaultValue, description);
            entries.Add(entry);
            Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.RemoveAll(e => e.Definition == key) > 0;

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {owner?.Name} v{owner?.Version}").AppendLine($"## Plugin GUID: {owner?.GUID}").AppendLine();
            var all = entries.Select(e => (def: e.Definition, entry: e, value: ConfigEntryBase.Write(e.BoxedValue)))
                .Concat(orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                sb.AppendLine($"[{section.Key}]");
                foreach (var (def, entry, value) in section) {
                    sb.AppendLine();
                    if (entry != null) {
                        if (!string.IsNullOrEmpty(entry.Description)) sb.AppendLine("## " + entry.Description.Replace("\n", "\n## "));
                        // Enum settings get no "# Acceptable values" line in this stub, unlike
                        // BepInEx, which lists the enum's names there.
                        sb.AppendLine("# Setting type: " + entry.SettingType.Name).AppendLine("# Default value: " + ConfigEntryBase.Write(entry.DefaultValue));
                    }
                    sb.AppendLine($"{def.Key} = {value}");
                }
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
