using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Melvorio.Shared
{
    /// JSON translations: translations/<Language>.json files embedded in the mod's DLL (English.json and any number
    /// of other languages); use T("key") wherever text is shown. Whenever the game's language changes the texts are
    /// pushed into the game's own Localization table.
    ///
    /// A file with the same name kept under BepInEx/config/translations/<this mod's GUID>/ is read after the shipped
    /// one, so its entries win, and it needn't be a full file. It's re-read whenever the language changes and once
    /// at startup. T() looks the key up in the game's table, falling back to the English text, then the key itself.
    ///   BepInEx/config/translations/<GUID>/English.json, <Language>.json
    internal static class Translations
    {
        /// Language names, as the game spells them
        public static readonly string[] Shipped = { "English", "Russian", "German", "Chinese", "Portuguese_Brazilian", "Spanish", "French", "Polish", "Turkish" };
        /// <summary>
        /// Language names match regardless of case, so "german.json" still pairs with "German".
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static string _overrideDir;
        private static Dictionary<string, string> _english = new Dictionary<string, string>();
        private static bool _hooked;
        /// <summary>
        /// Null when the game has no such method; Apply then does nothing at all.
        /// </summary>
        private static readonly MethodInfo AddWord = AccessTools.Method(typeof(Localization), "AddWord");
        private static readonly FieldInfo Cache = AccessTools.Field(typeof(Localization), "m_cache");

        public static void Load(BaseUnityPlugin plugin)
        {
            Languages.Clear();
            var asm = plugin.GetType().Assembly;
            foreach (var resource in asm.GetManifestResourceNames())
            {
                // Only resources named "translations/<Language>.json" count. Example:
                // "translations/German.json" is stored as "German".
                if (!resource.StartsWith("translations/") || !resource.EndsWith(".json")) continue;
                using (var r = new StreamReader(asm.GetManifestResourceStream(resource))) Languages[Path.GetFileNameWithoutExtension(resource.Substring("translations/".Length))] = Parse(r.ReadToEnd());
            }
            // Without an English file this stays empty, and T falls back to the key itself.
            _english = Languages.TryGetValue("English", out var e) ? e : new Dictionary<string, string>();
            _overrideDir = Path.Combine(Paths.ConfigPath, "translations", plugin.Info.Metadata.GUID);
            // Load can run again without adding a second handler.
            if (!_hooked) { Localization.OnLanguageChange += Apply; _hooked = true; }
            Apply();
        }

        public static void Unload()
        {
            if (!_hooked) return;
            Localization.OnLanguageChange -= Apply;
            _hooked = false;
        }

        public static string T(string key, params object[] args)
        {
            var s = Localization.instance != null ? Localization.instance.Localize("$" + key) : null;
            // The game's table answers "[key]" for a word it doesn't know; that counts as missing
            // here.
            if (string.IsNullOrEmpty(s) || s == "[" + key + "]") s = _english.TryGetValue(key, out var e) ? e : key;
            if (args == null || args.Length == 0) return s;
            try { return string.Format(s, args); }
            catch (FormatException)
            {
                // A translated line that doesn't fit its arguments shows the English line instead of an exception
                // every time it's printed.
                return _english.TryGetValue(key, out var en) ? SafeFormat(en, args) : s;
            }
        }
        private static string SafeFormat(string text, object[] args)
        {
            try { return string.Format(text, args); }
            catch (FormatException) { return text; }
        }

        /// Called when the game changes its language, and once from Load: the shipped English, the shipped text for
        /// the selected language and the player's own file for it are layered in that order and pushed into the
        /// game's table, then the game's cache is flushed.
        private static void Apply()
        {
            var loc = Localization.instance;
            if (loc == null || AddWord == null) return;
            var language = loc.GetSelectedLanguage();

            // English goes in first, so a key the selected language lacks still shows in English.
            var table = new Dictionary<string, string>(_english);
            if (Languages.TryGetValue(language, out var lang)) foreach (var kv in lang) table[kv.Key] = kv.Value;
            try
            {
                // The player's own file overrides the shipped text key by key, so one line can be changed while
                // every other line stays as this release shipped it.
                var overridePath = Path.Combine(_overrideDir, language + ".json");
                // A missing file is simply skipped. An unreadable one is logged and the shipped
                // text stays.
                if (File.Exists(overridePath))
                    foreach (var kv in Parse(File.ReadAllText(overridePath))) table[kv.Key] = kv.Value;
            }
            catch (Exception e) { Debug.LogWarning("Translations: couldn't read the player's " + language + " file: " + e.Message); }

            // Every key is pushed again on each language change.
            foreach (var kv in table) AddWord.Invoke(loc, new object[] { kv.Key, kv.Value });
            // m_cache remembers the line a word generated when it's last used, so nothing that's already been shown
            // would come out in the new words until it happened to roll the cache over
            Cache?.GetValue(loc)?.GetType().GetMethod("EvictAll")?.Invoke(Cache.GetValue(loc), null);
        }

        private static Dictionary<string, string> Parse(string json)
        {
            var d = new Dictionary<string, string>();
            // Only "key": "text" string pairs are picked up; numbers, arrays and nesting are
            // ignored. A repeated key keeps its last value.
            foreach (Match m in Regex.Matches(json, "\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                d[Unescape(m.Groups[1].Value)] = Unescape(m.Groups[2].Value);
            return d;
        }

        private static string Unescape(string s) => Regex.Replace(s, "\\\\(u[0-9a-fA-F]{4}|.)", m =>
        {
            var token = m.Groups[1].Value;
            switch (token[0])
            {
                case 'n': return "\n";
                case 't': return "\t";
                // Only n, t and four-digit u escapes are translated; any other escaped character
                // comes out as itself, so \" gives a quote.
                case 'u': return ((char)Convert.ToInt32(token.Substring(1), 16)).ToString();
                default: return token;
            }
        });
    }
}
