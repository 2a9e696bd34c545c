// Stand-in for the BepInEx 5 mod loader: the plugin attribute, the plugin base class with its
// settings file (BepInEx/config/<GUID>.cfg under the current directory) and its console logger.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // The file sits under the current directory here, whereas BepInEx puts it in its own
            // config folder under the game root. A missing BepInPlugin attribute fails here with a
            // null reference, while BepInEx throws an error that names the class.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        /// <summary>
        /// This writes straight to Console.Out. In BepInEx a log source only raises an event, and
        /// its listeners, such as the console and LogOutput.log, pick the message up.
        /// </summary>
        private void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    public abstract class AcceptableValueBase { }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;

        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T Value
        {
            get => value;
            set
            {
                // Unlike BepInEx, this setter neither clamps to AcceptableValues nor raises
                // SettingChanged. It also saves when the value is unchanged, where BepInEx returns
                // early.
                this.value = value;
                if (File.SaveOnConfigSet) File.Save();
            }
        }

        internal override object BoxedValue => value;

        internal void Load(T loaded) { value = loaded; }
    }

    /// <summary>
    /// Reads the file when made: [Section] lines, Key = Value lines and # comments. A value read
    /// from the file and not bound yet is kept and written back on Save.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> stored = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    var split = line.IndexOf('=');
                    stored[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { File = this, Definition = definition, Description = configDescription, DefaultValue = defaultValue };
            entry.Load(defaultValue);
            if (stored.TryGetValue(definition, out var text))
            {
                stored.Remove(definition);
                // Text that fails to convert is dropped without a message and the default stays.
                // BepInEx also keeps the default but logs a warning and catches every failure,
                // whereas here an OverflowException or InvalidCastException escapes Bind.
                try { entry.Load((T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture))); }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException) { }
            }
            entries.Add(definition, entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            return entries.Remove(key) | stored.Remove(key);
        }

        public void Save()
        {
            var lines = new List<string>();
            var all = entries.Values.Select(e => (e.Definition, Text: Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture), e.Description?.Description))
                .Concat(stored.Select(s => (Definition: s.Key, Text: s.Value, Description: (string)null)));
            foreach (var section in all.GroupBy(s => s.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (var setting in section)
                {
                    if (!string.IsNullOrEmpty(setting.Description)) lines.Add("# " + setting.Description);
                    lines.Add(setting.Definition.Key + " = " + setting.Text);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}
