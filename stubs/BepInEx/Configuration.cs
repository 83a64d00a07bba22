// Stand-in for BepInEx.Configuration: options bound by plug-ins and kept in a .cfg file in
// BepInEx's layout ([Section], then "Key = value" lines), read when the file is opened and
// written again whenever an option is bound or set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly List<(string section, string key, string value)> _unbound = new List<(string, string, string)>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                        _unbound.Add((section, line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim()));
                }
            }
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Section and key go unchecked here, where BepInEx rejects ones holding characters such as
        /// '=', '[' or ']' with an ArgumentException.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            lock (_entries)
            {
                var bound = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (bound != null) return (ConfigEntry<T>)bound;
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
                int i = _unbound.FindIndex(u => u.section == section && u.key == key);
                if (i >= 0)
                {
                    entry.SetSerializedValue(_unbound[i].value);
                    _unbound.RemoveAt(i);
                }
                _entries.Add(entry);
                Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                    sb.Append("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version + "\n## Plugin GUID: " + _owner.GUID + "\n");
                // Sections come out in the order they were first bound, followed by those only
                // read from the file; BepInEx sorts them by name when it saves.
                foreach (string section in _entries.Select(e => e.Section).Concat(_unbound.Select(u => u.section)).Distinct())
                {
                    sb.Append("\n[" + section + "]\n");
                    foreach (var e in _entries.Where(e => e.Section == section))
                    {
                        sb.Append("\n## " + e.Description.Description + "\n# Setting type: " + e.SettingType.Name
                            + "\n# Default value: " + ConfigEntryBase.Serialize(e.DefaultValue) + "\n");
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                        sb.Append(e.Key + " = " + e.GetSerializedValue() + "\n");
                    }
                    foreach (var u in _unbound.Where(u => u.section == section)) sb.Append("\n" + u.key + " = " + u.value + "\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return Serialize(BoxedValue); }

        /// <summary>A value that does not parse leaves the option as it was.</summary>
        public void SetSerializedValue(string value)
        {
            // A failed parse is dropped silently here, where BepInEx logs a warning; and since
            // Convert.ChangeType cannot turn a string into an enum, an enum option never takes its
            // value from the file, whereas BepInEx's converter reads enums by name.
            try { BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
        }

        internal static string Serialize(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        private readonly T _default;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description ?? new ConfigDescription(""))
        {
            _default = _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public override Type SettingType { get { return typeof(T); } }
        public override object DefaultValue { get { return _default; } }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }

        /// <summary>Clamped to the acceptable values; a change raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                T v = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair of bounds is taken here, where BepInEx throws an ArgumentException for a
        /// reversed range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) + " to " + ConfigEntryBase.Serialize(MaxValue);
        }
    }
}
