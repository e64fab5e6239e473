// Stand-in for BepInEx (the mod loader): the text, limits and menu tags of one setting. Plain code so the plugin can run without the loader.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        // Written above the setting in the file as "## " comment lines.
        public string Description { get; }

        // Null when any value of the type is allowed.
        public AcceptableValueBase AcceptableValues { get; }

        // Extra objects for the settings menu to read; never null so callers can loop over it directly.
        public object[] Tags { get; }
    }
}
