// Stand-in for BepInEx 6's configuration: ConfigFile reading and writing the .cfg text, typed entries, value ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// BepInEx rejects sections and keys holding characters such as '=', '[' or ']'. This record
    /// checks nothing, so a key holding '=' is read back split at that sign.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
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

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws when minValue is not below maxValue. Here any pair is taken, and Clamp
        /// then tests against MinValue first.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => string.Create(CultureInfo.InvariantCulture, $"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Toml.ToText(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Toml.FromText(value, SettingType); }
            catch (Exception e) { new ManualLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        internal void WriteDescription(StringBuilder text)
        {
            if (Description.Description.Length > 0) text.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(Toml.ToText(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T raw) => Description.AcceptableValues == null ? raw : (T)Description.AcceptableValues.Clamp(raw);
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            // The file's values, kept until their setting is bound.
            string section = "";
            foreach (var raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : Array.Empty<string>())
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int equals = line.IndexOf('=');
                if (equals >= 0) orphans[new ConfigDefinition(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            lock (entries)
            {
                if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries[definition] = entry;
                if (orphans.Remove(definition, out var text)) entry.SetSerializedValue(text);
                Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (entries)
            {
                var text = new StringBuilder();
                text.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
                var all = entries.Select(e => (e.Key, e.Value, (string)null)).Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section.Key).Append("]\n");
                    foreach (var (definition, entry, orphan) in section.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                    {
                        text.Append('\n');
                        entry?.WriteDescription(text);
                        text.Append(definition.Key).Append(" = ").Append(entry != null ? entry.GetSerializedValue() : orphan).Append('\n');
                    }
                    text.Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }
    }

    // BepInEx's TomlTypeConverter for the types the parts bind: strings escaped, the rest invariant text.
    static class Toml
    {
        const string Plain = "\\\"'\0\a\b\t\n\v\f\r", Coded = "\\\"'0abtnvfr";

        public static string ToText(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type != typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            var text = new StringBuilder();
            foreach (char c in (string)value ?? "")
            {
                int i = Plain.IndexOf(c);
                if (i < 0) text.Append(c);
                else text.Append('\\').Append(Coded[i]);
            }
            return text.ToString();
        }

        public static object FromText(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type != typeof(string)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            var value = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                int code = text[i] == '\\' && i + 1 < text.Length ? Coded.IndexOf(text[i + 1]) : -1;
                if (code < 0) value.Append(text[i]);
                else { value.Append(Plain[code]); i++; }
            }
            return value.ToString();
        }
    }
}
