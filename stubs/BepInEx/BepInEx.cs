// Stand-in for BepInEx 5, the loader that hosts the plugin inside the game. Written from the
// plugin's calls alone: no chainloader, no paths class, no log listeners.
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
    public class BepInPlugin : Attribute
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

    public abstract class BaseUnityPlugin
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // BepInEx keeps its config beside the game.
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config",
                                                 info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path)
        {
            _path = path;
        }

        // Reads `key = value` under [section]; a key the file lacks is written there with its
        // default, so that a first start leaves a file for the user to edit.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // This stub reads the file again on every Bind and never caches entries, unlike
            // BepInEx, whose ConfigFile loads the file once and returns the same entry when a key
            // is bound twice.
            List<string> lines = File.Exists(_path) ? new List<string>(File.ReadAllLines(_path))
                                                    : new List<string>();
            string current = null;
            int header = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2);
                    if (current == section) header = i;
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current == section && eq > 0 && line.Substring(0, eq).Trim() == key)
                    return new ConfigEntry<T>((T)Convert.ChangeType(line.Substring(eq + 1).Trim(),
                                                                    typeof(T), CultureInfo.InvariantCulture));
            }

            string text = defaultValue is bool b ? (b ? "true" : "false")
                                                 : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            string[] entry = { "## " + description, key + " = " + text, "" };
            if (header < 0)
            {
                lines.Add("[" + section + "]");
                header = lines.Count - 1;
            }
            lines.InsertRange(header + 1, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Value is read-only in this stub, unlike BepInEx, where setting ConfigEntry.Value changes
        /// the setting and can save the file.
        /// </summary>
        public T Value { get; }

        internal ConfigEntry(T value)
        {
            Value = value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);

        /// <summary>
        /// This stub writes straight to the console, unlike BepInEx, which hands each message to
        /// its registered log listeners, so the tests can capture output with Console.SetOut.
        /// </summary>
        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + _sourceName + "] " + data);
        }
    }
}
