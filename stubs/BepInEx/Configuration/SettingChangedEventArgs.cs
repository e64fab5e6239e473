// Stand-in for BepInEx (the mod loader): what the settings file's SettingChanged event says. Plain code so the plugin can run without the loader.
using System;

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        // The setting whose value just changed.
        public ConfigEntryBase ChangedSetting { get; }
    }
}
