/*
 * Shows remote players who hold a seat claim in a seated pose. Tick builds a new SittingNetwork
 * whenever the BedRuntime, world or character object changes, and hooks its delegates into the
 * bed. Each frame it undoes last frame's poses and matches visible claims to spawned players
 * standing near their claim. It then keeps, rebuilds or drops one SittingPose per player. Present
 * and AfterFrame apply the poses again at the seat anchor later in the frame. Detach unhooks the
 * bed and releases every pose.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal sealed class SittingPeers
    {
        /// <summary>
        /// Keyed by the claim's Player value, the same id that is looked up in
        /// NetworkClient.spawned.
        /// </summary>
        private readonly Dictionary<uint, Remote> _poses = new Dictionary<uint, Remote>();
        /// <summary>
        /// Maps a player id to the unscaled time before which a failed seat lookup for that player
        /// is not tried again.
        /// </summary>
        private readonly Dictionary<uint, float> _retry = new Dictionary<uint, float>();
        private BedRuntime _bed;
        private object _world;
        private object _character;

        internal SittingNetwork Network { get; private set; }
        internal bool HasPoses { get { return _poses.Count != 0; } }

        internal void Tick()
        {
            var save = SingletonBehaviour<GameSave>.Instance;
            var bed = BedRuntime.Instance;
            // If the save, world, character, bed or wire is missing, everything is torn down, so
            // the bed holds no delegate into an old network.
            if (save == null || save.CurrentWorld == null || GameSave.CurrentCharacter == null ||
                bed == null || bed.SittingWire == null) { Detach(); return; }
            // These are reference checks: a different bed, world or character object detaches the
            // old network before a new one is built and wired.
            if (_bed != bed || !ReferenceEquals(_world, save.CurrentWorld) || !ReferenceEquals(_character, GameSave.CurrentCharacter))
            {
                Detach();
                _bed = bed;
                _world = save.CurrentWorld;
                _character = GameSave.CurrentCharacter;
                // The callback returns true for seats outside the active scene, or for seats where
                // SittingNative.Find succeeds at slot 0.
                Network = new SittingNetwork(bed.SittingWire, seat =>
                    seat.Source.Scene != ScenePortalManager.ActiveSceneIndex || SittingNative.Find(seat, 0, out _));
                Network.ExternalReserved = bed.NpcSeatReserved;
                bed.SittingReservations = () => Network.Reservations;
                Network.OtherOccupied = bed.HammockOccupied;
                bed.SittingOccupied = Network.Occupied;
                bed.HammockValid = d => SittingNative.TryTarget(d, out _);
                bed.SittingServer = Network.Server;
                bed.SittingClient = Network.Client;
                bed.SittingTick = Network.Tick;
                Network.Tick(bed.SittingSession);
            }
            // Last frame's meshes, offsets and renderers are put back before any decision, so
            // poses never stack across frames.
            foreach (var remote in _poses.Values)
                remote.Pose.RestoreFrame();
            var live = new HashSet<uint>();
            // Outside multiplayer, during a scene transition or cutscene, or while disconnected,
            // live stays empty and the cleanup below removes every pose.
            if (GameManager.Multiplayer && !GameManager.SceneTransitioning && !Cutscene.Active &&
                !Cutscene.WithinMultipartCutscene && Network.Connected)
                foreach (var claim in Network.Visible)
                {
                    // Claims with Player 0, or with a seat in another scene, are skipped.
                    if (claim.Player == 0 || claim.Seat.Source.Scene != ScenePortalManager.ActiveSceneIndex)
                        continue;
                    NetworkIdentity identity;
                    if (!NetworkClient.spawned.TryGetValue(claim.Player, out identity) || identity == null)
                        continue;
                    var peer = identity.GetComponent<NetworkGamePlayer>();
                    var player = peer == null ? null : peer.player;
                    if (player == null || player.IsOwner || player.Sleeping || player.Dying ||
                        player.Mounted || !player.gameObject.activeInHierarchy)
                        continue;
                    // 0.49 is 0.7 squared, so a player more than 0.7 units from the claim's root
                    // is left unposed.
                    if ((player.transform.position - claim.Root).sqrMagnitude > .49f)
                        continue;
                    Remote remote;
                    // An existing pose is dropped and rebuilt if the player object, token, slot or
                    // seat has changed, or if its target is no longer valid.
                    if (_poses.TryGetValue(claim.Player, out remote) &&
                        (remote.Player != player || remote.Token != claim.Token || remote.Slot != claim.Slot || !remote.Target.Seat.Same(claim.Seat) || !SittingNative.Valid(remote.Target)))
                    {
                        Remove(claim.Player);
                        remote = null;
                    }
                    if (remote == null)
                    {
                        float wait;
                        if (_retry.TryGetValue(claim.Player, out wait) && Time.unscaledTime < wait) continue;
                        SittingTarget target;
                        if (!SittingNative.Find(claim.Seat, claim.Slot, out target))
                        {
                            // After a failed lookup the player is not tried again for 0.5 seconds
                            // of unscaled time, which scaled time and pauses do not affect.
                            _retry[claim.Player] = Time.unscaledTime + .5f;
                            continue;
                        }
                        remote = new Remote { Player = player, Pose = new SittingPose(player, target.Side, target.North), Target = target, Token = claim.Token, Slot = claim.Slot };
                        _poses.Add(claim.Player, remote);
                        _retry.Remove(claim.Player);
                    }
                    // Facing is forced toward the seat every frame that the claim stays live.
                    player.facingDirection = SittingActions.Facing(player, remote.Target.Facing);
                    live.Add(claim.Player);
                }
            // The keys are copied first because Remove changes the dictionary during the loop.
            foreach (var id in new List<uint>(_poses.Keys))
                if (!live.Contains(id)) Remove(id);
            // A retry entry is dropped once its player has no visible claim.
            foreach (var id in new List<uint>(_retry.Keys))
                if (!Network.Visible.Exists(c => c.Player == id)) _retry.Remove(id);
        }

        /// <summary>
        /// Applies and returns the first pose for this player whose target is valid. Otherwise it
        /// returns a default frame, with no pose attached.
        /// </summary>
        internal SittingFrame Present(Player player)
        {
            foreach (var remote in _poses.Values)
                if (remote.Player == player && SittingNative.Valid(remote.Target))
                    return remote.Pose.Begin(remote.Target.Anchor);
            return default(SittingFrame);
        }

        internal void AfterFrame()
        {
            foreach (var remote in _poses.Values)
                if (SittingNative.Valid(remote.Target))
                    remote.Pose.Apply(remote.Target.Anchor);
        }

        private void Remove(uint id)
        {
            Remote remote;
            if (_poses.TryGetValue(id, out remote))
                remote.Pose.Release(!Cutscene.Active && !GameManager.SceneTransitioning && !SittingActions.Busy(remote.Player));
            _poses.Remove(id);
        }

        internal void Cancel() { if (Network != null) Network.Cancel(); }

        /// <summary>
        /// Clears the network, nulls every delegate Tick set on the bed and releases all poses, so
        /// the next Tick starts a fresh session.
        /// </summary>
        internal void Detach()
        {
            if (Network != null) Network.Clear();
            if (_bed != null)
            {
                _bed.SittingReservations = null;
                _bed.SittingOccupied = null;
                _bed.HammockValid = null;
                _bed.SittingServer = null;
                _bed.SittingClient = null;
                _bed.SittingTick = null;
            }
            foreach (var id in new List<uint>(_poses.Keys))
                Remove(id);
            _retry.Clear();
            Network = null; _bed = null;
            _world = _character = null;
        }

        private sealed class Remote
        {
            internal Player Player;
            internal SittingPose Pose;
            internal SittingTarget Target;
            internal string Token;
            internal int Slot;
        }
    }
}
