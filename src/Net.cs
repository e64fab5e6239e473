using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using Melvorio.Shared;

namespace FulingHeckler;

/// <summary>
/// Shares a goblin look between a server and the clients that run the mod. The server keeps the set
/// of mod peers; each client says hello once and then takes whatever look the server sends back.
/// </summary>
internal class Net : MonoBehaviour
{
    private const int Protocol = 2; // what the extra details mean; bump to refuse anyone on a different protocol

    private const string RpcHello = "FulingHeckler_Hello"; // client -> server: "I have the mod (protocol N)"
    private const string RpcLook = "FulingHeckler_Look";   // server -> client: the goblin's look, or "stay your own"
    public static Net Instance;

    public static bool ServerHasMod { get; private set; }   // the server (or listen host) runs Fuling Heckler v1.0.0
    public static bool ServerShares { get; private set; }   // ...and it is sharing its look
    public static bool ServerCompatible { get; private set; }
    public static long ServerId { get; private set; }

    private static bool _registered;
    private static bool _helloSent;
    private static bool _reportedNoReply;
    private static float _helloAt;
    private static object _registeredOn;

    // ---- server side: who has the mod, and when one of them changes the look ----
    static float _prunedAt = -99f;
    static readonly HashSet<long> _modPeers = new();
    /// <summary>
    /// Both accessors prune first, so callers only see peers that are still connected, as of at
    /// most two seconds ago.
    /// </summary>
    public static IEnumerable<long> ModPeers { get { Prune(); return _modPeers; } }
    public static int ModPeerCount { get { Prune(); return _modPeers.Count; } }
    static void Prune()
    {
        // Pruning runs at most once every two seconds, so reading the count every frame doesn't
        // rebuild the peer list every frame.
        if (Time.time - _prunedAt < 2f) return;
        _prunedAt = Time.time;
        try
        {
            var peers = ZNet.instance != null ? ZNet.instance.GetPeers() : null;
            if (peers == null) return;
            var live = new HashSet<long>();
            foreach (var p in peers) if (p != null) live.Add(p.m_uid);
            // A peer that left without saying goodbye drops out here. Without this, the broadcast
            // would keep sending to ids that are gone.
            _modPeers.RemoveWhere(id => !live.Contains(id));
        }
        catch { /* transient; keep the set as it is */ }
    }
    float _broadcastAt = -1f;

    void Awake() => Instance = this;

    // Take the mod's messages off the dispatch table, so a reload can wire them up again.
    internal static void Unregister()
    {
        try
        {
            if (ZRoutedRpc.instance == null) return;
            // Entries are keyed by the stable hash of the message name, so removing them needs the
            // same hash that registering used.
            var dict = AccessTools.Field(typeof(ZRoutedRpc), "m_functions")?.GetValue(ZRoutedRpc.instance) as System.Collections.IDictionary;
            if (dict == null) return;
            // The visit message is registered by Visits but is unhooked here too, so one reload
            // clears all three names.
            foreach (var name in new[] { RpcHello, RpcLook, Visits.RpcVisit })
                dict.Remove(name.GetStableHashCode());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Server sync: couldn't let go of its messages ({e.Message}); rejoin the world after a reload.");
        }
        // Forgetting the dispatcher lets the next OnGameStart register again even if the game
        // reuses the same instance.
        _registeredOn = null;
    }

