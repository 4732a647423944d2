// Stand-in for BepInEx, the game's plugin loader: the plugin attribute, the plugin base class with
// its config and logger, settings kept in memory, and log lines written to the console. Not BepInEx
// itself.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info.Name);
        }

        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();

        public Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, object> _entries = new Dictionary<ConfigDefinition, object>();

        /// <summary>Binds a setting; binding a key again hands back the setting already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (!_entries.TryGetValue(definition, out object entry))
                _entries[definition] = entry = new ConfigEntry<T>(definition, defaultValue, configDescription);
            return (ConfigEntry<T>)entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// The description is dropped, so entries in this stub carry none; a BepInEx ConfigEntry
        /// keeps it as its Description.
        /// </summary>
        public ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            Definition = definition;
            Value = defaultValue;
        }

        public ConfigDefinition Definition { get; }
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// acceptableValues is ignored, so no value set in this stub is ever clamped; BepInEx keeps
        /// it and clamps an entry's value into the range.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            Description = description;

        public string Description { get; }
    }

    public abstract class AcceptableValueBase
    {
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Stores neither bound, unlike BepInEx, whose range keeps them as MinValue and MaxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}
