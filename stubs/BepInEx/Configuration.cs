// Stand-in for BepInEx's configuration: a plug-in's settings, held in memory. A setting is bound
// once with its default; setting its Value clamps it to its range and tells the listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            // Binding the same setting again hands back the entry already made, value and all.
            if (_entries.TryGetValue(def, out ConfigEntryBase known))
            {
                if (known is ConfigEntry<T> same) return same;
                throw new ArgumentException("The setting [" + section + "] " + key + " is already bound as " + known.SettingType.Name + ".");
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(def, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries[def] = entry;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            return _entries.ContainsKey(key);
        }

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        // Two definitions of the same section and key name the same setting.
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value to the one given.</summary>
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The range's top is below its bottom.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Raised each time the value changes, by code or by the player.</summary>
        public event EventHandler SettingChanged;

        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(definition, description)
        {
            DefaultValue = Clamped(defaultValue);
            _value = DefaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                T v = Clamped(value);
                // Only a real change is told: a switch set back to off inside its own handler
                // raises the event once more, and setting it to what it holds raises nothing.
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        private T Clamped(T value)
        {
            AcceptableValueBase range = Description != null ? Description.AcceptableValues : null;
            return range != null ? (T)range.Clamp(value) : value;
        }
    }
}
