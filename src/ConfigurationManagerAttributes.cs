using System;
using BepInEx.Configuration;

/// <summary>
/// What the settings menu (the loader's ConfigurationManager, F1) reads from a setting's Tags: its
/// place in its section, whether it hides behind "show advanced", and a drawer of its own for the
/// buttons. The menu looks these fields up by name, so the names stay as they are.
/// </summary>
internal class ConfigurationManagerAttributes
{
    public int? Order;
    public bool? IsAdvanced;
    public bool? HideDefaultButton;
    public Action<ConfigEntryBase> CustomDrawer;
}
