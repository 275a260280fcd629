// Stand-in for the BepInEx mod loader's settings file (see BepInEx.cs): one .cfg file a plug-in,
// "[Section]" headers, "Key = Value" lines and "#" comments. A value found in the file when an
// entry is bound is the entry's value; every bind and every change of a value saves the file.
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
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, by "Section\nKey"; kept even for keys never bound.</summary>
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        /// <summary>
        /// Unlike the BepInEx constructor, which also takes a saveOnInit flag, this one only reads
        /// an existing file and writes nothing before the first Bind.
        /// </summary>
        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Read();
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            foreach (var e in _entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue(section + "\n" + key, out var text) && ConfigEntryBase.TryParse(typeof(T), text, out var value))
                entry.SetQuietly((T)value);
            _entries.Add(entry);
            // BepInEx saves here only while SaveOnConfigSet is true; this stub has no such switch
            // and saves on every new bind.
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings of ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                  .Append(" (").Append(_owner.GUID).Append(")\n");
            var written = new HashSet<string>();
            foreach (var group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append("\n[").Append(group.Key).Append("]\n");
                foreach (var e in group)
                {
                    sb.Append('\n');
                    // BepInEx marks description lines with "## " and adds a "# Setting type:"
                    // line; this stub uses "# " and writes no type line.
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("# ").Append(e.Description.Replace("\n", "\n# ")).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Format(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Format(e.BoxedValue)).Append('\n');
                    written.Add(e.Section + "\n" + e.Key);
                }
            }
            foreach (var orphan in _read.Where(kv => !written.Contains(kv.Key)))
            {
                var parts = orphan.Key.Split('\n');
                sb.Append("\n[").Append(parts[0]).Append("]\n").Append(parts[1]).Append(" = ").Append(orphan.Value).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        internal static string Format(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        public override object BoxedValue => _value;

        /// <summary>Setting a different value saves the file.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // Unlike BepInEx, no SettingChanged event is raised here, and every real change is
                // saved at once.
                ConfigFile.Save();
            }
        }

        internal void SetQuietly(T value) { _value = value; }
    }
}
