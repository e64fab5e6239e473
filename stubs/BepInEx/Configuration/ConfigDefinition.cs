// Stand-in for BepInEx (the mod loader): the name of one setting in the settings file. Plain code so the plugin can run without the loader.
using System;

namespace BepInEx.Configuration
{
    // Two definitions with the same section and key name the same setting, so they compare equal and can be
    // used as dictionary keys.
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other is not null
                && string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key));
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }
}
