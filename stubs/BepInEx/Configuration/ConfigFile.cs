// Stand-in for BepInEx (the mod loader): the settings file, config/<GUID>.cfg. Plain code so the plugin can run without the loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    // The file is plain text: "[Section]" lines, then "Key = value" lines, with '#' comment lines written
    // above each setting to describe it.
    public class ConfigFile
    {
        // Bind and setting a value both save; the lock keeps two saves from writing the file at once.
        private readonly object _saveLock = new object();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        // When true, every change of a value is written to the file at once.
        public bool SaveOnConfigSet { get; set; } = true;

        // The bound settings. Save writes them in this dictionary's order. Not public, as in the real loader;
        // the plugin reaches it by reflection to reorder it, so it must stay a property of exactly this type.
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Values read from the file that no Bind has claimed yet, as their text. They are kept and written
        // back, so a setting the plugin no longer binds doesn't lose its value. Reached by reflection too.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        // Raised after any setting in this file changed, with the file as sender.
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                if (!Entries.TryGetValue(key, out var entry))
                {
                    throw new KeyNotFoundException("No setting " + key + " is bound in " + ConfigFilePath + ".");
                }
                return entry;
            }
        }

        // The bound settings' names, for the settings menu to list.
        public ICollection<ConfigDefinition> Keys => Entries.Keys;

        public bool ContainsKey(ConfigDefinition key)
        {
            return Entries.ContainsKey(key);
        }

        // Declares a setting and returns it. Binding the same section and key again returns the same entry, so
        // every caller shares one value.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (Entries.TryGetValue(definition, out var existing))
            {
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                    "Setting " + definition + " is already bound as " + existing.SettingType.Name + ", not " + typeof(T).Name + ".");
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            Entries.Add(definition, entry);
            // A value saved in the file is where the setting starts, not a change, hence no events here.
            if (OrphanedEntries.TryGetValue(definition, out string saved))
            {
                entry.LoadSerializedValue(saved);
                OrphanedEntries.Remove(definition);
            }
            // Saving now puts a new setting into the file straight away, with its description.
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        // Writes the whole file: sections in the order their first setting appears in Entries, then sections
        // that only orphaned values have. Within a section, bound settings come first, then orphans.
        public void Save()
        {
            var sections = new List<string>();
            foreach (var definition in Entries.Keys.Concat(OrphanedEntries.Keys))
            {
                if (!sections.Contains(definition.Section))
                {
                    sections.Add(definition.Section);
                }
            }

            var blocks = new List<List<string>>();
            foreach (string section in sections)
            {
                var lines = new List<string> { "[" + section + "]", "" };
                foreach (var entry in Entries.Values.Where(e => e.Definition.Section == section))
                {
                    lines.AddRange(Describe(entry));
                    lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    lines.Add("");
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    lines.Add(orphan.Key.Key + " = " + orphan.Value);
                }
                // The blank line between sections is added once below, so a block ends without one.
                while (lines[lines.Count - 1].Length == 0)
                {
                    lines.RemoveAt(lines.Count - 1);
                }
                blocks.Add(lines);
            }

            var text = new StringBuilder();
            text.Append("## Settings file for ").Append(Path.GetFileNameWithoutExtension(ConfigFilePath)).Append('\n');
            foreach (var block in blocks)
            {
                text.Append('\n');
                foreach (string line in block)
                {
                    text.Append(line).Append('\n');
                }
            }

            lock (_saveLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        // Called by an entry after its value changed: the file's event follows the entry's own, then the save.
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        // The comment lines above a setting: its description.
        private static IEnumerable<string> Describe(ConfigEntryBase entry)
        {
            var lines = new List<string>();
            string description = entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
            {
                foreach (string line in description.Replace("\r\n", "\n").Split('\n'))
                {
                    lines.Add("## " + line);
                }
            }
            return lines;
        }

        // Every value read starts out orphaned; Bind claims the ones it knows.
        private void Read()
        {
            string section = "";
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
                // " = " is what Save writes; a bare '=' covers lines edited by hand.
                int at = line.IndexOf(" = ", StringComparison.Ordinal);
                int length = 3;
                if (at < 0)
                {
                    at = line.IndexOf('=');
                    length = 1;
                }
                if (at < 0)
                {
                    continue;
                }
                string key = line.Substring(0, at).Trim();
                if (key.Length == 0)
                {
                    continue;
                }
                OrphanedEntries[new ConfigDefinition(section, key)] = line.Substring(at + length).Trim();
            }
        }
    }
}
