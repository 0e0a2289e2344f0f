// Stand-in for the BepInEx mod loader's configuration file and entries; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Settings kept in a plain text file: "[Section]" headers, "Key = Value" lines, "## description" comments.
    /// The file is read when this is made and written by Save (and by each change while SaveOnConfigSet is on).</summary>
    public class ConfigFile
    {
        readonly object _lock = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose keys are not bound (yet); kept and written back by Save.
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        // True while values come from the file, so taking them does not write the file again.
        bool _reading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public BepInPlugin OwnerMetadata { get; }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Reads the file again; bound entries take the values found in it.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                _orphans.Clear();
                _reading = true;
                try
                {
                    string section = "";
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (_entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else _orphans[def] = value;
                    }
                }
                finally { _reading = false; }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                var text = new StringBuilder();
                if (OwnerMetadata != null)
                    text.Append("## Settings file was created by plugin ").Append(OwnerMetadata.Name).Append(' ').Append(OwnerMetadata.Version)
                        .Append("\n## Plugin GUID: ").Append(OwnerMetadata.GUID).Append("\n\n");
                var keys = _entries.Keys.Concat(_orphans.Keys).Distinct();
                foreach (var group in keys.GroupBy(k => k.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (ConfigDefinition def in group.OrderBy(k => k.Key, StringComparer.Ordinal))
                    {
                        if (_entries.TryGetValue(def, out ConfigEntryBase entry))
                        {
                            string description = entry.Description?.Description;
                            if (!string.IsNullOrEmpty(description))
                                foreach (string line in description.Replace("\r", "").Split('\n')) text.Append("## ").Append(line).Append('\n');
                            text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                            text.Append("# Default value: ").Append(ConfigText.Write(entry.DefaultValue, entry.SettingType)).Append('\n');
                            if (entry.Description?.AcceptableValues != null) text.Append("# ").Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                            text.Append(def.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                        }
                        else text.Append(def.Key).Append(" = ").Append(_orphans[def]).Append("\n\n");
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry for section/key, made on first bind; a value already in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Unlike BepInEx, which throws ArgumentException when its type converter cannot handle
            // T, this stub binds any type. Its values are then read through Convert.ChangeType,
            // and parse failures are silently ignored.
            var def = new ConfigDefinition(section, key);
            ConfigEntry<T> made;
            lock (_lock)
            {
                // A key already bound as another type throws ArgumentException here, whereas
                // BepInEx casts the existing entry and so throws InvalidCastException.
                if (_entries.TryGetValue(def, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException("Setting " + def + " is already bound as " + existing.SettingType.Name);
                made = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                _entries[def] = made;
                if (_orphans.TryGetValue(def, out string text))
                {
                    _reading = true;
                    try { made.SetSerializedValue(text); } finally { _reading = false; }
                    _orphans.Remove(def);
                }
            }
            if (SaveOnConfigSet) Save();
            return made;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet && !_reading) Save(); }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // Only null is rejected here. BepInEx also throws ArgumentException for a section or
            // key with characters such as '=', '[', ']', quotes, tabs or line breaks, so names
            // that fail there pass in this stub.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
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
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Values kept between MinValue and MaxValue (inclusive); out-of-range values are clamped.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null || maxValue == null) throw new ArgumentNullException(minValue == null ? nameof(minValue) : nameof(maxValue));
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString()
            => "Acceptable value range: From " + ConfigText.Write(MinValue, typeof(T)) + " to " + ConfigText.Write(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("Acceptable values of " + definition + " are not of type " + settingType.Name);
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => ConfigText.Write(BoxedValue, SettingType);

        /// <summary>Sets the value from its file text; text that does not parse leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            // Text that does not parse is dropped silently here, where BepInEx logs a warning
            // naming the setting before keeping the old value.
            if (ConfigText.TryRead(value, SettingType, out object parsed)) BoxedValue = parsed;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public new T DefaultValue => (T)base.DefaultValue;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // Only the file is told, so it can save. Unlike BepInEx, no SettingChanged event
                // is raised on the entry or the file, so code listening for changes hears nothing
                // under this stub.
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T value)
        {
            AcceptableValueBase range = Description.AcceptableValues;
            return range == null ? value : (T)range.Clamp(value);
        }
    }

    /// <summary>Text form of setting values: invariant culture, enums by name, strings with \ escapes for line breaks.</summary>
    static class ConfigText
    {
        internal static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable) return type.IsEnum ? value.ToString() : formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) { value = Unescape(text); return true; }
                if (type == typeof(bool)) { if (!bool.TryParse(text, out bool b)) return false; value = b; return true; }
                if (type.IsEnum) { if (!Enum.TryParse(type, text, true, out value)) return false; return true; }
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
            catch (InvalidCastException) { return false; }
        }

        static string Unescape(string text)
        {
            var s = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { s.Append(c); continue; }
                char n = text[++i];
                s.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
            }
            return s.ToString();
        }
    }
}
