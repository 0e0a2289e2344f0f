/*
 * Moves saved chest-tab records between storage anchors and carries storage messages between host
 * and clients over Mirror. StoragePickupTabs guards the tab string at a parcel's source and
 * target: it refuses to overwrite tabs that belong to someone else, and it clears the source only
 * after the native parcel is gone. StoragePacket is the single message type, serialized by hand
 * into a size-capped byte blob. StorageWire runs a nonce handshake through world progress strings
 * and tracks each client as a Peer. It passes packets onward only from clients that completed
 * Hello, and it splits large packets into numbered segments that are rebuilt per sender. Actor -1
 * is the local side, which Request and Send route straight to the callbacks without the network.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Each tab record is stored under StashTabsData.Key(anchor). An empty string means the anchor
    /// holds no tabs, and Read turns a missing value into empty, so callers only need to test
    /// Length.
    /// </summary>
    internal static class StoragePickupTabs
    {
        internal static string Read(AutomationAnchor anchor)
        {
            return SingletonBehaviour<GameSave>.Instance.GetProgressStringWorld(StashTabsData.Key(anchor)) ?? "";
        }

        /// <summary>
        /// Throws when the target already holds tabs. In recovery mode, a target holding exactly
        /// parcel.Tabs passes, so a retried restore that already wrote its own record is not
        /// blocked.
        /// </summary>
        internal static void CheckDestination(StorageParcel parcel, bool recovering = false)
        {
            string existing = Read(parcel.Target);
            if (existing.Length != 0 && (!recovering || existing != parcel.Tabs))
                throw new InvalidOperationException("This location still has saved Chest Tabs. Choose another spot.");
        }

        internal static void RestoreDestination(StorageParcel parcel)
        {
            CheckDestination(parcel, true);
            // Write skips the save call when the record already matches, so a repeated restore
            // only resets the revision key.
            Write(parcel.Target, parcel.Tabs);
        }

        /// <summary>
        /// The order matters: the tabs are verified first, then the native parcel is deleted and
        /// checked again, and the source record is cleared last. Any throw therefore leaves the
        /// tabs in place for a later recovery attempt.
        /// </summary>
        internal static void RemoveSource(StorageParcel parcel)
        {
            string current = Read(parcel.Source);
            // An empty source passes, for example when an earlier attempt already cleared it. Any
            // value other than the parcel's own means the tabs were changed in the meantime.
            if (current.Length != 0 && current != parcel.Tabs)
                throw new InvalidOperationException("Chest tabs changed. The storage transfer was retained for recovery.");
            if (AutomationNative.Saved(parcel.Source) != null)
                StoragePickupNative.DeleteParcel(parcel);
            // Checked again after deletion so that a source still saved aborts before the tab
            // record is erased.
            if (AutomationNative.Saved(parcel.Source) != null)
                throw new InvalidOperationException("Storage removal did not complete; saved recovery retained.");
            Write(parcel.Source, "");
        }

        /// <summary>
        /// Sets the record only when it differs, then blanks the anchor's revision key if it has a
        /// value, so every write also resets that revision state.
        /// </summary>
        private static void Write(AutomationAnchor anchor, string record)
        {
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            string key = StashTabsData.Key(anchor);
            if (Read(anchor) != record)
                save.SetProgressStringWorld(key, record, false);
            string revision = StashCoopStock.RevisionKey(anchor);
            if (!string.IsNullOrEmpty(save.GetProgressStringWorld(revision)))
                save.SetProgressStringWorld(revision, "", false);
        }
    }

    /// <summary>
    /// The one Mirror message type for all storage operations. Kind selects the meaning (a
    /// StorageWire constant, or 255 for a segment), and the other fields are reused depending on
    /// the kind.
    /// </summary>
    internal struct StoragePacket : NetworkMessage
    {
        internal byte Kind; internal string World, Id, Name;
        internal AutomationAnchor Source, Target;
        internal int Slots; internal bool Flag;
        internal byte[] Data, Extra;
        internal byte[] Encode()
        {
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.UTF8))
            {
                // The field order here must match Decode exactly. Null strings are written as
                // empty, so they read back as "" and never as null.
                w.Write(Kind); w.Write(World ?? ""); w.Write(Id ?? ""); w.Write(Name ?? "");
                Source.Write(w); Target.Write(w); w.Write(Slots); w.Write(Flag);
                AutomationData.WriteBytes(w, Data); AutomationData.WriteBytes(w, Extra);
                var bytes = stream.ToArray();
                // 4194304 bytes is 4 MiB. Decode and segment reassembly enforce the same cap, so
                // any packet that can be encoded also fits when rebuilt.
                if (bytes.Length > 4194304) throw new InvalidDataException("Currently unsupported storage transfer size.");
                return bytes;
            }
        }
        internal static StoragePacket Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length > 4194304) throw new InvalidDataException("Invalid storage packet.");
            using (var stream = new MemoryStream(bytes))
            using (var r = new BinaryReader(stream, Encoding.UTF8))
            {
                var p = new StoragePacket { Kind = r.ReadByte(), World = r.ReadString(), Id = r.ReadString(), Name = r.ReadString(),
                    Source = AutomationAnchor.Read(r), Target = AutomationAnchor.Read(r), Slots = r.ReadInt32(), Flag = r.ReadBoolean(),
                    Data = AutomationData.ReadBytes(r), Extra = AutomationData.ReadBytes(r) };
                // Leftover bytes mean the layout does not match, so the packet is rejected rather
                // than partly read.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected storage packet data.");
                return p;
            }
        }
    }

    internal sealed class StorageWire : IDisposable
    {
        /// <summary>
        /// Packet kinds. 255 is reserved for the segments that Transmit produces and Join consumes.
        /// </summary>
        internal const byte Hello = 1, State = 2, Pack = 3, Place = 4, Lock = 5, Ack = 6, Apply = 7, Release = 8, Notice = 9, Refresh = 10, Move = 11;
        /// <summary>
        /// Advert, Greeting and Accepted are progress-string key prefixes used by the handshake.
        /// ProtocolVersion must match exactly in a Hello, or the host ignores it.
        /// </summary>
        private const string Advert = "MelveLin.StoragePickup.Host.v2", Greeting = "MelveLin.StoragePickup.Hello.v2", Accepted = "MelveLin.StoragePickup.Accepted.v2.", ProtocolVersion = "0.0.152|2";
        /// <summary>
        /// Partial segment sets, keyed by sender plus segment id.
        /// </summary>
        private readonly Dictionary<string, Parts> _parts = new Dictionary<string, Parts>();
        /// <summary>
        /// Keyed by Mirror connectionId. An entry counts only while its stored Connection is still
        /// the live connection for that id.
        /// </summary>
        private readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
        private readonly Action<int, StoragePacket> _server;
        private readonly Action<StoragePacket> _client;
        private readonly Action<Exception> _error;
        /// <summary>
        /// Both nonces are regenerated whenever the world or the multiplayer mode changes, so
        /// acceptances written for an earlier session no longer match.
        /// </summary>
        private string _hostNonce, _clientNonce = Guid.NewGuid().ToString("N"), _knownWorld;
        private WorldData _world; private float _next; private bool _wasMulti;
        private int _lastArea = int.MinValue;
        internal bool Healthy = true;
        internal string Owner;
        internal string Session { get { return _hostNonce; } }
        internal bool IsHost { get { return !GameManager.Multiplayer || NetworkServer.active; } }
        internal bool Ready { get; private set; }
        internal StorageWire(Action<int, StoragePacket> server, Action<StoragePacket> client, Action<Exception> error)
        {
            _server = server; _client = client; _error = error;
            // Mirror carries the packet as one length-prefixed byte array produced by Encode and
            // read back by Decode.
            Writer<StoragePacket>.write = (w, p) => w.WriteBytesAndSize(p.Encode());
            Reader<StoragePacket>.read = r => StoragePacket.Decode(r.ReadBytesAndSize());
            NetworkServer.RegisterHandler<StoragePacket>(ReceiveServer, true);
            NetworkClient.RegisterHandler<StoragePacket>(ReceiveClient, true);
        }
        internal string PeerOwner(int actor)
        {
            // -1 is the local, non-networked actor, and it maps to this side's own Owner.
            if (actor == -1) return Owner;
            Peer peer; NetworkConnectionToClient conn;
            // The reference check ignores a stale peer entry whose connection id now belongs to a
            // different connection.
            return _peers.TryGetValue(actor, out peer) && NetworkServer.connections.TryGetValue(actor, out conn) && object.ReferenceEquals(conn, peer.Connection) ? peer.Owner : null;
        }
        internal NetworkGamePlayer PlayerFor(int actor)
        {
            NetworkConnectionToClient conn;
            Peer peer;
            // Returns a player only when the peer's connection and identity are unchanged, it
            // reported Healthy, and its last Hello is under 8 seconds old. Because Hello is sent
            // about every 1.25 s, several missed ticks in a row make the peer unavailable.
            return !NetworkServer.connections.TryGetValue(actor, out conn) || !conn.isAuthenticated || conn.identity == null || !_peers.TryGetValue(actor, out peer) || !object.ReferenceEquals(conn, peer.Connection) || !object.ReferenceEquals(conn.identity, peer.Identity) || !peer.Healthy || Time.unscaledTime - peer.Seen > 8f ? null : conn.identity.GetComponent<NetworkGamePlayer>();
        }
        internal bool IsHostActor(int actor)
        {
            if (!GameManager.Multiplayer) return actor == -1;
            NetworkConnectionToClient conn;
            return NetworkServer.active && NetworkServer.localConnection != null && NetworkServer.connections.TryGetValue(actor, out conn) && object.ReferenceEquals(conn, NetworkServer.localConnection);
        }
        internal bool InArea(int actor, int scene)
        {
            if (scene < 0) return false;
            if (actor == -1) return ScenePortalManager.ActiveSceneIndex == scene;
            // _peers[actor] cannot throw here, because PlayerFor returns non-null only after
            // finding the peer.
            return PlayerFor(actor) != null && _peers[actor].Area == scene;
        }
        internal bool AllReady
        {
            get
            {
                if (!GameManager.Multiplayer) return true;
                // On a client, this is the Ready flag the host last sent in a State packet.
                if (!NetworkServer.active) return Ready;
                foreach (var pair in NetworkServer.connections)
                {
                    Peer peer;
                    // Any connection, the host's own included, that lacks a fresh, healthy and
                    // matching Hello makes the whole session not ready.
                    if (!pair.Value.isAuthenticated || !_peers.TryGetValue(pair.Key, out peer) || !peer.Healthy || !object.ReferenceEquals(pair.Value, peer.Connection) || !object.ReferenceEquals(pair.Value.identity, peer.Identity) || Time.unscaledTime - peer.Seen > 8f) return false;
                }
                // An empty connection table counts as not ready.
                return NetworkServer.connections.Count > 0;
            }
        }
        internal List<int> Actors()
        {
            var list = new List<int>();
            if (!GameManager.Multiplayer) { list.Add(-1); return list; }
            // Lists only authenticated connections; outside multiplayer the list holds just -1.
            foreach (var pair in NetworkServer.connections) if (pair.Value.isAuthenticated) list.Add(pair.Key);
            return list;
        }
        internal int? ActorForOwner(string owner)
        {
            if (string.IsNullOrEmpty(owner)) return null;
            // Returns the first actor whose verified owner matches. Hello refuses a second live
            // peer with the same owner.
            foreach (int actor in Actors()) if (PeerOwner(actor) == owner) return actor;
            return null;
        }
        /// <summary>
        /// Runs the handshake at most every 1.25 s, unless the player's area changes first. On the
        /// host it accepts pending greetings and republishes the advert. On a client it keeps
        /// greeting until accepted, then sends Hello as a heartbeat.
        /// </summary>
        internal void Tick(GameSave save)
        {
            bool multi = GameManager.Multiplayer; var player = Player.Instance;
            if (!ReferenceEquals(_world, save.CurrentWorld) || _wasMulti != multi)
            {
                // A new world or multiplayer mode starts a fresh session: new nonces, no peers or
                // segments, not ready, and the throttle reset so the next step runs at once.
                _world = save.CurrentWorld; _wasMulti = multi; _hostNonce = Guid.NewGuid().ToString("N"); _clientNonce = Guid.NewGuid().ToString("N"); _knownWorld = null; _peers.Clear(); _parts.Clear(); Ready = false; _next = 0; _lastArea = int.MinValue;
                NetworkServer.RegisterHandler<StoragePacket>(ReceiveServer, true); NetworkClient.RegisterHandler<StoragePacket>(ReceiveClient, true);
            }
            if (!multi) { Ready = true; return; }
            // An area of -1 means the player is not in a scene that counts, such as the main menu,
            // a mine cart, a cutscene or a scene transition.
            int area = player != null && !player.IsMainMenuPlayer && !player.InMineCart && !Cutscene.InInstancedCustcene && !GameManager.SceneTransitioning ? ScenePortalManager.ActiveSceneIndex : -1;
            // Example: after a run at t=10 in area 3, a call at t=10.5 in area 3 returns early. A
            // call at t=10.5 in area 5 runs, and the next deadline becomes 11.75.
            if (Time.unscaledTime < _next && area == _lastArea) return; _next = Time.unscaledTime + 1.25f; _lastArea = area;
            if (NetworkServer.active)
                foreach (var pair in NetworkServer.connections)
                {
                    if (pair.Value.identity == null) continue;
                    // The greeting value has the form hostNonce|version|netId|owner|clientNonce
                    // and is written by the client further below.
                    string[] pending = (save.GetProgressStringWorld(Greeting + "." + pair.Value.identity.netId) ?? "").Split('|');
                    uint claimed;
                    // A greeting is accepted only if it names this host session and the same
                    // plugin version, and its netId equals the netId of this connection's
                    // identity.
                    if (pending.Length != 5 || pending[0] != _hostNonce || pending[1] != Plugin.Version || !uint.TryParse(pending[2], out claimed) || claimed != pair.Value.identity.netId) continue;
                    // Writes Accepted plus the owner, with the value hostNonce|clientNonce, which
                    // the client compares against its own nonces.
                    string key = Accepted + pending[3], value = _hostNonce + "|" + pending[4];
                    if (save.GetProgressStringWorld(key) != value) save.SetProgressStringWorld(key, value, true);
                }
            if (NetworkServer.active && save.GetProgressStringWorld(Advert) != Plugin.Version + "|" + _hostNonce) save.SetProgressStringWorld(Advert, Plugin.Version + "|" + _hostNonce, true);
            string[] host = (save.GetProgressStringWorld(Advert) ?? "").Split('|');
            // A missing or version-mismatched advert, or no local player yet, keeps the client
            // unready.
            if (host.Length != 2 || host[0] != Plugin.Version || NetworkClient.localPlayer == null) { Ready = false; return; }
            string acceptedValue = host[1] + "|" + _clientNonce;
            // Until the acceptance holds this exact host nonce and client nonce, the client keeps
            // rewriting its greeting and sends no Hello.
            if (save.GetProgressStringWorld(Accepted + Owner) != acceptedValue)
            {
                Ready = false;
                save.SetProgressStringWorld(Greeting + "." + NetworkClient.localPlayer.netId, host[1] + "|" + Plugin.Version + "|" + NetworkClient.localPlayer.netId + "|" + Owner + "|" + _clientNonce, true);
                return;
            }
            // Hello carries the owner id, the protocol string in Name, health in Flag, the client
            // nonce in Extra and the current area in Source.Scene.
            NetworkClient.Send(new StoragePacket { Kind = Hello, World = _knownWorld, Id = Owner, Name = ProtocolVersion, Flag = Healthy, Extra = Encoding.ASCII.GetBytes(_clientNonce), Source = new AutomationAnchor { Scene = area } });
        }
        private void ReceiveServer(NetworkConnectionToClient conn, StoragePacket p)
        {
            try
            {
                if (p.Kind == Hello)
                {
                    // Owner ids must be exactly 32 characters, and the reported scene must lie
                    // between -1 and short.MaxValue.
                    if (p.Name != ProtocolVersion || p.Id == null || p.Id.Length != 32 || !conn.isAuthenticated || conn.identity == null || p.Source.Scene < -1 || p.Source.Scene > short.MaxValue) return;
                    // A Hello that reuses the owner of another still-valid peer is dropped, so
                    // each owner maps to at most one connection.
                    foreach (var pair in _peers) if (pair.Key != conn.connectionId && PeerOwner(pair.Key) != null && pair.Value.Owner == p.Id) return;
                    // Each Hello refreshes Seen, which PlayerFor and AllReady use for their
                    // 8-second freshness check.
                    _peers[conn.connectionId] = new Peer { Owner = p.Id, Seen = Time.unscaledTime, Connection = conn, Identity = conn.identity, Healthy = p.Flag, Area = p.Source.Scene };
                    _server(conn.connectionId, p);
                }
                else if (PeerOwner(conn.connectionId) != null) { var full = Join(conn.connectionId.ToString(), p); if (full.HasValue) _server(conn.connectionId, full.Value); }
            }
            catch (Exception ex) { _error(ex); }
        }
        private void ReceiveClient(StoragePacket p)
        {
            try
            {
                // A client has only one sender, so its segment keys use the fixed name "host".
                var full = Join("host", p); if (!full.HasValue) return; p = full.Value;
                // A State packet tells the client whether it may send requests and which world the
                // host treats as current. That world is echoed back in later Hellos.
                if (p.Kind == State) { Ready = p.Flag; _knownWorld = p.World; }
                _client(p);
            }
            catch (Exception ex) { _error(ex); }
        }
        /// <summary>
        /// Packets of up to 16000 encoded bytes are sent unchanged; larger ones are split. For
        /// example, 40000 bytes gives (40000+15999)/16000 = 3 segments of 16000, 16000 and 8000
        /// bytes. Each segment is a Kind 255 packet sharing a fresh id, with Slots holding the
        /// total count and Name the index.
        /// </summary>
        private static void Transmit(StoragePacket p, Action<StoragePacket> send)
        {
            var bytes = p.Encode();
            const int size = 16000;
            if (bytes.Length <= size) { send(p); return; }
            string id = Guid.NewGuid().ToString("N");
            int parts = (bytes.Length + size - 1) / size;
            for (int i = 0; i < parts; i++)
            {
                int count = Math.Min(size, bytes.Length - i * size);
                var chunk = new byte[count];
                Buffer.BlockCopy(bytes, i * size, chunk, 0, count);
                send(new StoragePacket { Kind = 255, Id = id, Slots = parts, Name = i.ToString(), Data = chunk });
            }
        }
        private StoragePacket? Join(string sender, StoragePacket p)
        {
            if (p.Kind != 255) return p;
            int index;
            // 263 slots are enough for the 4 MiB cap: 262 x 16000 = 4192000 is just under 4194304,
            // while 263 x 16000 is above it.
            if (p.Slots < 1 || p.Slots > 263 || !int.TryParse(p.Name, out index) || index < 0 || index >= p.Slots || p.Data == null || p.Data.Length > 16000) throw new InvalidDataException("Invalid storage message segment.");
            string key = sender + "|" + p.Id;
            Parts pending;
            if (!_parts.TryGetValue(key, out pending))
            {
                // Transfers are short; expire abandoned segment sets.
                var stale = new List<string>();
                // Sets older than 15 seconds are dropped only when a new set starts. The limit of
                // 32 open sets is checked after that cleanup.
                foreach (var part in _parts) if (Time.unscaledTime - part.Value.Started > 15) stale.Add(part.Key);
                foreach (var old in stale) _parts.Remove(old);
                if (_parts.Count >= 32) throw new InvalidDataException("Too many pending storage messages.");
                pending = new Parts { Chunks = new byte[p.Slots][], Started = Time.unscaledTime };
                _parts.Add(key, pending);
            }
            if (pending.Chunks.Length != p.Slots) throw new InvalidDataException("Storage segment count changed.");
            // A duplicate segment is ignored and does not change the byte count.
            if (pending.Chunks[index] != null) return null;
            pending.Chunks[index] = p.Data; pending.Bytes += p.Data.Length;
            // The running total enforces the same 4 MiB cap as Decode before anything is
            // assembled.
            if (pending.Bytes > 4194304) throw new InvalidDataException("Storage message too large.");
            foreach (var chunk in pending.Chunks) if (chunk == null) return null;
            var all = new byte[pending.Bytes]; int offset = 0;
            foreach (var chunk in pending.Chunks) { Buffer.BlockCopy(chunk, 0, all, offset, chunk.Length); offset += chunk.Length; }
            // The set is removed before decoding, so a decode failure does not leave it pending.
            _parts.Remove(key); return StoragePacket.Decode(all);
        }
        private sealed class Peer
        {
            internal string Owner; internal float Seen; internal bool Healthy;
            internal NetworkConnectionToClient Connection; internal NetworkIdentity Identity; internal int Area;
        }
        private sealed class Parts { internal byte[][] Chunks; internal int Bytes; internal float Started; }
        /// <summary>
        /// Sends a request from the client to the host. Outside multiplayer it calls the server
        /// handler directly as actor -1. Otherwise the packet is dropped unless the client is
        /// ready, and Tick runs first so that a session change can clear Ready before anything is
        /// sent.
        /// </summary>
        internal void Request(StoragePacket p)
        {
            if (!GameManager.Multiplayer) { _server(-1, p); return; }
            if (!Ready) return;
            var save = SingletonBehaviour<GameSave>.Instance;
            if (save == null || save.CurrentWorld == null) return;
            Tick(save);
            if (Ready) Transmit(p, packet => NetworkClient.Send(packet));
        }
        internal void Send(int actor, StoragePacket p)
        {
            // -1 delivers straight to the local client callback.
            if (actor == -1) { _client(p); return; }
            NetworkConnectionToClient conn;
            // Only connections with a verified peer receive packets; all others are skipped
            // without notice.
            if (NetworkServer.connections.TryGetValue(actor, out conn) && PeerOwner(actor) != null) Transmit(p, packet => conn.Send(packet));
        }
        internal void Broadcast(StoragePacket p) { foreach (int actor in Actors()) Send(actor, p); }
        /// <summary>
        /// Unregisters both handlers. The static Writer and Reader delegates set in the constructor
        /// stay in place.
        /// </summary>
        public void Dispose()
        {
            NetworkServer.UnregisterHandler<StoragePacket>();
            NetworkClient.UnregisterHandler<StoragePacket>();
        }
    }
}
