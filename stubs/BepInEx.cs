// Plain stand-in for the parts of the BepInEx plug-in loader that the plug-in calls: its
// attribute, its base class, a log written to the console and a config file that users edit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here, unlike BepInEx, whose attribute keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    // Settings as "Key = Value" lines under "[Section]" headers.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        public ConfigFile(string path) => _path = path;

        // Binding a key again returns the same entry. A key the file lacks is written to it with
        // its default and its description.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            if (_entries.TryGetValue(id, out object known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T> { Value = defaultValue };
            _entries[id] = entry;
            var lines = new List<string>(File.Exists(_path) ? File.ReadAllLines(_path) : new string[0]);
            int header = lines.FindIndex(l => l.Trim() == "[" + section + "]");
            for (int i = header + 1; header >= 0 && i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq < 0 || lines[i].TrimStart().StartsWith("#") || lines[i].Substring(0, eq).Trim() != key) continue;
                entry.Value = (T)Convert.ChangeType(lines[i].Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture);
                return entry;
            }
            if (header < 0)
            {
                lines.Add("[" + section + "]");
                header = lines.Count - 1;
            }
            // Only the description and the key line are written, unlike BepInEx, which also writes
            // the setting's type and default value as comment lines.
            lines.InsertRange(header + 1, new[]
            {
                "",
                "## " + description,
                string.Format(CultureInfo.InvariantCulture, "{0} = {1}", key, defaultValue),
            });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return entry;
        }
    }
}
