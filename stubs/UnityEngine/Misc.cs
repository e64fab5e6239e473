// Stand-in for the Unity engine (UnityEngine): the immediate-mode GUI buttons the settings menu
// draws, Application.OpenURL and the Debug log. Plain code so the plugin can run without Unity.
using System;

namespace UnityEngine
{
    public static class GUILayout
    {
        // Nothing is drawn or clicked here: the host's menu stand-in sets this while it draws the
        // entry whose button it presses, so that entry's Button call reports the press.
        public static bool Pressing;

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return Pressing;
        }

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption();
        }
    }

    // A layout hint; with no layout to do, it carries nothing.
    public class GUILayoutOption
    {
    }

    public static class Application
    {
        // No browser or file manager to open: the request is printed instead.
        public static void OpenURL(string url)
        {
            Console.Out.WriteLine("[open] " + url);
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.Out.WriteLine("[Warning: Unity Log] " + message);
        }
    }
}