    // Whatever the build, somewhere in the game's start-up there is a moment when the network API exists but the player does not:
    // that is when the dispatch table can be wired up. Try a few likely places rather than depending on one.
    public static void Patch(Harmony harmony)
    {
        try
        {
            var awake = AccessTools.Method(typeof(ZNet), "Awake");
            var gameStart = AccessTools.Method(typeof(Game), "Start");
            // Both hooks lead to OnGameStart. Whichever runs first wires the table, and the
            // _registeredOn check turns the second into a no-op.
            if (awake != null)
                harmony.Patch(awake,
                    postfix: new HarmonyMethod(typeof(Net), nameof(OnGameStart)));
            if (gameStart != null)
                harmony.Patch(gameStart,
                    prefix: new HarmonyMethod(typeof(Net), nameof(OnGameStart)));
            if (awake == null && gameStart == null)
            {
                Plugin.Log.LogWarning("Server sync: couldn't find the game's start-up; he stays single-player.");
                return;
            }
            var watch = new HashSet<ConfigEntryBase>(Plugin.LookSettings());
            watch.Add(Plugin.ShareLook);
            // Only look settings and the share switch trigger a re-send. Other config changes are
            // ignored.
            Plugin.Instance.Config.SettingChanged += (_, e) => { if (e != null && watch.Contains(e.ChangedSetting)) Instance?.OnLocalLookChanged(); };
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Server sync: couldn't hook in ({e.Message}); he stays single-player.");
        }
    }

