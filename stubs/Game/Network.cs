// Stand-in for the game's own assembly: its network (ZNet, peers, routed calls, packages), carried
// between host processes over TCP on 127.0.0.1. A server listens; each client connects to it, and
// the server passes on calls meant for another client or for everybody. Single player is a server
// without a port, as in the game. Plain code so the plugin can run without the game.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    /// <summary>Every byte of the package, wherever reading has got to.</summary>
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    // Where that player is, kept fresh by the position each side sends twice a second.
    public Vector3 m_refPos;
    internal TcpClient m_socket;
    internal BinaryWriter m_writer;

    internal void Send(byte kind, Action<BinaryWriter> body)
    {
        try
        {
            lock (m_writer)
            {
                m_writer.Write(kind);
                body(m_writer);
                m_writer.Flush();
            }
        }
        catch (Exception) { /* a closed connection is noticed by its reader */ }
    }
}

/// <summary>Calls by name to one game or to all of them, routed through the server.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    // Handlers by the stable hash of their name, as the game keeps them.
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    private readonly ZNet m_net;

    internal ZRoutedRpc(ZNet net) { m_net = net; }

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)pkg);
    }

    /// <summary>Only ZPackage arguments travel here, one per call.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = ((ZPackage)parameters[0]).GetArray();
        m_net.Route(ZDOMan.GetSessionID(), targetPeerID, methodName.GetStableHashCode(), data, null);
    }

    internal void Handle(long sender, int method, byte[] data)
    {
        if (m_functions.TryGetValue(method, out var f)) f(sender, new ZPackage(data));
    }
}

public static class ZDOMan
{
    /// <summary>This game's own id on the network.</summary>
    public static long GetSessionID() => ZNet.instance != null ? ZNet.instance.m_sessionId : 0L;
}

public class ZNet : MonoBehaviour
{
    private const byte MsgHello = 1, MsgWelcome = 2, MsgRpc = 3, MsgPosition = 4;

    public static ZNet instance;
    // How the world starts this game's network: a port to listen on, or one to join.
    public static int s_serverPort;
    public static int s_connectPort;

    internal long m_sessionId;
    private bool m_isServer;
    private ZNetPeer m_serverPeer;
    private TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Network threads only queue what they hear; it is acted on at the start of the next frame.
    private readonly ConcurrentQueue<Action> m_inbox = new ConcurrentQueue<Action>();
    private float m_nextPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_sessionId = new System.Random().NextInt64(1, long.MaxValue);
        ZRoutedRpc.instance = new ZRoutedRpc(this);
        if (s_connectPort > 0) Connect(s_connectPort);
        else
        {
            m_isServer = true;
            if (s_serverPort > 0) Listen(s_serverPort);
        }
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    public ZNetPeer GetServerPeer() => m_serverPeer;

    private void Listen(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        System.Console.WriteLine($"[net] server listening on 127.0.0.1:{port}");
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var socket = m_listener.AcceptTcpClient();
                    new Thread(() => Read(new ZNetPeer { m_socket = socket, m_writer = new BinaryWriter(socket.GetStream()) })) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { /* the listener was stopped */ }
        }) { IsBackground = true }.Start();
    }

    private void Connect(int port)
    {
        // The server may still be starting, so the client keeps trying for a while.
        TcpClient socket = null;
        for (int tries = 0; socket == null; tries++)
        {
            try { socket = new TcpClient("127.0.0.1", port); }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
        var server = new ZNetPeer { m_socket = socket, m_writer = new BinaryWriter(socket.GetStream()) };
        server.Send(MsgHello, w => { w.Write(m_sessionId); w.Write(World.PlayerName); });
        // The server's welcome is awaited here, so the game knows its server before anything runs.
        var reader = new BinaryReader(socket.GetStream());
        if (reader.ReadByte() != MsgWelcome) throw new IOException("the server didn't welcome this game");
        server.m_uid = reader.ReadInt64();
        server.m_playerName = reader.ReadString();
        m_serverPeer = server;
        m_peers.Add(server);
        System.Console.WriteLine($"[net] connected to the server on 127.0.0.1:{port}");
        new Thread(() => Read(server, reader)) { IsBackground = true }.Start();
    }

    private void Read(ZNetPeer peer, BinaryReader reader = null)
    {
        reader ??= new BinaryReader(peer.m_socket.GetStream());
        try
        {
            while (true)
            {
                switch (reader.ReadByte())
                {
                    case MsgHello:
                        peer.m_uid = reader.ReadInt64();
                        peer.m_playerName = reader.ReadString();
                        peer.Send(MsgWelcome, w => { w.Write(m_sessionId); w.Write(World.PlayerName); });
                        m_inbox.Enqueue(() =>
                        {
                            m_peers.Add(peer);
                            System.Console.WriteLine($"[net] {peer.m_playerName} joined");
                        });
                        break;
                    case MsgRpc:
                        long sender = reader.ReadInt64(), target = reader.ReadInt64();
                        int method = reader.ReadInt32();
                        var data = reader.ReadBytes(reader.ReadInt32());
                        m_inbox.Enqueue(() => Route(sender, target, method, data, peer));
                        break;
                    case MsgPosition:
                        var pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        m_inbox.Enqueue(() => peer.m_refPos = pos);
                        break;
                }
            }
        }
        catch (Exception)
        {
            m_inbox.Enqueue(() => Lost(peer));
        }
    }

    private void Lost(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_socket.Close();
        if (m_isServer)
        {
            System.Console.WriteLine($"[net] {peer.m_playerName} left");
            return;
        }
        // Losing the server ends this game's part of the shared world.
        System.Console.WriteLine("[net] lost the server");
        Destroy(gameObject);
    }

    /// <summary>
    /// Delivers a call here and passes it on: a client sends everything it doesn't handle itself
    /// to the server; the server sends it to its target, or to every client but the one it came from.
    /// </summary>
    internal void Route(long sender, long target, int method, byte[] data, ZNetPeer from)
    {
        if (target == Everybody || target == m_sessionId) ZRoutedRpc.instance?.Handle(sender, method, data);
        if (target == m_sessionId) return;
        if (!m_isServer)
        {
            if (from == null) m_serverPeer?.Send(MsgRpc, w => WriteRpc(w, sender, target, method, data));
            return;
        }
        foreach (var peer in m_peers.ToList())
            if (peer != from && (target == Everybody || target == peer.m_uid))
                peer.Send(MsgRpc, w => WriteRpc(w, sender, target, method, data));
    }

    private const long Everybody = ZRoutedRpc.Everybody;

    private static void WriteRpc(BinaryWriter w, long sender, long target, int method, byte[] data)
    {
        w.Write(sender);
        w.Write(target);
        w.Write(method);
        w.Write(data.Length);
        w.Write(data);
    }

    private void Update()
    {
        while (m_inbox.TryDequeue(out var act)) act();
        // Each side tells the others where its player is, so the peers' positions stay fresh.
        var p = Player.m_localPlayer;
        if (p == null || Time.time < m_nextPosition) return;
        m_nextPosition = Time.time + 0.5f;
        var pos = p.transform.position;
        foreach (var peer in m_peers) peer.Send(MsgPosition, w => { w.Write(pos.x); w.Write(pos.y); w.Write(pos.z); });
    }

    private void OnDestroy()
    {
        if (instance == this) { instance = null; ZRoutedRpc.instance = null; }
        m_listener?.Stop();
        foreach (var peer in m_peers) peer.m_socket.Close();
    }
}
