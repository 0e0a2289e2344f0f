/*
 * Carries bed packets between host and clients as Mirror messages, after a handshake done through
 * shared world progress strings. The host advertises its version and a per-session nonce. Each
 * client writes a greeting keyed by its network id, and the host copies an acceptance entry back.
 * Only when a client finds its own nonce accepted does it send Hello packets, which the server
 * stores as Peer records tied to the live connection and identity. Later lookups such as
 * PeerOwner, PlayerFor and AllReady recheck those records, and large packets are split by Transmit
 * and rebuilt by Join.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mirror;
using UnityEngine;
using Wish;

namespace MelveLin;

internal sealed class BedWire : IDisposable
{
    /// <summary>
    /// Replaced by Tick whenever the world or multiplayer mode changes, so greetings and
    /// acceptances left from an earlier session stop matching; Session exposes it.
    /// </summary>
    private string _hostNonce;
    private string _clientNonce = Guid.NewGuid().ToString("N");
    private string _knownWorld;
    /// <summary>
    /// Pending chunked messages keyed by sender plus message id; entries older than 15 seconds are
    /// purged only when a new key arrives.
    /// </summary>
    private readonly Dictionary<string, Parts> _parts = new Dictionary<string, Parts>();
    /// <summary>
    /// Keyed by connection id and filled only by Hello packets the server accepts.
    /// </summary>
    private readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
    private readonly Action<int, BedPacket> _server;
    private readonly Action<BedPacket> _client;
    private readonly Action<Exception> _error;
    private WorldData _world;
    /// <summary>
    /// Unscaled time before which Tick skips its handshake work, unless the reported area changed.
    /// </summary>
    private float _next;
    private int _lastArea = int.MinValue;
    private bool _wasMulti;
    /// <summary>
    /// Packet kind codes; kind 255 is used separately by Transmit and Join for chunks.
    /// </summary>
    internal const byte Hello = 1;
    internal const byte State = 2;
    internal const byte Claim = 3;
    internal const byte Answer = 4;
    internal const byte Release = 5;
    internal const byte Pulse = 6;
    internal string Owner;
    internal int Capabilities;
    internal byte[] Profile;

    /// <summary>
    /// In single player this checks the local Capabilities. In multiplayer every authenticated
    /// connection needs a Peer whose Flags hold every bit of feature, so feature 6 requires both
    /// bit 2 and bit 4 on each peer.
    /// </summary>
    internal bool AllFeatures(int feature)
    {
        if (!AllReady) return false;
        if (!GameManager.Multiplayer) return (Capabilities & feature) == feature;
        foreach (int actor in Actors())
            if (!_peers.TryGetValue(actor, out Peer peer) || (peer.Flags & feature) != feature) return false;
        return true;
    }

    /// <summary>
    /// Actor -1 is the local player and uses Capabilities; any other value is a connection id
    /// looked up in _peers.
    /// </summary>
    internal bool ActorFeatures(int actor, int feature)
        => actor != -1
            ? _peers.TryGetValue(actor, out Peer peer) && (peer.Flags & feature) == feature
            : (Capabilities & feature) == feature;

    internal string Session => _hostNonce;
    private const string Version = "0.0.152";
    private const string Advert = "MelveLin.Beds.Host.v1";
    private const string Greeting = "MelveLin.Beds.Hello.v1";
    private const string Accepted = "MelveLin.Beds.Accepted.";
    /// <summary>
    /// Single player counts as host.
    /// </summary>
    internal bool IsHost => !GameManager.Multiplayer || NetworkServer.active;
    internal bool Ready { get; private set; }
    internal bool Healthy = true;
    private bool _connected;

    internal BedWire(Action<int, BedPacket> server, Action<BedPacket> client, Action<Exception> error)
    {
        _server = server;
        _client = client;
        _error = error;
        // Mirror serialization hooks: each packet travels as one length-prefixed blob produced by
        // BedPacket's own Encode and Decode.
        Writer<BedPacket>.write = (w, p) => w.WriteBytesAndSize(p.Encode());
        Reader<BedPacket>.read = r => BedPacket.Decode(r.ReadBytesAndSize());
        NetworkServer.RegisterHandler<BedPacket>(ReceiveServer);
        NetworkClient.RegisterHandler<BedPacket>(ReceiveClient);
    }

    /// <summary>
    /// Returns the owner only while the stored Peer's connection is the same object as the live
    /// one, so a reused connection id does not inherit a previous owner.
    /// </summary>
    internal string PeerOwner(int actor)
    {
        if (actor != -1)
            return _peers.TryGetValue(actor, out Peer p) && NetworkServer.connections.TryGetValue(actor, out NetworkConnectionToClient c)
                && ReferenceEquals(c, p.Connection) ? p.Owner : null;
        return Owner;
    }

    /// <summary>
    /// Null when the connection is missing, unauthenticated, has no identity, has been replaced,
    /// reported itself unhealthy, or sent no Hello for over 8 seconds.
    /// </summary>
    internal NetworkGamePlayer PlayerFor(int actor)
    {
        if (!NetworkServer.connections.TryGetValue(actor, out NetworkConnectionToClient connection)
            || !connection.isAuthenticated || connection.identity == null
            || !_peers.TryGetValue(actor, out Peer peer) || !ReferenceEquals(connection, peer.Connection)
            || !ReferenceEquals(connection.identity, peer.Identity) || !peer.Healthy
            || Time.unscaledTime - peer.Seen > 8)
            return null;
        return connection.identity.GetComponent<NetworkGamePlayer>();
    }

    internal bool InArea(int actor, int scene)
    {
        if (scene < 0) return false;
        if (actor == -1) return ScenePortalManager.ActiveSceneIndex == scene;
        var player = PlayerFor(actor);
        return player != null && player.scene == scene;
    }

    /// <summary>
    /// Unlike InArea, this compares the area the client reported in its last Hello, and it still
    /// requires PlayerFor to succeed.
    /// </summary>
    internal bool InReportedArea(int actor, int scene)
    {
        if (actor != -1)
            return scene >= 0 && PlayerFor(actor) != null && _peers.TryGetValue(actor, out Peer peer)
                && NetworkServer.connections.TryGetValue(actor, out NetworkConnectionToClient connection)
                && ReferenceEquals(connection.identity, peer.Identity) && peer.Area == scene;
        return scene >= 0 && ScenePortalManager.ActiveSceneIndex == scene;
    }

    internal bool AllReady
    {
        get
        {
            if (!GameManager.Multiplayer) return true;
            if (!NetworkServer.active) return Ready;
            foreach (var item in NetworkServer.connections)
                if (!item.Value.isAuthenticated || !_peers.TryGetValue(item.Key, out Peer p) || !p.Healthy
                    || !ReferenceEquals(item.Value, p.Connection) || Time.unscaledTime - p.Seen > 8)
                    return false;
            // A host with no connections is not counted as ready.
            return NetworkServer.connections.Count > 0;
        }
    }

    /// <summary>
    /// Single player yields the single actor -1; in multiplayer only authenticated connections are
    /// listed.
    /// </summary>
    internal List<int> Actors()
    {
        var actors = new List<int>();
        if (!GameManager.Multiplayer) actors.Add(-1);
        else foreach (var item in NetworkServer.connections) if (item.Value.isAuthenticated) actors.Add(item.Key);
        return actors;
    }

    internal int? ActorForOwner(string owner)
    {
        if (string.IsNullOrEmpty(owner)) return null;
        foreach (int actor in Actors())
            if (PeerOwner(actor) == owner) return actor;
        return null;
    }

    internal bool Connected => Healthy && (!GameManager.Multiplayer || _connected);

    internal void Tick(GameSave save)
    {
        // A world or mode switch wipes peers, partial messages and readiness and draws fresh
        // nonces; the handlers are registered again as well.
        if (!ReferenceEquals(_world, save.CurrentWorld) || _wasMulti != GameManager.Multiplayer)
        {
            _world = save.CurrentWorld;
            _wasMulti = GameManager.Multiplayer;
            _hostNonce = Guid.NewGuid().ToString("N");
            _clientNonce = Guid.NewGuid().ToString("N");
            _knownWorld = null;
            _peers.Clear(); _parts.Clear(); Ready = _connected = false; _next = 0; _lastArea = int.MinValue;
            NetworkServer.RegisterHandler<BedPacket>(ReceiveServer); NetworkClient.RegisterHandler<BedPacket>(ReceiveClient);
        }
        // Single player needs no handshake.
        if (!GameManager.Multiplayer) { Ready = _connected = true; return; }
        if (NetworkServer.active)
            foreach (var item in NetworkServer.connections)
                if (item.Value.identity != null)
                {
                    // Host side: a greeting has the form
                    // hostNonce|version|netId|owner|clientNonce. It is accepted only if it names
                    // this host's nonce and version and its netId matches the identity it is
                    // stored under. The host then writes Accepted.owner = hostNonce|clientNonce.
                    var hello = save.GetProgressStringWorld(Greeting + "." + item.Value.identity.netId).Split('|');
                    if (hello.Length == 5 && hello[0] == _hostNonce && hello[1] == Version
                        && uint.TryParse(hello[2], out uint netId) && netId == item.Value.identity.netId)
                    {
                        string key = Accepted + hello[3], value = _hostNonce + "|" + hello[4];
                        if (save.GetProgressStringWorld(key) != value) save.SetProgressStringWorld(key, value, true);
                    }
                }
        var player = Player.Instance;
        // Area is -1 in the main menu, in a mine cart, during an instanced cutscene or while
        // scenes are changing.
        int area = player != null && !player.IsMainMenuPlayer && !player.InMineCart && !Cutscene.InInstancedCustcene && !GameManager.SceneTransitioning
            ? ScenePortalManager.ActiveSceneIndex : -1;
        // Runs at most once per 1.25 seconds, but immediately when the area changes.
        if (Time.unscaledTime < _next && area == _lastArea) return;
        _next = Time.unscaledTime + 1.25f;
        _lastArea = area;
        if (NetworkServer.active && save.GetProgressStringWorld(Advert) != Version + "|" + _hostNonce)
            save.SetProgressStringWorld(Advert, Version + "|" + _hostNonce, true);
        var host = save.GetProgressStringWorld(Advert).Split('|');
        // A malformed advert or a missing local player leaves the client not ready.
        if (host.Length != 2 || !ModVersionStatus.Version(host[0]) || !ModVersionStatus.Token(host[1])
            || NetworkClient.localPlayer == null) { Ready = _connected = false; return; }
        // On a version mismatch the greeting is still written, but the host rejects it, so the
        // client stays not ready.
        if (host[0] != Version)
        {
            string key = Greeting + "." + NetworkClient.localPlayer.netId;
            string value = host[1] + "|" + Version + "|" + NetworkClient.localPlayer.netId + "|" + Owner + "|" + _clientNonce;
            if (save.GetProgressStringWorld(key) != value) save.SetProgressStringWorld(key, value, true);
            Ready = _connected = false;
            return;
        }
        string acceptedValue = host[1] + "|" + _clientNonce;
        string acceptedKey = Accepted + Owner;
        // Until the host has echoed this client's nonce, the greeting is rewritten and nothing is
        // sent.
        if (save.GetProgressStringWorld(acceptedKey) != acceptedValue)
        {
            Ready = _connected = false;
            save.SetProgressStringWorld(Greeting + "." + NetworkClient.localPlayer.netId, host[1] + "|" + Version + "|" + NetworkClient.localPlayer.netId + "|" + Owner + "|" + _clientNonce, true);
            return;
        }
        // Sent on every unthrottled tick, so it also serves as the heartbeat that refreshes
        // Peer.Seen; the client nonce rides in Extra and the area in Source.Scene.
        NetworkClient.Send(new BedPacket { Kind = Hello, World = _knownWorld, Id = Owner,
            Name = Version, Flag = Healthy, Slots = Capabilities, Data = Profile,
            Extra = System.Text.Encoding.ASCII.GetBytes(_clientNonce), Source = new AutomationAnchor { Scene = area } }, 0);
    }

    private void ReceiveServer(NetworkConnectionToClient conn, BedPacket p)
    {
        try
        {
            if (p.Kind == Hello)
            {
                // Rejected when the version differs, the owner id is not 32 characters long, the
                // connection lacks authentication or identity, or the scene is outside -1 to
                // short.MaxValue.
                if (p.Name != Version || p.Id == null || p.Id.Length != 32 || !conn.isAuthenticated
                    || conn.identity == null || p.Source.Scene < -1 || p.Source.Scene > short.MaxValue) return;
                // An owner already claimed by another live peer is refused, so two connections
                // cannot share one owner.
                foreach (var old in _peers)
                    if (old.Key != conn.connectionId && PeerOwner(old.Key) != null && old.Value.Owner == p.Id) return;
                _peers[conn.connectionId] = new Peer { Owner = p.Id, Seen = Time.unscaledTime,
                    Connection = conn, Identity = conn.identity, Healthy = p.Flag, Flags = p.Slots, Area = p.Source.Scene };
                _server(conn.connectionId, p);
            }
            else if (PeerOwner(conn.connectionId) != null)
            {
                // Non-Hello packets are processed only from connections with a current Peer, and a
                // chunk is forwarded only once its message is complete.
                var joined = Join(conn.connectionId.ToString(), p);
                if (joined != null) _server(conn.connectionId, joined.Value);
            }
        }
        catch (Exception e) { _error(e); }
    }

    private void ReceiveClient(BedPacket p)
    {
        try
        {
            BedPacket? joined = Join("host", p);
            if (joined == null) return;
            p = joined.Value;
            // State packets set readiness from Flag and remember the world, and connection status
            // comes from LifePair.GuidId on that world.
            if (p.Kind == State)
            {
                Ready = p.Flag;
                _knownWorld = p.World;
                _connected = LifePair.GuidId(p.World);
            }
            _client(p);
        }
        catch (Exception e) { _error(e); }
    }

    /// <summary>
    /// Encodings up to 24000 bytes are sent whole. Larger ones become kind-255 chunks of at most
    /// 16000 bytes that share a random Id and carry the count in Slots and the index in Name. For
    /// example, 40000 bytes gives (40000+15999)/16000 = 3 chunks of 16000, 16000 and 8000.
    /// </summary>
    private static void Transmit(BedPacket p, Action<BedPacket> send)
    {
        byte[] bytes = p.Encode();
        if (bytes.Length <= 24000) { send(p); return; }
        string id = Guid.NewGuid().ToString("N");
        int count = (bytes.Length + 15999) / 16000;
        for (int i = 0; i < count; i++)
        {
            int size = Math.Min(16000, bytes.Length - i * 16000);
            byte[] chunk = new byte[size];
            Buffer.BlockCopy(bytes, i * 16000, chunk, 0, size);
            send(new BedPacket { Kind = 255, Id = id, Slots = count, Name = i.ToString(), Data = chunk });
        }
    }

    /// <summary>
    /// Passes ordinary packets through and returns null while chunks are still missing. Invalid
    /// chunks throw, and the receive handlers report this through _error.
    /// </summary>
    private BedPacket? Join(string sender, BedPacket p)
    {
        if (p.Kind != 255) return p;
        if (p.Slots < 1 || p.Slots > 263 || !int.TryParse(p.Name, out int i) || i < 0 || i >= p.Slots || p.Data == null || p.Data.Length > 16000)
            throw new InvalidDataException("Invalid bed message segment.");
        string key = sender + "|" + p.Id;
        if (!_parts.TryGetValue(key, out var part))
        {
            var stale = new List<string>();
            foreach (var item in _parts) if (Time.unscaledTime - item.Value.Started > 15) stale.Add(item.Key);
            foreach (var item in stale) _parts.Remove(item);
            // No more than 32 messages may be pending at once after stale ones are purged.
            if (_parts.Count >= 32) throw new InvalidDataException("Too many pending bed messages.");
            part = new Parts { Chunks = new byte[p.Slots][], Started = Time.unscaledTime };
            _parts.Add(key, part);
        }
        if (part.Chunks.Length != p.Slots) throw new InvalidDataException("Automation segment count changed.");
        // A repeated chunk index is ignored.
        if (part.Chunks[i] != null) return null;
        part.Chunks[i] = p.Data;
        part.Bytes += p.Data.Length;
        if (part.Bytes > 8192) throw new InvalidDataException("Bed message too large.");
        // Only when every slot is filled are the chunks joined in index order and decoded.
        foreach (byte[] item in part.Chunks) if (item == null) return null;
        var bytes = new byte[part.Bytes];
        int at = 0;
        foreach (byte[] b in part.Chunks) { Buffer.BlockCopy(b, 0, bytes, at, b.Length); at += b.Length; }
        _parts.Remove(key);
        return BedPacket.Decode(bytes);
    }

    internal void Request(BedPacket p)
    {
        // In single player the request goes straight to the server callback as actor -1.
        if (!GameManager.Multiplayer) { _server(-1, p); return; }
        // Before Ready, only the listed kinds are sent, and only while Connected; anything else is
        // dropped silently.
        if (!Ready && (!Connected || (p.Kind != 20 && p.Kind != 21 && p.Kind != 22 && p.Kind != 23 && p.Kind != 24
            && (p.Kind < 40 || p.Kind > 47) && (p.Kind < 70 || p.Kind > 82)
            && (p.Kind < 90 || p.Kind > 98) && (p.Kind < 110 || p.Kind > 118)
            && (p.Kind < 130 || p.Kind > 140) && (p.Kind < 170 || p.Kind > 179)
            && (p.Kind < 200 || p.Kind > 206)))) return;
        Transmit(p, packet => NetworkClient.Send(packet, 0));
    }

    internal void Send(int actor, BedPacket p)
    {
        // Actor -1 is local, so the packet goes straight to the client callback.
        if (actor == -1) { _client(p); return; }
        // Nothing is sent to connections without a current Peer.
        if (NetworkServer.connections.TryGetValue(actor, out var c) && PeerOwner(actor) != null)
            Transmit(p, packet => c.Send(packet, 0));
    }

    internal void Broadcast(BedPacket p)
    {
        foreach (int actor in Actors()) Send(actor, p);
    }

    /// <summary>
    /// Removes both Mirror handlers.
    /// </summary>
    public void Dispose()
    {
        NetworkServer.UnregisterHandler<BedPacket>();
        NetworkClient.UnregisterHandler<BedPacket>();
    }

    /// <summary>
    /// Seen is the time of the last Hello. Connection and Identity let lookups detect a replaced
    /// connection.
    /// </summary>
    private sealed class Peer
    {
        internal string Owner;
        internal float Seen;
        internal bool Healthy;
        internal int Flags;
        internal int Area;
        internal NetworkConnectionToClient Connection;
        internal NetworkIdentity Identity;
    }
    private sealed class Parts
    {
        internal byte[][] Chunks;
        internal int Bytes;
        internal float Started;
    }
}
