// Stand-in for the game's own assembly: what it shows the player (chat, speech bubbles, the
// message corner), its console and its word table. Each prints one plain line instead of drawing.
// Plain code so the plugin can run without the game.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Talker
{
    public enum Type { Normal }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    // How long the chat window has been left alone; it fades once this runs up.
    private float m_hideTimer;

    private void Awake() => instance = this;

    private void Update() => m_hideTimer += Time.deltaTime;

    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        m_hideTimer = 0f;
        System.Console.WriteLine($"[chat] {user}: {text}");
    }

    /// <summary>A speech bubble over an NPC's head.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        System.Console.WriteLine($"[bubble] {topic}: {text}");
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, object icon = null, bool showSameMessage = false, bool important = false)
    {
        System.Console.WriteLine($"[hud {type}] {text}");
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    /// <summary>Making a command is what registers it, under its lowercased name.</summary>
    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void Run(ConsoleEventArgs args) => m_action(args);
    }

    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public void AddString(string text) => System.Console.WriteLine($"[console] {text}");

    /// <summary>A typed line: its first word names the command, and every word goes to it.</summary>
    public void TryRunCommand(string line)
    {
        var args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
        {
            AddString($"Unknown command '{args[0]}'.");
            return;
        }
        try { command.Run(new ConsoleEventArgs { Args = args, Context = this }); }
        catch (Exception e) { AddString($"'{args[0]}' failed: {e.Message}"); }
    }
}

public class Console : Terminal
{
    public static Console instance;

    private bool m_cheat;

    private void Awake()
    {
        instance = this;
        new ConsoleCommand("devcommands", "Turns the game's cheats on or off.", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public bool IsCheatsEnabled() => m_cheat;
}

/// <summary>
/// The word table of the selected language. A text's $words are swapped for their entries; a word
/// the table doesn't know comes out as [word].
/// </summary>
public class Localization
{
    public static Localization instance;

    public static event Action OnLanguageChange;

    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;

    /// <summary>A new language starts from an empty table; whoever has words adds them again.</summary>
    public void SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        OnLanguageChange?.Invoke();
    }

    private void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([\w]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : "[" + m.Groups[1].Value + "]");
}
