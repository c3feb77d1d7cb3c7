/*
 * Stand-in for BepInEx 5, the mod loader, which can't be had here: only the members that src/
 * uses. The plug-in base gives each plug-in a log and its config file at
 * BepInEx/config/<GUID>.cfg under the working directory. ConfigFile does the real work: Bind keeps
 * a value already saved in the file and saves a new entry with its default, in plain text.
 */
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
    public class BepInPluginAttribute : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The version argument is dropped here; BepInEx's attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPluginAttribute(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPluginAttribute info = GetType().GetCustomAttribute<BepInPluginAttribute>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   : {SourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  : {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Value can only be read here, while BepInEx lets it be set as well.
        /// </summary>
        public T Value { get; }

        internal ConfigEntry(T value) => Value = value;
    }

    public class ConfigFile
    {
        // section -> key -> (description, value as text), in the file's order
        private readonly Dictionary<string, Dictionary<string, (string Description, string Value)>> _sections =
            new Dictionary<string, Dictionary<string, (string, string)>>();

        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "", description = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.StartsWith("## "))
                {
                    description = line.Substring(3);
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    Section(section)[line.Substring(0, eq).Trim()] = (description, line.Substring(eq + 1).Trim());
                    description = "";
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            Dictionary<string, (string Description, string Value)> entries = Section(section);
            if (entries.TryGetValue(key, out var saved))
            {
                return new ConfigEntry<T>((T)Convert.ChangeType(saved.Value, typeof(T), CultureInfo.InvariantCulture));
            }
            entries[key] = (description, defaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture));
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        private Dictionary<string, (string Description, string Value)> Section(string name)
        {
            if (!_sections.TryGetValue(name, out var entries))
            {
                _sections[name] = entries = new Dictionary<string, (string, string)>();
            }
            return entries;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, _sections.Where(s => s.Value.Count > 0).SelectMany(s =>
                new[] { $"[{s.Key}]", "" }.Concat(s.Value.SelectMany(e => new[] { $"## {e.Value.Description}", $"{e.Key} = {e.Value.Value}", "" }))));
        }
    }
}