    internal static void OnGameStart()
    {
        if (ZRoutedRpc.instance == null) return;
        // A new world brings a new dispatcher, so every per-world flag below is reset before
        // registering on it.
        if (_registeredOn == ZRoutedRpc.instance) return; // this world's dispatcher is already wired
        _registeredOn = ZRoutedRpc.instance;
        Look.Server = null;
        ServerHasMod = false;
        ServerShares = false;
        ServerCompatible = false;
        ServerId = 0;
        _helloSent = false;
        _reportedNoReply = false;
        _modPeers.Clear();
        _registered = false;
        try
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcHello, OnHello);
            ZRoutedRpc.instance.Register<ZPackage>(RpcLook, OnLook);
            // This is set only after both registrations succeed, so Update stays idle if either
            // one throws.
            _registered = true;
            Visits.Register();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Server sync: couldn't set up ({e.Message}); he stays single-player.");
        }
    }

    static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    void Update()
    {
        if (!_registered || ZNet.instance == null || ZRoutedRpc.instance == null) return;

        if (IsServer)
        {
            // The broadcast waits for the debounce deadline. Resetting it to -1 means each settled
            // change sends exactly once.
            if (_broadcastAt > 0f && Time.time >= _broadcastAt)
            {
                _broadcastAt = -1f;
                BroadcastLook();
            }
            return;
        }
        // The hello waits for a local player, so it goes out once the client is actually in the
        // world.
        if (!_helloSent && Player.m_localPlayer != null)
        {
            _helloSent = true;
            _helloAt = Time.time;
            try
            {
                var pkg = new ZPackage();
                pkg.Write(Protocol);
                pkg.Write(Plugin.Version);
                // The hello is sent to everybody, but OnHello acts only where IsServer holds, so
                // only the server answers.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcHello, pkg);
                Plugin.DebugLog("Server sync: said hello to the server.");
            }
            catch (Exception e)
            {
                // A failed send is marked as already reported, so the 15-second "no mod" notice
                // doesn't follow a warning that has already been logged.
                _reportedNoReply = true;
                Plugin.Log.LogWarning($"Server sync: couldn't reach the server ({e.Message}). Using your own goblin.");
            }
        }
        // No reply after a while (older version, no mod, or the message got lost): say so once, then carry on own-look.
        if (_helloSent && !ServerHasMod && !_reportedNoReply && Time.time - _helloAt > 15f)
        {
            _reportedNoReply = true;
            Plugin.Log.LogInfo("Server sync: this server doesn't have Fuling Heckler. Your goblin, your settings, only you see him.");
        }
    }

    // ---- server side ----
    static void OnHello(long sender, ZPackage pkg)
    {
        if (!IsServer) return;
        try
        {
            int proto = pkg.ReadInt();
            string ver = pkg.ReadString();
            // A peer on another protocol still gets a reply but never joins the broadcast set. The
            // reply tells it which protocol the server uses.
            if (proto == Protocol) _modPeers.Add(sender);
            Plugin.Log.LogInfo($"Server sync: a player with Fuling Heckler {ver} joined{(ver != Plugin.Version ? $" (server has {Plugin.Version})" : "")}.");
            SendLook(sender);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Server sync: odd hello from a player ({e.Message}).");
        }
    }

    static void SendLook(long target)
    {
        var pkg = new ZPackage();
        pkg.Write(Protocol);
        pkg.Write(Plugin.Version);
        bool share = Plugin.ShareLook.Value;
        pkg.Write(share);
        // The look follows only when sharing is on. The reader takes the bool first and reads a
        // look only if it is true, so the field order here must match OnLook.
        if (share) SharedLook.FromConfig().WriteTo(pkg);
        ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcLook, pkg);
    }

    void OnLocalLookChanged()
    {
        if (!_registered || !IsServer || ZRoutedRpc.instance == null) return;
        if (ModPeerCount == 0) return;
        // Each change pushes the deadline one second out, so the broadcast goes out one second
        // after the last change.
        _broadcastAt = Time.time + 1f; // a slider drag fires a lot of changes; give it a moment to settle, then one message each
    }

    void BroadcastLook()
    {
        foreach (var id in ModPeers)
        {
            try { SendLook(id); }
            catch (Exception e) { Plugin.Log.LogWarning($"Server sync: couldn't update a player ({e.Message})."); }
        }
        Plugin.DebugLog($"Server sync: sent the new look to {ModPeerCount} player(s).");
    }

    // ---- client side ----
    static void OnLook(long sender, ZPackage pkg)
    {
        if (IsServer) return; // a listen host is the server; nothing to import
        var server = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
        // When no server peer is known, the sender check is skipped.
        if (server != null && sender != server.m_uid) return; // only the server gets to say what we look like

        try
        {
            int proto = pkg.ReadInt();
            string ver = pkg.ReadString();
            // ServerHasMod doubles as the "already told the user" flag, so each message below
            // appears once per world.
            bool firstTime = !ServerHasMod;
            ServerHasMod = true;
            ServerId = sender;
            if (proto != Protocol)
            {
                // Know the server has the mod but understand none of it: stay own-look, and say so, once, plainly.
                if (firstTime) Warn($"The server has Fuling Heckler {ver} and you have {Plugin.Version}. Update to match to get the server's goblin; until then you get your own.",
                    Translations.T("fulingheckler_update", ver, Plugin.Version));
                return;
            }
            if (firstTime && ver != Plugin.Version)
                Plugin.Log.LogInfo($"Server sync: server has {ver}, you have {Plugin.Version}. Compatible, but updating is a good idea.");
            ServerCompatible = true;

            bool share = pkg.ReadBool();
            ServerShares = share;
            // Turning sharing off clears Look.Server, so the client falls back to its own look.
            Look.Server = share ? SharedLook.ReadFrom(pkg) : null;
            if (!share)
            {
                if (firstTime) Plugin.Log.LogInfo("Server sync: the server has the mod but doesn't share its look. Using your own goblin.");
            }
            else
            {
                Plugin.Log.LogInfo($"Server sync: {(firstTime ? $"using the server's goblin ('{Look.Server.Name}'). Your own look settings are kept for other worlds." : $"the server updated its goblin ('{Look.Server.Name}').")}");
            }
        }
        catch (Exception e)
        {
            // A package that can't be parsed drops any server look rather than keeping a half-read
            // one.
            Look.Server = null;
            Plugin.Log.LogWarning($"Server sync: couldn't read the server's goblin ({e.Message}). Using your own.");
        }
    }

    static void Warn(string msg, string onScreen)
    {
        Plugin.Log.LogWarning($"Server sync: {msg}");
        try { Delivery.ShowPlainText("Fuling Heckler: " + onScreen); } catch { /* UI not available yet; the log has it */ }
    }
}
