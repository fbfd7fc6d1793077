// Stand-in for the BepInEx mod loader's plug-in API: the plug-in attribute and base class, the
// logger that prints level, source and text, the .cfg file in BepInEx's plain [Section] /
// Key = Value form, and the game folder's paths. The chainloader is in the game stand-in.
using System;
using System.Collections.Generic;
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
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        /// <summary>The game folder; the game stand-in sets it before loading plug-ins.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => World.Print($"[{level,-7}:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it; in BepInEx, setting it raises SettingChanged and by
        /// default saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>Keeps every value read from the file, so entries not bound yet survive a save.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, Func<string> value)> bound = new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Every call makes a new entry and adds another bound line; BepInEx returns the
            // existing entry when the same section and key are bound again.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue((section, key), out string text))
            {
                // Convert.ChangeType cannot turn text into an enum, which BepInEx's own converters
                // can read.
                entry.Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            bound.Add((section, key, description, () => Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture)));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (string section in bound.Select(b => b.section).Concat(values.Keys.Select(k => k.Item1)).Distinct())
            {
                lines.Add($"[{section}]");
                lines.Add("");
                foreach (var b in bound.Where(b => b.section == section))
                {
                    lines.Add($"## {b.description}");
                    lines.Add($"{b.key} = {b.value()}");
                    lines.Add("");
                }
                foreach (var orphan in values.Keys.Where(k => k.Item1 == section && !bound.Any(b => b.section == section && b.key == k.Item2)))
                {
                    lines.Add($"{orphan.Item2} = {values[orphan]}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}
