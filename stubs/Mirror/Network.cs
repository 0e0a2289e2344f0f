// Stand-in for the Mirror network library as an in-process host (server and local client in one process); not Mirror's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    /// <summary>The server side. Stand-in helpers for a host or test: StartHost, StopHost, AddRemoteConnection,
    /// RemoveConnection and AddPlayerForConnection.</summary>
    public static class NetworkServer
    {
        static readonly Dictionary<Type, Handler> Handlers = new Dictionary<Type, Handler>();
        static int _nextConnectionId = 1;
        static uint _nextNetId = 1;

        public static bool active { get; private set; }
        public static NetworkConnectionToClient localConnection { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => Handlers[typeof(T)] = new Handler((conn, reader) => handler(conn, reader.Read<T>()), requireAuthentication);

        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage => Handlers.Remove(typeof(T));

        /// <summary>Stand-in helper: starts the server and connects the local client to it (connection id 0, authenticated).</summary>
        public static void StartHost()
        {
            if (active) return;
            active = true;
            localConnection = new NetworkConnectionToClient(0, "localhost", NetworkClient.Handlers) { isAuthenticated = true };
            connections[0] = localConnection;
            NetworkClient.isConnected = true;
            if (Transport.activeTransport == null) Transport.activeTransport = new InProcessTransport();
        }

        /// <summary>Stand-in helper: disconnects every connection and stops the server and the local client.
        /// Registered handlers, writers and readers stay.</summary>
        public static void StopHost()
        {
            foreach (NetworkConnectionToClient conn in new List<NetworkConnectionToClient>(connections.Values)) RemoveConnection(conn);
            active = false;
            localConnection = null;
            NetworkClient.isConnected = false;
            NetworkClient.localPlayer = null;
            NetworkClient.spawned.Clear();
            Delivery.Clear();
        }

        /// <summary>Stand-in helper: connects a remote peer (authenticated). Its messages from the server go to the
        /// handlers registered with conn.RegisterPeerHandler; conn.SendAsPeer sends to the server as that peer.</summary>
        public static NetworkConnectionToClient AddRemoteConnection(string address = null)
        {
            if (!active) throw new InvalidOperationException("The host is not started");
            int id = _nextConnectionId++;
            var conn = new NetworkConnectionToClient(id, address ?? "peer" + id, new HandlerSet()) { isAuthenticated = true };
            connections[id] = conn;
            return conn;
        }

        /// <summary>Stand-in helper: disconnects a connection; its player leaves NetworkClient.spawned.</summary>
        public static void RemoveConnection(NetworkConnectionToClient conn)
        {
            if (conn == null || !connections.Remove(conn.connectionId)) return;
            conn.Connected = false;
            if (conn.identity != null)
            {
                NetworkClient.spawned.Remove(conn.identity.netId);
                if (ReferenceEquals(NetworkClient.localPlayer, conn.identity)) NetworkClient.localPlayer = null;
                conn.identity.connectionToClient = null;
                conn.identity = null;
            }
        }

        /// <summary>Makes player the connection's player object: it gets a NetworkIdentity with a fresh netId, is added to
        /// NetworkClient.spawned, and for the local connection becomes NetworkClient.localPlayer.</summary>
        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            if (!active || conn == null || player == null || !connections.ContainsKey(conn.connectionId)) return false;
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>() ?? player.AddComponent<NetworkIdentity>();
            if (identity.netId == 0) identity.netId = _nextNetId++;
            NetworkClient.spawned[identity.netId] = identity;
            identity.connectionToClient = conn;
            conn.identity = identity;
            if (ReferenceEquals(conn, localConnection)) NetworkClient.localPlayer = identity;
            return true;
        }

        internal static void Receive(NetworkConnectionToClient from, Type type, byte[] bytes)
        {
            if (!active || !from.Connected) return;
            if (!Handlers.TryGetValue(type, out Handler handler)) { Debug.LogWarning("NetworkServer: no handler for " + type.Name); return; }
            if (handler.RequireAuthentication && !from.isAuthenticated) return;
            handler.Invoke(from, new NetworkReader(bytes));
        }
    }

    /// <summary>The local client of the host.</summary>
    public static class NetworkClient
    {
        internal static readonly HandlerSet Handlers = new HandlerSet();

        public static bool isConnected { get; internal set; }
        public static NetworkIdentity localPlayer { get; internal set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => Handlers.Register(handler, requireAuthentication);

        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage => Handlers.Unregister<T>();

        /// <summary>Sends to the server, which receives it from NetworkServer.localConnection.</summary>
        public static void Send<T>(T message, int channelId = 0) where T : struct, NetworkMessage
        {
            if (!isConnected) { Debug.LogError("NetworkClient.Send: not connected"); return; }
            NetworkConnectionToClient from = NetworkServer.localConnection;
            byte[] bytes = Delivery.Pack(message);
            Delivery.Post(() => NetworkServer.Receive(from, typeof(T), bytes));
        }
    }

    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public bool isAuthenticated;
        public NetworkIdentity identity { get; internal set; }
        public virtual string address { get; }

        protected NetworkConnection(int connectionId, string address)
        {
            this.connectionId = connectionId;
            this.address = address;
        }

        public override string ToString() => "connection(" + connectionId + ")";
    }

    /// <summary>The server's connection to one client: the local client (id 0) or a remote peer.</summary>
    public class NetworkConnectionToClient : NetworkConnection
    {
        readonly HandlerSet _client;
        internal bool Connected = true;

        internal NetworkConnectionToClient(int connectionId, string address, HandlerSet client) : base(connectionId, address) { _client = client; }

        /// <summary>Sends to this client; its handler gets the message read back from bytes.</summary>
        public void Send<T>(T message, int channelId = 0) where T : struct, NetworkMessage
        {
            if (!Connected) return;
            byte[] bytes = Delivery.Pack(message);
            Delivery.Post(() => { if (Connected) _client.Receive(typeof(T), bytes, isAuthenticated); });
        }

        /// <summary>Stand-in helper: registers the remote peer's own handler for messages the server sends it.</summary>
        public void RegisterPeerHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => _client.Register(handler, requireAuthentication);

        /// <summary>Stand-in helper: sends to the server as this peer.</summary>
        public void SendAsPeer<T>(T message, int channelId = 0) where T : struct, NetworkMessage
        {
            if (!Connected) return;
            byte[] bytes = Delivery.Pack(message);
            Delivery.Post(() => NetworkServer.Receive(this, typeof(T), bytes));
        }
    }

    /// <summary>Names a networked object. NetworkServer.AddPlayerForConnection gives it its netId.</summary>
    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        public bool isLocalPlayer => ReferenceEquals(NetworkClient.localPlayer, this);

        void OnDestroy()
        {
            if (netId != 0 && NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity known) && ReferenceEquals(known, this)) NetworkClient.spawned.Remove(netId);
            if (isLocalPlayer) NetworkClient.localPlayer = null;
            if (connectionToClient != null && ReferenceEquals(connectionToClient.identity, this)) connectionToClient.identity = null;
        }
    }

    /// <summary>A behaviour on a networked object; reads its NetworkIdentity.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public uint netId => netIdentity == null ? 0u : netIdentity.netId;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public bool isServer => NetworkServer.active && netId != 0;
        public bool isClient => NetworkClient.isConnected && netId != 0;
    }

    public static class NetworkTime
    {
        /// <summary>Seconds on the engine's unscaled clock, which the frame step advances.</summary>
        public static double time => Time.unscaledTimeAsDouble;
    }

    public abstract class Transport
    {
        public static Transport activeTransport;
        public abstract int GetMaxPacketSize(int channelId = 0);
    }

    /// <summary>Stand-in's in-process transport, made by NetworkServer.StartHost when none is set.</summary>
    public sealed class InProcessTransport : Transport
    {
        readonly int _maxPacketSize;
        public InProcessTransport(int maxPacketSize = 64 * 1024) { _maxPacketSize = maxPacketSize; }
        public override int GetMaxPacketSize(int channelId = 0) => _maxPacketSize;
    }

    sealed class Handler
    {
        readonly Action<NetworkConnectionToClient, NetworkReader> _invoke;
        internal readonly bool RequireAuthentication;
        internal Handler(Action<NetworkConnectionToClient, NetworkReader> invoke, bool requireAuthentication) { _invoke = invoke; RequireAuthentication = requireAuthentication; }
        internal void Invoke(NetworkConnectionToClient conn, NetworkReader reader) => _invoke(conn, reader);
    }

    /// <summary>One client's message handlers.</summary>
    sealed class HandlerSet
    {
        readonly Dictionary<Type, Handler> _handlers = new Dictionary<Type, Handler>();

        internal void Register<T>(Action<T> handler, bool requireAuthentication) => _handlers[typeof(T)] = new Handler((_, reader) => handler(reader.Read<T>()), requireAuthentication);
        internal bool Unregister<T>() => _handlers.Remove(typeof(T));

        internal void Receive(Type type, byte[] bytes, bool authenticated)
        {
            if (!_handlers.TryGetValue(type, out Handler handler)) { Debug.LogWarning("NetworkClient: no handler for " + type.Name); return; }
            if (handler.RequireAuthentication && !authenticated) return;
            handler.Invoke(null, new NetworkReader(bytes));
        }
    }

    /// <summary>Messages are written to bytes when sent and delivered in order; a message sent from inside a handler
    /// is delivered after that handler returns. A handler's exception is logged, as the library does.</summary>
    static class Delivery
    {
        static readonly Queue<Action> Pending = new Queue<Action>();
        static bool _delivering;

        internal static byte[] Pack<T>(T message)
        {
            var writer = new NetworkWriter();
            writer.Write(message);
            return writer.ToArray();
        }

        internal static void Post(Action deliver)
        {
            Pending.Enqueue(deliver);
            if (_delivering) return;
            _delivering = true;
            try
            {
                while (Pending.Count > 0)
                {
                    Action next = Pending.Dequeue();
                    try { next(); }
                    catch (Exception e) { Debug.LogError("Message handler failed: " + e); }
                }
            }
            finally { _delivering = false; }
        }

        internal static void Clear() => Pending.Clear();
    }
}
