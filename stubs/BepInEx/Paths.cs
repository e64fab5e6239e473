// Stand-in for BepInEx (the mod loader): where its folders are. Plain code so the plugin can run without the loader.
namespace BepInEx
{
    // Chainloader.Start sets these from the game folder it is given; they are null before that.
    public static class Paths
    {
        // <game folder>/BepInEx
        public static string BepInExRootPath { get; internal set; }

        // <game folder>/BepInEx/config
        public static string ConfigPath { get; internal set; }

        // <game folder>/BepInEx/plugins
        public static string PluginPath { get; internal set; }
    }
}
