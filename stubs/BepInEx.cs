// Stand-in for BepInEx, the plug-in loader (not shipped here): just what Soap Box and the host example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    /// <summary>
    /// GameRootPath can be set here and defaults to the working folder, unlike BepInEx, where the
    /// loader sets it to the game's folder and callers can't change it.
    /// </summary>
    public static class Paths
    {
        /// <summary>The game's folder; BepInEx/config is under it.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.GameRootPath, "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// Writes straight to standard output, where BepInEx passes messages to its registered log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings in a plain file: [Section] lines, ## descriptions, Key = Value.</summary>
    public sealed class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase e in _entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            if (_read.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.Load(text); }
                catch (Exception) { }            // a value that doesn't parse keeps the default
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            var sections = new List<string>();
            foreach (ConfigEntryBase e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (ConfigEntryBase e in _entries)
                    if (e.Section == section)
                        text.Append("\n## ").Append(e.Description).Append('\n')
                            .Append(e.Key).Append(" = ").Append(e.Text).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = value;
        }

        /// <summary>Setting a new value saves the whole file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
            }
        }

        internal override string Text =>
            _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);

        internal override void Load(string text) => _value = typeof(T).IsEnum
            ? (T)Enum.Parse(typeof(T), text, true)
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
}
