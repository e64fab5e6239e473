// Stand-in for BepInEx (the mod loader): one bound setting, seen without its type. Plain code so the plugin can run without the loader.
using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public abstract object BoxedValue { get; set; }

        // The value as it is written in the settings file. The plugin patches it, so it is never
        // inlined where Harmony's patch would be missed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSerializedValue()
        {
            return ValueText.Write(BoxedValue);
        }

        // Sets the value from the file's text, as a normal change (events, save).
        public void SetSerializedValue(string value)
        {
            if (TryRead(value, out object read))
            {
                BoxedValue = read;
            }
        }

        // Used by Bind for the value saved in the file: that is the setting's starting value, not a change,
        // so no events are raised and nothing is saved.
        internal void LoadSerializedValue(string value)
        {
            if (TryRead(value, out object read))
            {
                SetQuietly(read);
            }
        }

        internal abstract void SetQuietly(object value);

        // Text that doesn't fit the setting's type is ignored, not fatal, since people edit the file by hand.
        private bool TryRead(string text, out object value)
        {
            if (ValueText.TryRead(text, SettingType, out value))
            {
                return true;
            }
            Log.LogWarning("Setting " + Definition + ": \"" + text + "\" is not a valid " + SettingType.Name
                + ", so it keeps " + GetSerializedValue() + ".");
            return false;
        }
    }
}
