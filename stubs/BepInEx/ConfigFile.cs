// Stand-in for BepInEx's configuration (BepInEx.Configuration): a plain `[Section]` / `Key = Value`
// file with descriptions as comments. Bind returns the saved value or the default, clamped to its
// acceptable range, and every bind or change writes the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string section, string key), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // saveOnInit is ignored: a missing file is first written by a bind, while BepInEx
            // writes it at once when saveOnInit is true.
            if (!File.Exists(configPath)) return;

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq > 0) _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding a key a second time hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Only an entry of the same type counts here, so binding the key again with another
            // type adds a second entry; BepInEx throws an ArgumentException instead.
            if (_entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_saved.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.SetSerialized(text);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    // An unreadable value leaves the default in place, as BepInEx does.
                }
            }

            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Sections are written sorted by name; values that nothing bound stay in the file.
        /// </summary>
        public void Save()
        {
            var bound = new HashSet<(string, string)>(_entries.Select(e => (e.Section, e.Key)));
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{group.Key}]").AppendLine();
                foreach (ConfigEntryBase e in group)
                {
                    text.AppendLine($"## {e.Description.Description}");
                    text.AppendLine($"# Setting type: {e.SettingType.Name}");
                    text.AppendLine($"# Default value: {ConfigEntryBase.Serialize(e.DefaultValue)}");
                    if (e.Description.AcceptableValues != null) text.AppendLine($"# {e.Description.AcceptableValues.ToDescriptionString()}");
                    text.AppendLine($"{e.Key} = {ConfigEntryBase.Serialize(e.BoxedValue)}").AppendLine();
                }

                // Unbound values survive only in sections that also have a bound entry; BepInEx
                // writes orphaned values in every section.
                foreach (var orphan in _saved.Where(s => s.Key.section == group.Key && !bound.Contains(s.Key)))
                    text.AppendLine($"{orphan.Key.key} = {orphan.Value}").AppendLine();
            }

            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        internal abstract void SetSerialized(string text);

        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? string.Empty;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public override object BoxedValue => _value;

        /// <summary>
        /// A new value is clamped to the acceptable range, and a change writes the file.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                ConfigFile.Save();
            }
        }

        internal override void SetSerialized(string text)
        {
            object parsed = typeof(T).IsEnum
                ? Enum.Parse(typeof(T), text, true)
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _value = Clamp((T)parsed);
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that the minimum is below the maximum here; BepInEx's range throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            $"Acceptable value range: From {ConfigEntryBase.Serialize(MinValue)} to {ConfigEntryBase.Serialize(MaxValue)}";
    }
}
