// Stand-in for BepInEx (the mod loader): what the loader knows about one loaded plugin. Plain code so the plugin can run without the loader.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        // The full path of the DLL the plugin came from.
        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        // The loader makes these before the plugin exists; BaseUnityPlugin's constructor takes them from here.
        internal ManualLogSource Logger;
        internal ConfigFile Config;
    }
}
