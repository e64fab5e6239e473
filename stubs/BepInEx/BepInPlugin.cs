// Stand-in for BepInEx (the mod loader): the attribute that marks a plugin class. Plain code so the plugin can run without the loader.
using System;

namespace BepInEx
{
    // The loader looks for this attribute to know which classes are plugins and what they are called.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        // The version is taken so the plugin's attribute keeps the real loader's three arguments;
        // nothing here reads it, so it isn't kept.
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        // The unique id: it names the plugin's settings file and its GameObject.
        public string GUID { get; }

        // The readable name: the plugin's log lines carry it.
        public string Name { get; }
    }
}
