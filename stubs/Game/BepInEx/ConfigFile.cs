// Stand-in for BepInEx 5's configuration: a settings file of [Section] / Key = Value entries that Bind reads and writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }
        public abstract Type SettingType { get; }

        protected ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither saves the file nor raises a change event, as BepInEx's
        /// ConfigEntry does.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
        public override Type SettingType => typeof(T);

        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, defaultValue, description)
        {
            Value = defaultValue;
        }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly BepInPlugin owner;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Unlike BepInEx, reloading leaves entries that are already bound at their old values, and
        /// Save writes only bound entries, so keys in the file that no entry has bound are dropped.
        /// </summary>
        public void Reload()
        {
            fileValues.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                fileValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase old in entries)
                if (old.Section == section && old.Key == key) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            bool inFile = fileValues.TryGetValue(section + "\n" + key, out string text);
            // Convert.ChangeType takes the place of BepInEx's own type converter, so a type it
            // cannot convert from text, such as an enum, throws here.
            if (inFile) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries.Add(entry);
            // The file is written again only when it lacks this entry.
            if (!inFile) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                sb.AppendLine("## Plugin GUID: " + owner.GUID);
                sb.AppendLine();
            }
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + group.Key + "]");
                sb.AppendLine();
                foreach (ConfigEntryBase e in group)
                {
                    foreach (string d in e.Description.Split('\n')) sb.AppendLine("## " + d.TrimEnd('\r'));
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ToText(e.DefaultValue));
                    sb.AppendLine();
                    sb.AppendLine(e.Key + " = " + ToText(e.BoxedValue));
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string ToText(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? string.Empty;
        }
    }
}
