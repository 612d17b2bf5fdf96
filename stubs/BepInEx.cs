/*
 * Stand-in for the BepInEx mod loader, which does not run here: the plug-in attributes, the plug-in
 * base class with its config file and logger, bound config entries that clamp to their range and
 * raise SettingChanged, and setting an entry from text as a config manager does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
        }

        public BepInPlugin Info { get; }
        /// <summary>
        /// This stub keeps entries only in memory. BepInEx binds a plug-in's config to a .cfg file
        /// named after its GUID and saves it there.
        /// </summary>
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    /// <summary>Writes each line, with its level and source, to standard output.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>
        /// A missing section and key give null in this stub, unlike BepInEx, whose indexer throws
        /// KeyNotFoundException. "set" relies on the null to report an unknown setting.
        /// </summary>
        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

        public ICollection<ConfigEntryBase> Values => _entries;

        /// <summary>
        /// Binding the same section and key twice adds a second entry here. BepInEx instead returns
        /// the entry already bound for that definition.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public event EventHandler SettingChanged;
        public abstract object BoxedValue { get; set; }

        /// <summary>Set while Jotunn applies a value from the server, which raises no SettingChanged.</summary>
        internal bool Synchronising { get; set; }

        protected void OnSettingChanged()
        {
            if (!Synchronising) SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Sets the entry from text: a number, plain text, or a colour as RRGGBB[AA] hex.</summary>
        public void SetSerializedValue(string value) => BoxedValue = BoxedValue switch
        {
            float => float.Parse(value, CultureInfo.InvariantCulture),
            Color => ParseColour(value.TrimStart('#')),
            _ => value
        };

        private static Color ParseColour(string hex)
        {
            if (hex.Length != 6 && hex.Length != 8) throw new FormatException($"'{hex}' is not RRGGBB or RRGGBBAA");
            float Channel(int i) => i < hex.Length ? int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber) / 255f : 1f;
            return new Color(Channel(0), Channel(2), Channel(4), Channel(6));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, description) => _value = Clamped(defaultValue);

        public T Value
        {
            get => _value;
            set
            {
                value = Clamped(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamped(T value) => Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
    }
}
