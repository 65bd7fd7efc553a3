// Stand-in for BepInEx.Configuration: a real .cfg file. Bind reads the saved value or writes the
// default with its description; Reload re-reads the file; setting an entry's Value saves the file
// and raises SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialize() => ConfigFile.ToText(BoxedValue);

        /// <summary>Sets the value from its text form, as a config editor does.</summary>
        public void SetSerializedValue(string value)
        {
            if (!ConfigFile.TryParse(value, SettingType, out object parsed))
            {
                // This stub throws on text that does not parse. BepInEx's SetSerializedValue logs
                // a warning instead and leaves the value unchanged.
                throw new System.FormatException($"'{value}' is not a valid {SettingType.Name}.");
            }

            BoxedValue = parsed;
        }

        internal bool TryLoad(string text)
        {
            if (!ConfigFile.TryParse(text, SettingType, out object value))
            {
                return false;
            }

            SetSilently(value);
            return true;
        }

        internal abstract void SetSilently(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        internal override void SetSilently(object value) => _value = (T)value;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from disk, by "section\nkey", including ones no plug-in has bound.</summary>
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            Reload();
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key)
            ?? throw new KeyNotFoundException($"No setting {section}.{key}.");

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key already bound with another type is not found by this lookup, so a second entry
            // with the same section and key is made. BepInEx's Bind throws an ArgumentException in
            // that case.
            ConfigEntry<T> existing = _entries.OfType<ConfigEntry<T>>()
                .FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null)
            {
                return existing;
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (_saved.TryGetValue(section + "\n" + key, out string text))
            {
                entry.TryLoad(text);
            }

            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Re-reads the file; bound entries take the values it holds.</summary>
        public void Reload()
        {
            _saved.Clear();
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    _saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }

            foreach (ConfigEntryBase entry in _entries)
            {
                if (_saved.TryGetValue(entry.Definition.Section + "\n" + entry.Definition.Key, out string text))
                {
                    entry.TryLoad(text);
                }
            }
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in _entries)
            {
                _saved[entry.Definition.Section + "\n" + entry.Definition.Key] = entry.Serialize();
            }

            StringBuilder text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
            }

            // Sections are written in the order their keys were first read or bound, while BepInEx
            // sorts sections by name when it saves.
            foreach (IGrouping<string, string> section in _saved.Keys.GroupBy(k => k.Split('\n')[0]))
            {
                text.AppendLine($"[{section.Key}]");
                text.AppendLine();
                foreach (string id in section)
                {
                    string key = id.Split('\n')[1];
                    ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Definition.Section == section.Key && e.Definition.Key == key);
                    if (entry != null)
                    {
                        foreach (string descriptionLine in (entry.Description ?? string.Empty).Split('\n'))
                        {
                            text.AppendLine("## " + descriptionLine);
                        }

                        text.AppendLine($"# Setting type: {entry.SettingType.Name}");
                        text.AppendLine($"# Default value: {ToText(entry.DefaultValue)}");
                        if (entry.SettingType.IsEnum)
                        {
                            text.AppendLine($"# Acceptable values: {string.Join(", ", Enum.GetNames(entry.SettingType))}");
                        }
                    }

                    text.AppendLine($"{key} = {_saved[id]}");
                    text.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));

        /// <summary>
        /// Strings are written as they are, with no escaping, so a value that holds a line break is
        /// split across lines in the file. BepInEx escapes such characters in string settings and
        /// unescapes them when it reads them back.
        /// </summary>
        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? string.Empty
        };

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    value = text;
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                }
                else if (type == typeof(bool))
                {
                    value = bool.Parse(text);
                }
                else
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
