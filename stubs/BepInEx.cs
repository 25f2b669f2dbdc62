// Stand-in for BepInEx 5: the plugin base class and attributes, Paths, a ConfigFile that really
// reads and writes its file, and a log that writes to the console.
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored here, while BepInEx's BepInPlugin parses it into a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// ProcessName is dropped here, while BepInEx keeps it so that the plugin only loads in the
        /// named process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; } = null!;
    }

    /// <summary>The chainloader sets these from the game folder before any plugin starts.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
        public static string CachePath { get; set; } = Path.Combine("BepInEx", "cache");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// The base constructor here creates no Config property, unlike BepInEx's BaseUnityPlugin,
        /// so a plugin must make its own ConfigFile.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
        }

        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it. In BepInEx it raises SettingChanged and saves the
        /// file, whereas here the new value is written only at the next Bind.
        /// </summary>
        public T Value { get; set; } = default!;
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new();
        private readonly List<(string Section, string Key, Func<string> Write, string Description)> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path))
            {
                string section = "";
                foreach (string line in File.ReadAllLines(_path).Select(l => l.Trim()))
                {
                    if (line.StartsWith('[') && line.EndsWith(']'))
                        section = line[1..^1];
                    else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var eq)
                        _stored[section + "/" + line[..eq].Trim()] = line[(eq + 1)..].Trim();
                }
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>
        /// Binding the same section and key twice here adds a second entry, which is then written
        /// twice. BepInEx hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_stored.TryGetValue(section + "/" + key, out string? text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _entries.Add((section, key, () => entry.Value is bool b ? (b ? "true" : "false") : Convert.ToString(entry.Value, CultureInfo.InvariantCulture)!, description));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            using var writer = new StreamWriter(_path);
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var e in section)
                    writer.WriteLine($"\n## {e.Description}\n{e.Key} = {e.Write()}");
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
