// Stand-in for BepInEx (the mod loader): the base class of every plugin. Plain code so the plugin can run without the loader.
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // AddComponent constructs the component and runs its Awake at once, so there is no moment in between
        // for the loader to fill these in. Instead the loader puts the PluginInfo it is loading in a static
        // slot just before AddComponent, and this constructor takes it from there (once, so no other plugin
        // object can pick it up by mistake). A plugin made any other way gets nulls here.
        protected BaseUnityPlugin()
        {
            var info = Chainloader.BeingLoaded;
            if (info == null)
            {
                return;
            }
            Chainloader.BeingLoaded = null;
            Info = info;
            Logger = info.Logger;
            Config = info.Config;
            // Set here rather than after AddComponent, so the loader knows the instance even if Awake throws.
            info.Instance = this;
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }

        public PluginInfo Info { get; }
    }
}
