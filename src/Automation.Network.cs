/*
 * Carries AutomationPacket messages over Mirror between host and clients once a handshake kept in
 * world progress strings succeeds. The host publishes its version and a per-session nonce. A
 * client answers with a greeting keyed by its player netId. The host's Tick copies a matching
 * greeting into an accepted entry for that owner, and only then does the client send periodic
 * Hello packets that register a Peer with its capability bits. Encoded packets above 16000 bytes
 * travel as kind-255 segments that are reassembled per sender, and in single player actor -1 is
 * the local player and packets skip the network.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal sealed class AutomationWire : IDisposable
    {
        /// <summary>
        /// Packet kinds; 255 is reserved for the segments Transmit produces and Join consumes.
        /// </summary>
        internal const byte Hello = 1; internal const byte State = 2; internal const byte Bind = 3; internal const byte Unlink = 4;
        internal const byte Prepare = 5; internal const byte Lock = 6; internal const byte Ack = 7; internal const byte Grant = 8; internal const byte Result = 9;
        internal const byte Delivery = 10; internal const byte Receipt = 11; internal const byte Release = 12; internal const byte Notice = 13;
        internal const byte Meta = 14; internal const byte TransferNotice = 15; internal const byte Mode = 16; internal const byte StorageRules = 17;
        internal const byte Attribution = 18;
        internal const byte StashOpen = 19; internal const byte StashLock = 20; internal const byte StashCheck = 21; internal const byte StashGrant = 22;
        internal const byte StashCommit = 23; internal const byte StashOutcome = 24; internal const byte StashRelease = 25; internal const byte StashRecord = 26;
        internal const byte StashKeepAlive = 27; internal const byte StashAbandon = 28; internal const byte StashRecover = 29; internal const byte StashRefresh = 30;
        internal const byte StashCraftPrepare = 31; internal const byte StashCraftGrant = 32; internal const byte StashCraftCommit = 33;
        internal const byte StashNativeOpen = 34; internal const byte StashNativeReady = 35; internal const byte StashNativeCancel = 36; internal const byte StashNativeSnapshot = 37;
        /// <summary>
        /// Capability bits a client ORs into the Hello packet's Slots; ReceiveServer unpacks each
        /// one into its own Peer field.
        /// </summary>
        internal const int StashCapability = 0x1;
        internal const int StashRefreshCapability = 0x2;
        internal const int StashScheduleCapability = 0x4;
        internal const int StashCraftCapability = 0x8;
        internal const int StashNativeCapability = 0x10;
        internal const int StashTabSettingsCapability = 0x800;
        /// <summary>
        /// Readiness bits; 0x2, 0x4 and 0x8 occupy the same positions as the refresh, schedule and
        /// craft capability bits.
        /// </summary>
        internal const int StashReadyFlag = 0x2;
        internal const int StashCraftReadyFlag = 0x4;
        internal const int StashNativeReadyFlag = 0x8;
        internal const int StashTabSettingsReadyFlag = 0x400;
        /// <summary>
        /// Progress-string keys for the handshake: the advert holds version|hostNonce, each
        /// greeting (suffixed with a player netId) holds hostNonce|version|netId|owner|clientNonce,
        /// and each accepted entry (suffixed with an owner) holds hostNonce|clientNonce.
        /// </summary>
        private const string Advert = "MelveLin.Automation.Host.v1", Greeting = "MelveLin.Automation.Hello.v1", Accepted = "MelveLin.Automation.Accepted.";
        /// <summary>
        /// When false, Hello advertises no capabilities and StashReady stays false.
        /// </summary>
        internal bool SupportsStash {
            get => _supportsStash;
            set => _supportsStash = value;
        }
        /// <summary>
        /// Host nonce of the current session; Tick replaces it whenever the world object or the
        /// multiplayer mode changes.
        /// </summary>
        internal string Session => _hostNonce;
        internal bool IsHost => !GameManager.Multiplayer || NetworkServer.active;
        /// <summary>
        /// On a client this is set from a State packet's flag, cleared on reset and whenever the
        /// handshake is incomplete, and forced true in single player.
        /// </summary>
        internal bool Ready { get; private set; }
        /// <summary>
        /// Connection id of the host's own player connection, or null when there is none.
        /// </summary>
        internal int? LocalActor => NetworkServer.localConnection == null ? (int?)null : NetworkServer.localConnection.connectionId;
        private readonly Action<int, AutomationPacket> _server;
        private readonly Action<AutomationPacket> _client;
        private readonly Action<Exception> _error;
        /// <summary>
        /// Segment buffers for messages still being reassembled, keyed by sender|message id.
        /// </summary>
        private readonly Dictionary<string, Parts> _parts = new Dictionary<string, Parts>();
        /// <summary>
        /// Peers by connection id; entries outlive their connections, so readers compare the stored
        /// connection with the one Mirror currently lists.
        /// </summary>
        private readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
        private string _hostNonce;
        /// <summary>
        /// Paired with the host nonce in the accepted entry; regenerated on reset so an earlier
        /// acceptance no longer matches.
        /// </summary>
        private string _clientNonce = Guid.NewGuid().ToString("N");
        /// <summary>
        /// World value taken from the last State packet and echoed back in Hello.
        /// </summary>
        private string _knownWorld;
        private WorldData _world;
        /// <summary>
        /// Local player object at the time the last State packet arrived; a different local player
        /// afterwards blocks native stash sends.
        /// </summary>
        private NetworkIdentity _confirmedPlayer;
        private float _next;
        /// <summary>
        /// MinValue never equals a real area, so the first Tick after a reset always sends a Hello.
        /// </summary>
        private int _lastArea = int.MinValue;
        private bool _wasMulti;
        private bool _supportsStash;
        /// <summary>
        /// Local owner id, sent as Hello.Id (the host accepts only 32-character ids) and used to
        /// find this client's accepted entry.
        /// </summary>
        internal string Owner;
        /// <summary>
        /// Sent as the Hello flag; a peer reporting false fails PlayerFor and AllReady.
        /// </summary>
        internal bool Healthy = true;

        /// <summary>
        /// Installs process-wide Mirror serializers that wrap the packet's own byte encoding, then
        /// registers handlers on both sides; Tick registers them again after each reset.
        /// </summary>
        internal AutomationWire(Action<int, AutomationPacket> server, Action<AutomationPacket> client, Action<Exception> error)
        {
            _server = server; _client = client; _error = error;
            Writer<AutomationPacket>.write = (w, p) => w.WriteBytesAndSize(p.Encode());
            Reader<AutomationPacket>.read = r => AutomationPacket.Decode(r.ReadBytesAndSize());
            NetworkServer.RegisterHandler<AutomationPacket>(ReceiveServer);
            NetworkClient.RegisterHandler<AutomationPacket>(ReceiveClient);
        }

        /// <summary>
        /// Returns a peer's owner only while Mirror still lists the very connection object that
        /// said Hello under that id, so a reused id with a new connection yields null until a fresh
        /// Hello. Actor -1 maps to the local Owner.
        /// </summary>
        internal string PeerOwner(int actor)
        {
            if (actor == -1) return Owner;
            Peer p;
            NetworkConnectionToClient c;
            return _peers.TryGetValue(actor, out p) && NetworkServer.connections.TryGetValue(actor, out c) &&
                ReferenceEquals(c, p.Connection) ? p.Owner : null;
        }

        /// <summary>
        /// Yields a player only if the connection is authenticated, still bound to the connection
        /// and identity it said Hello with, reports healthy, and has said Hello within 8 seconds,
        /// which leaves room for several missed 1.25 s Hellos.
        /// </summary>
        internal NetworkGamePlayer PlayerFor(int actor)
        {
            if (!NetworkServer.connections.TryGetValue(actor, out NetworkConnectionToClient c) || !c.isAuthenticated ||
                c.identity == null || !_peers.TryGetValue(actor, out Peer p) || !ReferenceEquals(c, p.Connection) ||
                !ReferenceEquals(c.identity, p.Identity) || !p.Healthy || Time.unscaledTime - p.Seen > 8f) return null;
            return c.identity.GetComponent<NetworkGamePlayer>();
        }

        internal bool IsHostActor(int actor)
        {
            // In multiplayer only the server's own local connection counts; in single player only
            // -1.
            return !GameManager.Multiplayer
                ? actor == -1
                : NetworkServer.active && NetworkServer.localConnection != null &&
                  NetworkServer.connections.TryGetValue(actor, out NetworkConnectionToClient c) &&
                  ReferenceEquals(c, NetworkServer.localConnection);
        }

        internal bool InArea(int actor, int scene)
        {
            // A negative scene never matches, so the -1 reported during menus, minecarts,
            // cutscenes and transitions counts as no area. The peer indexer is reached only after
            // PlayerFor has found the entry.
            if (scene < 0) return false;
            return actor == -1
                ? ScenePortalManager.ActiveSceneIndex == scene
                : PlayerFor(actor) != null && _peers[actor].Area == scene;
        }

        internal bool AllReady
        {
            get
            {
                // A server requires every connection to pass the PlayerFor checks and at least one
                // connection to exist, while a plain client reports the host's last State flag.
                if (!GameManager.Multiplayer) return true;
                if (!NetworkServer.active) return Ready;
                foreach (var kv in NetworkServer.connections)
                {
                    Peer p;
                    if (!kv.Value.isAuthenticated || !_peers.TryGetValue(kv.Key, out p) || !p.Healthy ||
                        !ReferenceEquals(kv.Value, p.Connection) || !ReferenceEquals(kv.Value.identity, p.Identity) ||
                        Time.unscaledTime - p.Seen > 8f) return false;
                }
                return NetworkServer.connections.Count > 0;
            }
        }

        internal List<int> Actors()
        {
            List<int> actors = new List<int>();
            // Connections count as soon as they authenticate, whether or not they have said Hello
            // yet.
            if (!GameManager.Multiplayer) actors.Add(-1);
            else foreach (var kv in NetworkServer.connections)
                if (kv.Value.isAuthenticated) actors.Add(kv.Key);
            return actors;
        }

        internal bool StashPeer(int actor)
        {
            return _peers.TryGetValue(actor, out Peer value) && value.Stash && PeerOwner(actor) != null;
        }

        internal bool StashRefreshPeer(int actor)
        {
            return _peers.TryGetValue(actor, out Peer value) && value.StashRefresh && StashPeer(actor);
        }

        /// <summary>
        /// The All* properties below index _peers directly, so they rely on every actor already
        /// having a peer entry, as StashReady checks first.
        /// </summary>
        internal bool StashReady { get { return GameManager.Multiplayer && _supportsStash && AllReady && Actors().TrueForAll(StashPeer); } }
        internal bool AllStashSchedule { get { return Actors().TrueForAll(actor => _peers[actor].StashSchedule); } }
        internal bool AllStashCraft { get { return Actors().TrueForAll(actor => _peers[actor].StashCraft); } }
        internal bool AllStashNative { get { return Actors().TrueForAll(actor => _peers[actor].StashNative); } }
        internal bool AllStashTabSettings { get { return Actors().TrueForAll(actor => _peers[actor].StashTabSettings); } }

        internal int? ActorForOwner(string owner)
        {
            // Null or empty owners match nothing; otherwise the first actor currently bound to
            // that owner is returned.
            if (string.IsNullOrEmpty(owner)) return null;
            foreach (int actor in Actors())
                if (PeerOwner(actor) == owner) return actor;
            return null;
        }

        internal void Tick(GameSave save)
        {
            // A new world object or a switch between single and multiplayer starts a fresh
            // session, and the new nonces make every older greeting and acceptance stale.
            if (!ReferenceEquals(_world, save.CurrentWorld) || _wasMulti != GameManager.Multiplayer)
            {
                _world = save.CurrentWorld;
                _wasMulti = GameManager.Multiplayer;
                _hostNonce = Guid.NewGuid().ToString("N");
                _clientNonce = Guid.NewGuid().ToString("N");
                _knownWorld = null;
                _confirmedPlayer = null;
                _peers.Clear(); _parts.Clear(); Ready = false; _next = 0; _lastArea = int.MinValue;
                NetworkServer.RegisterHandler<AutomationPacket>(ReceiveServer);
                NetworkClient.RegisterHandler<AutomationPacket>(ReceiveClient);
            }
            if (!GameManager.Multiplayer)
            {
                Ready = true;
                return;
            }
            if (NetworkServer.active)
                // Each connection independently establishes its own authoritative player
                // object. Keep a per-connection receipt; never choose between clients.
                foreach (var kv in NetworkServer.connections)
                {
                    if (kv.Value.identity == null) continue;
                    // A greeting such as hostNonce|version|42|owner|clientNonce is honoured only
                    // for the connection whose identity netId is 42, and only for the current host
                    // nonce and version. The accepted entry is rewritten only when it differs.
                    string[] parts = (save.GetProgressStringWorld(Greeting + "." + kv.Value.identity.netId) ?? "")
                        .Split('|');
                    if (parts.Length != 5 || parts[0] != _hostNonce || parts[1] != Plugin.Version ||
                        !uint.TryParse(parts[2], out uint netId) || netId != kv.Value.identity.netId) continue;
                    string acceptedKey = Accepted + parts[3], accepted = _hostNonce + "|" + parts[4];
                    if (save.GetProgressStringWorld(acceptedKey) != accepted)
                        save.SetProgressStringWorld(acceptedKey, accepted, true);
                }
            Player local = Player.Instance;
            // The reported area is -1 whenever there is no in-world player or a minecart ride,
            // cutscene or scene transition is under way.
            int scene = local == null || local.IsMainMenuPlayer || local.InMineCart || Cutscene.InInstancedCustcene ||
                        GameManager.SceneTransitioning ? -1 : ScenePortalManager.ActiveSceneIndex;
            // Hello goes out at most every 1.25 s, but at once when the area changes.
            if (Time.unscaledTime < _next && scene == _lastArea) return;
            _next = Time.unscaledTime + 1.25f; _lastArea = scene;
            if (NetworkServer.active && save.GetProgressStringWorld(Advert) != Plugin.Version + "|" + _hostNonce)
                save.SetProgressStringWorld(Advert, Plugin.Version + "|" + _hostNonce, true);
            string advert = save.GetProgressStringWorld(Advert);
            string[] host = (advert ?? "").Split('|');
            // Without a matching host advert or a spawned local player, the client cannot greet
            // and is not ready.
            if (host.Length != 2 || host[0] != Plugin.Version || NetworkClient.localPlayer == null)
            {
                Ready = false;
                return;
            }
            string expected = host[1] + "|" + _clientNonce;
            // Until the host has written hostNonce|clientNonce under this owner, the client keeps
            // publishing its greeting and stays not ready.
            if (save.GetProgressStringWorld(Accepted + Owner) != expected)
            {
                Ready = false;
                save.SetProgressStringWorld(Greeting + "." + NetworkClient.localPlayer.netId,
                    host[1] + "|" + Plugin.Version + "|" + NetworkClient.localPlayer.netId + "|" + Owner + "|" +
                    _clientNonce, true);
                return;
            }
            // Sent only after acceptance; Ready itself turns true only when the host answers with
            // a State packet.
            NetworkClient.Send(new AutomationPacket
            {
                Kind = Hello, World = _knownWorld, Id = Owner, Name = Plugin.Version,
                Flag = Healthy, Slots = _supportsStash
                    ? StashCapability | StashRefreshCapability | StashScheduleCapability | StashCraftCapability |
                      StashNativeCapability | StashTabSettingsCapability : 0,
                Source = new AutomationAnchor { Scene = scene }
            });
        }

        private void ReceiveServer(NetworkConnectionToClient conn, AutomationPacket p)
        {
            try
            {
                if (p.Kind == Hello)
                {
                    // Scene must fit -1..32767, and the connection must be authenticated and
                    // already have a player identity.
                    if (p.Name != Plugin.Version || p.Id == null || p.Id.Length != 32 ||
                        !conn.isAuthenticated || conn.identity == null ||
                        p.Source.Scene < -1 || p.Source.Scene > 32767) return;
                    // An owner id already bound to another live connection is refused, so each
                    // owner maps to at most one actor.
                    foreach (var kv in _peers)
                        if (kv.Key != conn.connectionId && PeerOwner(kv.Key) != null && kv.Value.Owner == p.Id) return;
                    // Each Hello replaces the record, refreshing Seen, health, capabilities and
                    // area.
                    _peers[conn.connectionId] = new Peer { Owner = p.Id, Seen = Time.unscaledTime, Connection = conn,
                        Identity = conn.identity, Healthy = p.Flag, Stash = (p.Slots & StashCapability) != 0,
                        StashRefresh = (p.Slots & StashRefreshCapability) != 0,
                        StashSchedule = (p.Slots & StashScheduleCapability) != 0,
                        StashCraft = (p.Slots & StashCraftCapability) != 0,
                        StashNative = (p.Slots & StashNativeCapability) != 0,
                        StashTabSettings = (p.Slots & StashTabSettingsCapability) != 0,
                        Area = p.Source.Scene };
                    _server(conn.connectionId, p);
                    return;
                }
                // Other kinds come only from connections with a live peer and are buffered per
                // connection id; errors, including bad segments, go to _error instead of
                // propagating into Mirror.
                if (PeerOwner(conn.connectionId) != null)
                {
                    AutomationPacket? whole = Join(conn.connectionId.ToString(), p);
                    if (whole != null) _server(conn.connectionId, whole.Value);
                }
            }
            catch (Exception e) { _error(e); }
        }

        private void ReceiveClient(AutomationPacket p)
        {
            try
            {
                // All client traffic is treated as one sender, the host.
                AutomationPacket? whole = Join("host", p);
                if (whole == null) return;
                p = whole.Value;
                if (p.Kind == State) { Ready = p.Flag; _knownWorld = p.World; _confirmedPlayer = NetworkClient.localPlayer; }
                _client(p);
            }
            catch (Exception e) { _error(e); }
        }

        /// <summary>
        /// Sends small packets as they are; larger ones are split. For example, 40000 encoded bytes
        /// give count (40000+15999)/16000 = 3 segments of 16000, 16000 and 8000 bytes, all sharing
        /// a fresh id, with Slots = 3 and Name = "0", "1" or "2".
        /// </summary>
        private static void Transmit(AutomationPacket p, Action<AutomationPacket> send)
        {
            byte[] data = p.Encode();
            if (data.Length <= 16000) { send(p); return; }
            string id = Guid.NewGuid().ToString("N");
            int count = (data.Length + 15999) / 16000;
            for (int i = 0; i < count; i++)
            {
                int n = Math.Min(16000, data.Length - i * 16000);
                byte[] chunk = new byte[n];
                Buffer.BlockCopy(data, i * 16000, chunk, 0, n);
                send(new AutomationPacket { Kind = 255, Id = id, Slots = count,
                    Name = i.ToString(), Data = chunk });
            }
        }

        private AutomationPacket? Join(string sender, AutomationPacket p)
        {
            // Non-segment packets pass straight through.
            if (p.Kind != 255) return p;
            // At most 263 segments of up to 16000 bytes each; the 4 MiB total is checked
            // separately below.
            if (p.Slots < 1 || p.Slots > 263 || !int.TryParse(p.Name, out int i) || i < 0 || i >= p.Slots ||
                p.Data == null || p.Data.Length > 16000) throw new InvalidDataException("Invalid automation message segment.");
            string key = sender + "|" + p.Id;
            if (!_parts.TryGetValue(key, out Parts pending))
            {
                // Stale buffers older than 15 s are purged only when a new message starts, and
                // then at most 32 may be pending.
                List<string> expired = new List<string>();
                foreach (var kv in _parts) if (Time.unscaledTime - kv.Value.Started > 15f) expired.Add(kv.Key);
                foreach (string old in expired) _parts.Remove(old);
                if (_parts.Count >= 32) throw new InvalidDataException("Too many pending automation messages.");
                pending = new Parts { Chunks = new byte[p.Slots][], Started = Time.unscaledTime }; _parts.Add(key, pending);
            }
            if (pending.Chunks.Length != p.Slots) throw new InvalidDataException("Automation segment count changed.");
            // A repeated segment is ignored rather than overwritten.
            if (pending.Chunks[i] != null) return null;
            pending.Chunks[i] = p.Data; pending.Bytes += p.Data.Length;
            if (pending.Bytes > 4 * 1024 * 1024) throw new InvalidDataException("Automation message too large.");
            foreach (byte[] item in pending.Chunks) if (item == null) return null;
            // Segments are joined in index order, not arrival order.
            byte[] data = new byte[pending.Bytes]; int offset = 0;
            foreach (byte[] item in pending.Chunks) { Buffer.BlockCopy(item, 0, data, offset, item.Length); offset += item.Length; }
            _parts.Remove(key);
            return AutomationPacket.Decode(data);
        }

        internal void Request(AutomationPacket p)
        {
            // In single player the request goes straight to the server callback as actor -1.
            if (!GameManager.Multiplayer) { _server(-1, p); return; }
            if (!Ready) return;
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            if (save == null || save.CurrentWorld == null) return;
            // Tick may reset the session or find the acceptance gone, so Ready is checked again
            // before sending.
            Tick(save);
            if (Ready) Transmit(p, packet => NetworkClient.Send(packet));
        }

        internal bool HasNativeStashConnection(string world)
        {
            // True only while the State-confirmed player is still the local player and the host's
            // world matches.
            return NetworkClient.isConnected && _confirmedPlayer != null &&
                   ReferenceEquals(_confirmedPlayer, NetworkClient.localPlayer) && _knownWorld == world;
        }

        internal void FinishNativeStash(AutomationPacket packet)
        {
            // Dropped silently when that confirmation no longer holds.
            if (HasNativeStashConnection(packet.World)) Transmit(packet, part => NetworkClient.Send(part));
        }

        internal void Send(int actor, AutomationPacket p)
        {
            // Actor -1 is delivered to the local client callback; other actors need a listed
            // connection with a live peer.
            if (actor == -1) { _client(p); return; }
            if (NetworkServer.connections.TryGetValue(actor, out NetworkConnectionToClient c) && PeerOwner(actor) != null)
                Transmit(p, packet => c.Send(packet));
        }

        internal void Broadcast(AutomationPacket p)
        {
            // Actors without a live peer are skipped by Send.
            foreach (int actor in Actors()) Send(actor, p);
        }

        public void Dispose()
        {
            // Removes both handlers; the serializers installed by the constructor stay in place.
            NetworkServer.UnregisterHandler<AutomationPacket>();
            NetworkClient.UnregisterHandler<AutomationPacket>();
        }

        private sealed class Peer
        {
            internal string Owner;
            /// <summary>
            /// Unscaled time of the last Hello, used for the 8-second freshness check.
            /// </summary>
            internal float Seen;
            internal bool Healthy;
            internal bool Stash;
            internal bool StashRefresh;
            internal bool StashSchedule;
            internal bool StashCraft;
            internal bool StashNative;
            internal bool StashTabSettings;
            internal NetworkConnectionToClient Connection;
            internal NetworkIdentity Identity;
            /// <summary>
            /// Scene reported in the last Hello, -1 when out of an area.
            /// </summary>
            internal int Area;
        }
        /// <summary>
        /// Buffered segments for one message, their byte total, and when the first one arrived.
        /// </summary>
        private sealed class Parts { internal byte[][] Chunks; internal int Bytes; internal float Started; }
    }
}
