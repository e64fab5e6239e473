// Stand-in for BepInEx (the mod loader): the part that finds and starts the plugins. Plain code so the plugin can run without the loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Every plugin started so far, by GUID.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The plugin whose component is being created right now; BaseUnityPlugin's constructor takes it.
        internal static PluginInfo BeingLoaded;

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Lays out the BepInEx folders under the game folder and starts every plugin found in the plugins folder.
        public static void Start(string gameRoot)
        {
            string root = Path.GetFullPath(gameRoot);
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);

            // Sorted so that plugins always start in the same order.
            var dlls = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)
                .OrderBy(p => p, StringComparer.Ordinal)
                .ToList();
            foreach (string dll in dlls)
            {
                foreach (Type type in FindPluginTypes(dll))
                {
                    StartPlugin(type, dll);
                }
            }
        }

        private static IEnumerable<Type> FindPluginTypes(string dll)
        {
            return Assembly.LoadFrom(dll).GetExportedTypes().Where(t => !t.IsAbstract
                && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<BepInPlugin>() != null);
        }

        private static void StartPlugin(Type type, string dll)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo
            {
                Metadata = metadata,
                Location = dll,
                Logger = new ManualLogSource(metadata.Name),
                Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true),
            };

            var go = new UnityEngine.GameObject(metadata.GUID);
            BeingLoaded = info;
            try
            {
                var component = go.AddComponent(type) as BaseUnityPlugin;
                // The constructor normally records the instance already; this covers a component made some other way.
                if (info.Instance == null)
                {
                    info.Instance = component;
                }
            }
            catch (Exception e)
            {
                // Like the real loader, a plugin whose Awake fails stays loaded as far as it got.
                Exception cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Log.LogError("Error while starting " + metadata.Name + ": " + cause);
            }
            finally
            {
                BeingLoaded = null;
            }
            PluginInfos[metadata.GUID] = info;
        }
    }
}
