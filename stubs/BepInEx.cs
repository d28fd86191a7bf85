// Stand-in for BepInEx, the plug-in loader: the plug-in base class with its logger and config file.
// Loading a plug-in is adding its type to a GameObject, as BepInEx's loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute { public BepInDependency(string DependencyGUID) { } }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        /// <summary>BepInEx/config/GUID.cfg under the working folder.</summary>
        protected ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        public void LogInfo(object data) => Console.WriteLine("[Info: " + name + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning: " + name + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error: " + name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> entries = new List<(string, string, string, Func<object>)>();

        /// <summary>Reads the "Key = value" lines saved under each [Section].</summary>
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains('='))
                    saved[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }

        /// <summary>The saved value when there is one, else the default, which is then written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(configDescription) { Value = defaultValue };
            // Saved text that Convert.ChangeType can't read throws here; BepInEx logs a warning
            // instead and keeps the default.
            if (saved.TryGetValue(section + "." + key, out string text)) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries.Add((section, key, configDescription.Description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(group => new[] { "[" + group.Key + "]", "" }
                .Concat(group.SelectMany(e => new[] { "## " + e.Description, e.Key + " = " + Convert.ToString(e.Value(), CultureInfo.InvariantCulture), "" }))));
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigDescription description;
        private T value;
        internal ConfigEntry(ConfigDescription description) { this.description = description; }
        /// <summary>Held to the acceptable range, when there is one.</summary>
        public T Value
        {
            get => value;
            // Setting a value neither saves the file nor raises an event here; BepInEx raises
            // SettingChanged and, by default, saves the file.
            set => this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value)
            => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}
