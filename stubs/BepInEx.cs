// Stand-in for the loader (BepInEx and its IL2CPP plugin base), which can't be had here. The host
// sets Paths, constructs the plugin and calls Load, as the loader does. Log writes each line to
// the console with its level; Config reads <ConfigPath>/<GUID>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    /// <summary>Set by the host before the plugin is constructed.</summary>
    public static class Paths
    {
        public static string PluginPath { get; set; } = Path.Combine("BepInEx", "plugins");
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            var typed = (T)value;
            if (typed.CompareTo(_min) < 0) return _min;
            if (typed.CompareTo(_max) > 0) return _max;
            return typed;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text and tags are dropped here, while BepInEx keeps them on the
        /// description and writes the text above the key in the .cfg file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
            AcceptableValues = acceptableValues;

        internal AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly AcceptableValueBase _range;
        private T _value;

        internal ConfigEntry(T value, AcceptableValueBase range)
        {
            _range = range;
            Value = value;
        }

        public T Value
        {
            get => _value;
            set => _value = _range != null ? (T)_range.Clamp(value) : value;
        }
    }

    /// <summary>Reads "[Section]" and "Key = Value" lines; "#" starts a comment line.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
        private readonly Dictionary<string, object> _entries = new(StringComparer.Ordinal);

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var split = line.IndexOf('=');
                if (split > 0) _values[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// This stub never writes the file, while BepInEx saves each bound entry with its default
        /// back to the .cfg and creates the file if it is absent.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var id = section + "." + key;
            if (_entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            var value = defaultValue;
            if (_values.TryGetValue(id, out var text))
            {
                // Convert.ChangeType can't make an enum from text, so an enum key in the file
                // keeps its default here, where BepInEx would parse it with its TOML type
                // converter.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(value, configDescription?.AcceptableValues);
            _entries[id] = entry;
            return entry;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().FullName) + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>The plugin names this namespace in a using line and calls nothing in it.</summary>
    internal static class NamespaceMarker
    {
    }
}
