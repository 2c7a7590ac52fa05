// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin with its logger and
// config file, a config file read and written in BepInEx's text form, and a logger that prints.
// The chain loader's part (creating the plug-in's object) is played by the example.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>The folder that holds every plug-in's config file.</summary>
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        /// <summary>
        /// Messages go straight to standard output in this stub, while BepInEx passes them to its
        /// registered log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.Out.WriteLine("[" + level + ":" + _source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _path = configPath;
            _owner = ownerMetadata;
            if (File.Exists(_path))
            {
                var section = string.Empty;
                foreach (var raw in File.ReadAllLines(_path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                    {
                        var at = line.IndexOf('=');
                        _saved[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                    }
                }
            }
            if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (_saved.TryGetValue((section, key), out var text))
            {
                try
                {
                    entry.Assign((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    // An unreadable value falls back to the default, which is written back below.
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Bound entries by section in the order they were first bound; unknown saved keys are kept.</summary>
        internal void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.Append("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version + "\n## Plugin GUID: " + _owner.GUID + "\n");
            var sections = _entries.Select(e => e.Section).Concat(_saved.Keys.Select(k => k.Item1)).Distinct();
            foreach (var section in sections)
            {
                text.Append("\n[" + section + "]\n");
                foreach (var entry in _entries.Where(e => e.Section == section))
                    text.Append(entry.Describe());
                foreach (var orphan in _saved.Where(s => s.Key.Item1 == section && !_entries.Any(e => e.Section == section && e.Key == s.Key.Item2)))
                    text.Append("\n" + orphan.Key.Item2 + " = " + orphan.Value + "\n");
            }
            var folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;

        internal abstract string Describe();

        protected static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            Assign(defaultValue);
        }

        public T DefaultValue { get; }

        /// <summary>
        /// The setter is private in this stub, unlike BepInEx, where any caller can set Value.
        /// </summary>
        public T Value { get; private set; }

        /// <summary>Values outside the entry's acceptable range are clamped to it.</summary>
        internal void Assign(T value) =>
            Value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        internal override string Describe()
        {
            var text = "\n## " + Description.Description + "\n# Setting type: " + typeof(T).Name + "\n# Default value: " + Format(DefaultValue) + "\n";
            if (Description.AcceptableValues != null)
                text += "# " + Description.AcceptableValues + "\n";
            return text + Key + " = " + Format(Value) + "\n";
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags argument is dropped in this stub, unlike BepInEx, which keeps it in a Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToString() => "Acceptable value range: From " + Format(MinValue) + " to " + Format(MaxValue);

        private static string Format(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
