// Stand-in for the BepInEx mod loader: configuration files of "[Section]" and "Key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One plug-in's settings, read from and saved to a text file. Values found in the file for keys
    /// that are not bound are kept and written back.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>When true, every change of a value is saved at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Unlike BepInEx, which throws ArgumentException when T has no registered TOML type
        /// converter, this stub binds any T and leaves its text to ValueText.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
            {
                // A key already bound as another type throws InvalidOperationException here,
                // whereas BepInEx casts the stored entry, so the same mismatch gives
                // InvalidCastException there.
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException(
                        "The setting [" + section + "] " + key + " is already bound as " + existing.SettingType.Name + ".");
            }

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphans.TryGetValue((section, key), out string text))
            {
                _orphans.Remove((section, key));
                entry.SetSerializedValue(text, raise: false);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>Reads the file again; bound entries whose value changed raise SettingChanged and save, as any change does.</summary>
        public void Reload()
        {
            // Orphans first, so a save made by a changed value (or its handlers) keeps them.
            Dictionary<(string, string), string> read = Read(ConfigFilePath);
            _orphans.Clear();
            foreach (KeyValuePair<(string, string), string> pair in read)
            {
                if (!_entries.Any(e => e.Section == pair.Key.Item1 && e.Key == pair.Key.Item2))
                {
                    _orphans[pair.Key] = pair.Value;
                }
            }
            foreach (ConfigEntryBase entry in _entries.ToList())
            {
                if (read.TryGetValue((entry.Section, entry.Key), out string text))
                {
                    entry.SetSerializedValue(text, raise: true);
                }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.Append("## Settings file was created by plugin ").Append(_owner.Name)
                    .Append(" v").Append(_owner.Version).Append('\n');
                text.Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            }

            IEnumerable<string> sections = _entries.Select(e => e.Section)
                .Concat(_orphans.Keys.Select(k => k.Item1))
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Section == section)
                             .OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    entry.WriteDescription(text);
                    text.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                foreach (KeyValuePair<(string, string), string> orphan in _orphans.Where(o => o.Key.Item1 == section)
                             .OrderBy(o => o.Key.Item2, StringComparer.Ordinal))
                {
                    text.Append(orphan.Key.Item2).Append(" = ").Append(orphan.Value).Append("\n\n");
                }
            }

            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static Dictionary<(string, string), string> Read(string path)
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(path))
            {
                return values;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }

        /// <summary>
        /// This stub only saves here; BepInEx also raises the file-wide SettingChanged event at
        /// this point, and its Reload raises ConfigReloaded, and this stub has neither event.
        /// </summary>
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    /// <summary>What every setting has, whatever its type.</summary>
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// Unlike BepInEx, which throws ArgumentException when the acceptable-value rule's
        /// ValueType does not fit the setting type, this stub takes any rule without a check.
        /// </summary>
        internal ConfigEntryBase(ConfigFile file, string section, string key, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        internal readonly string Section;
        internal readonly string Key;

        public ConfigFile ConfigFile { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        internal abstract void SetSerializedValue(string text, bool raise);

        internal string GetSerializedValue() => ValueText.Write(BoxedValue);

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Split('\n'))
                {
                    text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                }
            }
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(ValueText.Write(DefaultValue)).Append('\n');
            // An enum setting with no acceptable-value rule gets no further line here, unlike
            // BepInEx, which writes an "# Acceptable values:" line listing the enum's names, plus
            // a note for flags enums.
            if (Description.AcceptableValues != null)
            {
                text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
        }
    }

    /// <summary>A typed setting. Setting Value to something new raises SettingChanged.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set => Set(value, raise: true);
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void SetSerializedValue(string text, bool raise)
        {
            // Text that fails to parse is dropped silently in this stub; BepInEx also keeps the
            // old value but logs a warning naming the setting.
            if (ValueText.TryRead(text, typeof(T), out object value))
            {
                Set((T)value, raise);
            }
        }

        private void Set(T value, bool raise)
        {
            value = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, value))
            {
                return;
            }
            _value = value;
            if (raise)
            {
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Clamp(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable != null && !acceptable.IsValid(value) ? (T)acceptable.Clamp(value) : value;
        }
    }

    /// <summary>A setting's description and, optionally, the values it accepts.</summary>
    public class ConfigDescription
    {
        internal static readonly ConfigDescription Empty = new ConfigDescription(string.Empty);

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>A rule on what values a setting accepts.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>The nearest acceptable value.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The comment line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Accepts values from MinValue to MaxValue; others are clamped to the range.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
            : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("The minimum value is above the maximum.", nameof(minValue));
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }

        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ValueText.Write(MinValue) + " to " + ValueText.Write(MaxValue);
    }

    /// <summary>How values are spelled in the file: invariant culture, lower-case booleans.</summary>
    internal static class ValueText
    {
        internal static string Write(object value)
        {
            switch (value)
            {
                case null: return string.Empty;
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    // Strings are stored and read back verbatim here, unlike BepInEx, whose
                    // converter escapes backslashes, line breaks and similar characters on save
                    // and unescapes them on read.
                    value = text;
                }
                else if (type == typeof(bool))
                {
                    if (!bool.TryParse(text, out bool b))
                    {
                        return false;
                    }
                    value = b;
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, ignoreCase: true);
                }
                else
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException
                                       || ex is InvalidCastException)
            {
                return false;
            }
        }
    }
}
