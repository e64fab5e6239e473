using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HeaveHo.Shared
{
    /// <summary>
    /// Settings and texts that a server running the mod imposes on its clients. Offline, or where
    /// this game is the server, the local values are in force. A client asks its server once; a
    /// server with the mod answers with its values and texts, and sends them again whenever they
    /// change. The client puts them in force without writing them into its own settings file, and
    /// gets its own back when it leaves the server or the mod unloads.
    /// </summary>
    internal class ServerSettings : IDisposable
    {
        /// <summary>What is known of the server this game is connected to.</summary>
        public enum ServerMod { Offline, Checking, HasMod, NoMod }

        private const int Ask = 0;
        private const int Values = 1;
        /// <summary>
        /// A server that hasn't answered by then doesn't run the mod, or runs a version that
        /// doesn't know the question.
        /// </summary>
        private const float AnswerWait = 10f;

        private readonly string _rpc;
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, (Func<string> Get, Action<string> Use)> _texts = new Dictionary<string, (Func<string>, Action<string>)>();

        // Client side: the player's own values while the server's are in force, and the server's texts.
        private readonly Dictionary<ConfigEntryBase, string> _own = new Dictionary<ConfigEntryBase, string>();
        private readonly Dictionary<string, string> _serverTexts = new Dictionary<string, string>();
        // Server side: the clients that asked, so a change reaches each of them.
        private readonly HashSet<long> _listeners = new HashSet<long>();
        // Every live instance, for the patch below that keeps the server's values out of the file.
        private static readonly List<ServerSettings> Live = new List<ServerSettings>();

        private object _registeredOn;
        private float _askedAt;

        public ServerMod Server { get; private set; } = ServerMod.Offline;

        public ServerSettings(string guid, ConfigFile config, ManualLogSource log)
        {
            _rpc = guid + ".ServerSettings";
            _config = config;
            _log = log;
            Live.Add(this);
        }

        /// <summary>Marks an entry as the server's to decide, and hands the same entry back.</summary>
        public ConfigEntry<T> Add<T>(ConfigEntry<T> entry)
        {
            _entries.Add(entry);
            // Only a server passes its own changes on; a client's entry changes when the server's
            // values arrive, and those must not echo back.
            entry.SettingChanged += (_, _) => { if (IsServer) SendToListeners(); };
            return entry;
        }

        /// <summary>
        /// A named text the server imposes. use() is called at once with the copy in force, and
        /// again whenever that copy changes.
        /// </summary>
        public void AddText(string key, Func<string> get, Action<string> use)
        {
            _texts[key] = (get, use);
            use(_serverTexts.TryGetValue(key, out var text) ? text : get());
        }

        /// <summary>The local copy of a text changed: it is used unless the server's is in force.</summary>
        public void TextChanged(string key)
        {
            if (!_texts.TryGetValue(key, out var text)) return;
            if (!_serverTexts.ContainsKey(key)) text.Use(text.Get());
            if (IsServer) SendToListeners();
        }

        public bool TextFromServer(string key) => _serverTexts.ContainsKey(key);

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        public void Update()
        {
            // Leaving the world, or joining another, ends whatever the last server imposed.
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                if (_registeredOn != null) Leave();
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                if (_registeredOn != null) Leave();
                _registeredOn = ZRoutedRpc.instance;
                ZRoutedRpc.instance.Register<ZPackage>(_rpc, OnMessage);
                if (!IsServer) Server = ServerMod.Checking;
            }
            if (Server != ServerMod.Checking) return;

            // The question goes out once the server is known, and waits a while for an answer.
            var server = ZNet.instance.GetServerPeer();
            if (_askedAt <= 0f && server != null)
            {
                _askedAt = Time.time;
                var pkg = new ZPackage();
                pkg.Write(Ask);
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, _rpc, pkg);
            }
            else if (_askedAt > 0f && Time.time - _askedAt > AnswerWait)
            {
                Server = ServerMod.NoMod;
                _log.LogInfo("Server settings: the server didn't answer, so your own settings stay in force.");
            }
        }

        private void OnMessage(long sender, ZPackage pkg)
        {
            try
            {
                int kind = pkg.ReadInt();
                if (kind == Ask)
                {
                    if (!IsServer) return;
                    _listeners.Add(sender);
                    Send(sender);
                    return;
                }
                var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                // Only the server gets to say what is in force.
                if (IsServer || server == null || sender != server.m_uid) return;
                Receive(pkg);
            }
            catch (Exception e)
            {
                _log.LogWarning($"Server settings: couldn't read a message ({e.Message}).");
            }
        }

        private ZPackage Payload()
        {
            var pkg = new ZPackage();
            pkg.Write(Values);
            pkg.Write(_entries.Count);
            foreach (var entry in _entries)
            {
                pkg.Write(entry.Definition.Section);
                pkg.Write(entry.Definition.Key);
                pkg.Write(entry.GetSerializedValue());
            }
            pkg.Write(_texts.Count);
            foreach (var kv in _texts)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value.Get() ?? "");
            }
            return pkg;
        }

        private void Send(long target) => ZRoutedRpc.instance.InvokeRoutedRPC(target, _rpc, Payload());

        private void SendToListeners()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            // Clients that have left since they asked are dropped rather than sent to.
            var live = new HashSet<long>(ZNet.instance.GetPeers().Select(p => p.m_uid));
            _listeners.RemoveWhere(id => !live.Contains(id));
            foreach (var id in _listeners) Send(id);
        }

        private void Receive(ZPackage pkg)
        {
            bool first = Server != ServerMod.HasMod;
            Server = ServerMod.HasMod;
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                var def = new ConfigDefinition(pkg.ReadString(), pkg.ReadString());
                string value = pkg.ReadString();
                var entry = _entries.FirstOrDefault(e => e.Definition.Equals(def));
                if (entry == null) continue;
                if (!_own.ContainsKey(entry)) _own[entry] = entry.GetSerializedValue();
                SetWithoutSaving(entry, value);
            }
            int texts = pkg.ReadInt();
            for (int i = 0; i < texts; i++)
            {
                string key = pkg.ReadString();
                string text = pkg.ReadString();
                if (!_texts.TryGetValue(key, out var t)) continue;
                _serverTexts[key] = text;
                t.Use(text);
            }
            _log.LogInfo(first
                ? $"Server settings: this server runs the mod; its {count} synced setting(s) and {texts} text(s) are in force."
                : "Server settings: the server changed its settings.");
        }

        /// <summary>
        /// The server's value is put in force without saving the file for it.
        /// </summary>
        private void SetWithoutSaving(ConfigEntryBase entry, string value)
        {
            bool save = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            try { entry.SetSerializedValue(value); }
            finally { _config.SaveOnConfigSet = save; }
        }

        /// <summary>Puts the player's own values and texts back.</summary>
        private void Leave()
        {
            bool imposed = _own.Count > 0 || _serverTexts.Count > 0;
            foreach (var kv in _own) SetWithoutSaving(kv.Key, kv.Value);
            _own.Clear();
            var keys = _serverTexts.Keys.ToList();
            _serverTexts.Clear();
            foreach (var key in keys) _texts[key].Use(_texts[key].Get());
            _listeners.Clear();
            _registeredOn = null;
            _askedAt = 0f;
            Server = ServerMod.Offline;
            if (imposed) _log.LogInfo("Server settings: your own settings are back in force.");
        }

        /// <summary>
        /// The settings file is written from each entry's serialized value whenever anything in
        /// it is saved, so while the server's value is in force the file is handed the player's own.
        /// </summary>
        [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue))]
        private static class KeepOwnInFile
        {
            private static bool Prefix(ConfigEntryBase __instance, ref string __result)
            {
                var owner = Live.FirstOrDefault(s => s._own.ContainsKey(__instance));
                if (owner == null) return true;
                __result = owner._own[__instance];
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                // Handlers are kept by the stable hash of the message name, so the same hash takes
                // this one out again.
                if (ZRoutedRpc.instance != null && _registeredOn == ZRoutedRpc.instance)
                    (AccessTools.Field(typeof(ZRoutedRpc), "m_functions")?.GetValue(ZRoutedRpc.instance) as System.Collections.IDictionary)?
                        .Remove(_rpc.GetStableHashCode());
            }
            catch (Exception e)
            {
                _log.LogWarning($"Server settings: couldn't let go of its message ({e.Message}).");
            }
            Leave();
            Live.Remove(this);
        }
    }
}
