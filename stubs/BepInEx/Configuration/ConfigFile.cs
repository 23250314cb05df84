/* Stand-in for BepInEx's ConfigFile, ConfigDefinition and ConfigDescription: binds settings by
 * section and key and keeps them in step with a .cfg text file (not BepInEx's code; written from
 * the mod's calls). */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A plugin's settings file: "[Section]" headers, "##"/"#" comment lines and
    /// "Key = Value" lines.</summary>
    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file whose entries are not bound yet. They are written
        /// back on every save, so binding one entry (which saves) doesn't wipe the others.</summary>
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        private bool reloading;

        /// <summary>The full path of the .cfg file.</summary>
        public string ConfigFilePath { get; }

        /// <summary>Whether setting an entry's value writes the file at once (on by default).</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Binds an entry with a plain description and no value check.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Returns the entry for section and key, creating it with defaultValue, or with
        /// the value already in the file (a player's edit) when there is one, and saves.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            // Binding again (the mod rebinds everything on a second call) hands back the same entry.
            if (entries.TryGetValue(definition, out ConfigEntryBase bound))
            {
                return bound as ConfigEntry<T>
                    ?? throw new InvalidOperationException($"{definition} is already bound as {bound.SettingType.Name}.");
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? ConfigDescription.Empty);
            // Read before the entry is listed, so taking the file's value doesn't save on its own.
            if (orphans.Remove(definition, out string text)) entry.SetSerializedValue(text);
            entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, the rest are kept for
        /// later binds.</summary>
        public void Reload()
        {
            reloading = true;
            try
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string value = line.Substring(equals + 1).Trim();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else orphans[definition] = value;
                }
            }
            finally
            {
                reloading = false;
            }
        }

        /// <summary>Writes every entry (with its description, type, default and allowed values)
        /// and every value not bound yet, section by section.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                text.AppendLine($"## Plugin GUID: {owner.GUID}").AppendLine();
            }
            var all = entries.Select(e => (Definition: e.Key, Entry: e.Value, Value: e.Value.GetSerializedValue()))
                .Concat(orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
            foreach (var section in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]");
                foreach (var (definition, entry, value) in section)
                {
                    text.AppendLine();
                    entry?.WriteDescription(text);
                    text.AppendLine($"{definition.Key} = {value}");
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>Called by an entry whose value changed in code: saves unless the change came
        /// from reading the file.</summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && !reloading && entries.ContainsKey(entry.Definition)) Save();
        }
    }

    /// <summary>Where a setting lives: its section and key.</summary>
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>What a setting is for: the text written above it, the values it accepts, and
    /// tags for other tools (such as the admin-only mark).</summary>
    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        /// <summary>No text, no value check, no tags.</summary>
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
}
