// Replacement for BepInEx's configuration: a real settings file. `[Section]`, each entry's description as `## `
// lines, then `Key = value` in the invariant culture. Written from the plugin's calls.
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
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // what the file holds, by section and key; kept for keys that no entry is bound to yet
        Dictionary<(string, string), string> fileValues;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            fileValues = ReadFile();
            if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key a second time adds another entry in this stub, whereas
        /// BepInEx hands back the entry already bound to that definition.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (fileValues.TryGetValue((section, key), out var text))
                entry.SetText(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        // reads the file again into the bound entries
        public void Reload()
        {
            fileValues = ReadFile();
            foreach (var e in entries)
                if (fileValues.TryGetValue((e.Section, e.Key), out var text))
                    e.SetText(text);
        }

        Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(path))
                return values;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    var i = line.IndexOf('=');
                    values[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                }
            }
            return values;
        }

        internal void Save()
        {
            var lines = entries.Select(e => (e.Section, e.Key, e.Text, e.Description.Description))
                .Concat(fileValues.Where(v => !entries.Any(e => (e.Section, e.Key) == v.Key))
                    .Select(v => (v.Key.Item1, v.Key.Item2, v.Value, (string)null)));
            var text = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Item1))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var (_, key, value, description) in section)
                {
                    // Each setting gets only its description lines in this stub, whereas BepInEx
                    // also writes comment lines for the setting's type, its default value and any
                    // acceptable values.
                    if (description != null)
                        foreach (var line in description.Split('\n'))
                            text.Append("## ").AppendLine(line);
                    text.Append(key).Append(" = ").AppendLine(value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal ConfigFile File { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal ConfigDescription Description { get; }
        internal abstract string Text { get; }
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            value = Clamp(defaultValue);
        }

        // setting the value saves the file
        public T Value
        {
            get => value;
            // This setter saves on every set and raises no event, whereas BepInEx's entry raises
            // SettingChanged and saves only when the file's SaveOnConfigSet is on, which is its
            // default.
            set
            {
                this.value = Clamp(value);
                File.Save();
            }
        }

        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        internal override string Text => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        // a value that does not parse keeps the one held
        internal override void SetText(string text)
        {
            // Only FormatException is caught in this stub, so a number too large for T escapes as
            // the OverflowException that Convert throws, whereas BepInEx catches any parse failure
            // and logs a warning.
            try
            {
                value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;

        /// <summary>
        /// The bounds are not checked in this stub, whereas BepInEx's constructor throws when
        /// minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}
