// Stand-in for the loader's config file: "[Section]" and "Key = value" lines, written back with the bound entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Value is a plain property here, so setting it neither raises SettingChanged nor saves
        /// the file, unlike BepInEx, where the setter does both when the file is set to save on
        /// change.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string _path;
        // Values read from the file, keyed "Section\nKey".
        private readonly Dictionary<string, string> _written = new Dictionary<string, string>();
        // Lines of each section, written back in bind order.
        private readonly SortedDictionary<string, StringBuilder> _sections =
            new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                    _written[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            string text;
            if (_written.TryGetValue(section + "\n" + key, out text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

            StringBuilder lines;
            if (!_sections.TryGetValue(section, out lines)) _sections[section] = lines = new StringBuilder();
            lines.Append("\n# ").Append(description).Append('\n')
                .Append(key).Append(" = ").Append(Convert.ToString(entry.Value, CultureInfo.InvariantCulture)).Append('\n');

            StringBuilder file = new StringBuilder();
            foreach (KeyValuePair<string, StringBuilder> pair in _sections)
                file.Append('[').Append(pair.Key).Append("]\n").Append(pair.Value).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString());
            return entry;
        }
    }
}
