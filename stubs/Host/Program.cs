// Stand-in for the game's executable, the loader's start-up and the loader's settings menu: it lays
// out a game folder, builds the placeholder world, loads the plugins from BepInEx/plugins as the
// loader does, then runs frames and plays the game's part from typed lines (see README.md).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        private static float _waitUntil;

        public static int Main(string[] args)
        {
            string dir = "run", name = "Tester";
            float speed = 1f;
            int server = 0, connect = 0;
            bool dedicated = false, plugins = true;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--dir": dir = args[++i]; break;
                    case "--name": name = args[++i]; break;
                    case "--speed": speed = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
                    case "--server": server = int.Parse(args[++i]); break;
                    case "--connect": connect = int.Parse(args[++i]); break;
                    case "--dedicated": dedicated = true; break;
                    case "--no-plugin": plugins = false; break;
                    default:
                        System.Console.Error.WriteLine("usage: Host [--dir DIR] [--name NAME] [--speed K] [--server PORT [--dedicated] | --connect PORT] [--no-plugin]");
                        return 2;
                }
            }

            // The plugin is laid into the plugins folder fresh on every start, as installing it would.
            var pluginDir = Path.Combine(dir, "BepInEx", "plugins");
            Directory.CreateDirectory(pluginDir);
            var dll = Path.Combine(AppContext.BaseDirectory, "FulingHeckler.dll");
            if (plugins) File.Copy(dll, Path.Combine(pluginDir, "FulingHeckler.dll"), true);

            World.Build(name, dedicated, server, connect);
            if (plugins) Chainloader.Start(Path.GetFullPath(dir));

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            // Frames run at K times real time; a wait lets game time pass before the next line.
            var clock = Stopwatch.StartNew();
            while (true)
            {
                Engine.RunFrame();
                double ahead = Time.time / speed - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
                if (Time.time >= _waitUntil)
                {
                    if (lines.TryTake(out var line)) Run(line.Trim());
                    else if (lines.IsCompleted) break;
                }
            }

            // The end: the loader's objects go, so each plugin's OnDestroy runs, then the game closes.
            foreach (var info in Chainloader.PluginInfos.Values) UnityEngine.Object.Destroy(info.Instance.gameObject);
            Engine.RunFrame();
            // What a plugin leaves patched after unloading stays in the game, so the loader says.
            System.Console.WriteLine($"[host] plugins unloaded; methods still patched: {HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Count > 0)}");
            if (ZNet.instance != null) UnityEngine.Object.DestroyImmediate(ZNet.instance.gameObject);
            return 0;
        }

        private static void Run(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            System.Console.WriteLine("> " + line);
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(words[0].Length).Trim();
            try
            {
                switch (words[0])
                {
                    case "wait": _waitUntil = Time.time + F(words[1]); break;
                    case "die": World.Die(words[1], words.Length > 2 ? words[2] : null); break;
                    case "goto": World.Goto(F(words[1]), F(words[2])); break;
                    case "face": World.Face(F(words[1])); break;
                    case "emote": World.Emote(rest); break;
                    case "night": World.SetNight(words[1] == "on"); break;
                    case "fire": World.Fire(F(words[1]), F(words[2])); break;
                    case "chair": World.Chair(F(words[1]), F(words[2])); break;
                    case "coins": World.Coins(int.Parse(words[1])); break;
                    case "inventory": World.Inventory(); break;
                    case "language": World.Language(rest); break;
                    case "menu": Menu.Press(rest); break;
                    case "set": Menu.Set(rest); break;
                    default:
                        if (global::Console.instance != null) global::Console.instance.TryRunCommand(line);
                        break;
                }
            }
            catch (Exception e)
            {
                // A bad line, or a button that throws, is reported and the game goes on, as the menu's would.
                System.Console.WriteLine($"[host] '{line}' failed: {e.GetType().Name}: {e.Message}");
            }
        }

        private static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Stand-in for the loader's settings menu (ConfigurationManager, F1): it finds a setting by
    /// "section/key", draws a button's own drawer with the button pressed, or sets a value as the
    /// menu's field would.
    /// </summary>
    internal static class Menu
    {
        public static void Press(string path)
        {
            var entry = Find(path, out _);
            if (entry == null) return;
            // The menu reads the drawer from the setting's tags by its field name, whatever class carries it.
            var drawer = entry.Description.Tags
                .Select(t => t.GetType().GetField("CustomDrawer")?.GetValue(t))
                .OfType<Action<ConfigEntryBase>>().FirstOrDefault();
            if (drawer == null) { System.Console.WriteLine($"[menu] '{path}' has no button."); return; }
            GUILayout.Pressing = true;
            try { drawer(entry); }
            finally { GUILayout.Pressing = false; }
        }

        public static void Set(string text)
        {
            var entry = Find(text, out string value);
            if (entry == null) return;
            entry.SetSerializedValue(value);
            System.Console.WriteLine($"[menu] {entry.Definition.Section}/{entry.Definition.Key} = {entry.GetSerializedValue()}");
        }

        /// <summary>
        /// "section/key", maybe followed by a value. Keys hold spaces, so the longest key of the
        /// section that the text starts with is the one meant.
        /// </summary>
        private static ConfigEntryBase Find(string text, out string value)
        {
            value = null;
            int slash = text.IndexOf('/');
            if (slash > 0)
            {
                string section = text.Substring(0, slash), rest = text.Substring(slash + 1);
                foreach (var info in Chainloader.PluginInfos.Values)
                {
                    var config = info.Instance.Config;
                    var match = config.Keys.Where(d => d.Section == section && (rest == d.Key || rest.StartsWith(d.Key + " ")))
                        .OrderByDescending(d => d.Key.Length).FirstOrDefault();
                    if (match == null) continue;
                    value = rest.Substring(match.Key.Length).Trim();
                    return config[match];
                }
            }
            System.Console.WriteLine($"[menu] no setting '{text}'.");
            return null;
        }
    }
}
