// Stand-in for BepInEx's configuration (BepInEx.Configuration): settings bound from, and saved to, a plugin's .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Section and key are not checked here; BepInEx throws ArgumentException for names that
    /// contain characters such as '=', '[' or ']'.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigEntryBase.ToText(MinValue)} to {ConfigEntryBase.ToText(MaxValue)}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ToText(BoxedValue);
        /// <summary>
        /// Here, text that FromText cannot read throws and the value is left unchanged. BepInEx's
        /// own method catches that error, logs a warning and ignores the text.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = FromText(value, SettingType);

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

        /// <summary>Values in the file: invariant culture, booleans as true/false.</summary>
        internal static string ToText(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        internal static object FromText(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return type == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static bool TryFromText(string text, Type type, out object value)
        {
            try { value = FromText(text, type); return true; }
            catch (Exception) { value = null; return false; }
        }

        internal void Write(StringBuilder text)
        {
            text.AppendLine();
            if (Description.Description.Length > 0) text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + ToText(DefaultValue));
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            text.AppendLine(Definition.Key + " = " + GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T current;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T initialValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => current = (T)ClampValue(initialValue);

        /// <summary>Raised after Value changed, before the file's SettingChanged.</summary>
        public event EventHandler SettingChanged;

        /// <summary>A new value is clamped to the acceptable range, raises the events and saves the file.</summary>
        public T Value
        {
            get => current;
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(current, clamped)) return;
                current = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// A .cfg file in BepInEx's INI form. Values read for keys nobody bound yet are kept and written
    /// back; the whole file is rewritten with sections and keys sorted.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly Dictionary<ConfigDefinition, string> unbound = new();
        private readonly BepInPlugin owner;
        private bool reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised whenever any entry of this file changes value.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry, with the file's value if it has one (clamped to the range); the file is saved.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException($"{section}.{key} is already bound as {existing.SettingType.Name}");
            T initial = unbound.Remove(definition, out string text) && ConfigEntryBase.TryFromText(text, typeof(T), out object parsed) ? (T)parsed : defaultValue;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, initial, configDescription);
            entries[definition] = entry;
            // This stub saves on every new bind; BepInEx saves here only while SaveOnConfigSet is
            // true.
            Save();
            return entry;
        }

        /// <summary>
        /// Host hook (not in BepInEx): parses the text into the entry's type and assigns it, so it is
        /// clamped, the events fire and the file is saved. False for an unknown entry or unreadable text.
        /// </summary>
        public bool SetSerializedValue(string section, string key, string value)
        {
            if (!entries.TryGetValue(new ConfigDefinition(section?.Trim(), key?.Trim()), out ConfigEntryBase entry)
                || !ConfigEntryBase.TryFromText(value ?? "", entry.SettingType, out object parsed)) return false;
            entry.BoxedValue = parsed;
            return true;
        }

        /// <summary>Reads the file again; bound entries take its values (raising their events).</summary>
        public void Reload()
        {
            string section = "";
            reloading = true;
            try
            {
                foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
                {
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    if (line.StartsWith("#") || equals <= 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string value = line.Substring(equals + 1).Trim();
                    if (!entries.TryGetValue(definition, out ConfigEntryBase entry)) unbound[definition] = value;
                    else if (ConfigEntryBase.TryFromText(value, entry.SettingType, out object parsed)) entry.BoxedValue = parsed;
                }
            }
            finally { reloading = false; }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null) text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}").AppendLine("## Plugin GUID: " + owner.GUID);
            foreach (string section in entries.Keys.Concat(unbound.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.AppendLine().AppendLine("[" + section + "]");
                foreach (ConfigEntryBase entry in entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                    entry.Write(text);
                foreach (var pair in unbound.Where(p => p.Key.Section == section).OrderBy(p => p.Key.Key, StringComparer.Ordinal))
                    text.AppendLine().AppendLine(pair.Key.Key + " = " + pair.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !reloading) Save();
        }
    }
}
