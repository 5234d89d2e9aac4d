// Stand-in for the BepInEx mod loader: the plugin base class and attributes, its paths, the
// config file and the log. Not the loader: only what the mod and the example call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is ignored in this stub; BepInEx's attribute keeps it.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        /// <summary>
        /// Both arguments are dropped here, and only HardDependency exists. BepInEx's attribute
        /// keeps the GUID and flags, and it also has SoftDependency.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public sealed class PluginInfo
    {
        /// <summary>The plugin assembly's path.</summary>
        public string Location;
    }

    public static class Paths
    {
        /// <summary>BepInEx under the working folder.</summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes straight to the console, whereas a BepInEx log source hands its messages to the
    /// registered log listeners.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) { _source = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + _source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueRange<int> AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueRange<int> acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public sealed class AcceptableValueRange<T> where T : IComparable
    {
        private readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        public T Clamp(T value) => value.CompareTo(_min) < 0 ? _min : value.CompareTo(_max) > 0 ? _max : value;
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        internal ConfigFile File;
        public abstract string GetSerializedValue();
        /// <summary>As an in-game config manager does: parse the text and set the value.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamped(value);
                if (Equals(_value, value)) return;
                _value = value;
                File.OnChanged();
            }
        }

        /// <summary>Sets the value as read or bound, without a change event; text that doesn't parse is ignored.</summary>
        internal void Load(T value) => _value = Clamped(value);

        internal void Load(string text)
        {
            try { Load(Parse(text)); }
            catch (Exception) { }
        }

        private T Clamped(T value) => Description.AcceptableValues != null ? (T)(object)Description.AcceptableValues.Clamp((int)(object)value) : value;
        private static T Parse(string text) => (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text.Trim());

        public override string GetSerializedValue() => TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(_value);
        public override void SetSerializedValue(string value) => Value = Parse(value);
    }

    /// <summary>A plain [Section] / Key = Value file; missing keys are written back with their descriptions.</summary>
    public sealed class ConfigFile
    {
        public string ConfigFilePath { get; }
        public event EventHandler SettingChanged;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!System.IO.File.Exists(path)) return;
            var section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
            }
        }

        /// <summary>
        /// A setting that isn't bound gives null in this stub, unlike BepInEx, whose indexer throws
        /// for a missing key.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => _entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry here; BepInEx returns the
        /// entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, File = this };
            entry.Load(defaultValue);
            _entries.Add(entry);
            if (_read.TryGetValue(section + "." + key, out var text)) entry.Load(text);
            else Save();
            return entry;
        }

        internal void OnChanged()
        {
            Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Save()
        {
            // Bound entries with their descriptions, then values read from the file that nothing bound yet.
            var rows = _entries.Select(e => (e.Section, e.Key, Note: "## " + e.Description.Description, Text: e.GetSerializedValue())).ToList();
            foreach (var kv in _read)
            {
                var dot = kv.Key.IndexOf('.');
                var (section, key) = (kv.Key.Substring(0, dot), kv.Key.Substring(dot + 1));
                if (this[section, key] == null) rows.Add((section, key, null, kv.Value.Trim()));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var group in rows.GroupBy(r => r.Section))
            {
                w.WriteLine("[" + group.Key + "]");
                w.WriteLine();
                foreach (var r in group)
                {
                    if (r.Note != null) w.WriteLine(r.Note);
                    w.WriteLine(r.Key + " = " + r.Text);
                    w.WriteLine();
                }
            }
        }
    }
}
