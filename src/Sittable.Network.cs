/*
 * Arbitrates seat claims between host and clients over BedWire packets. The host keeps the
 * authoritative SittingSlots, checks Claim packets in Server, replies with Answer, and broadcasts
 * State snapshots to actors that report Capability. A client sends Claim through Request, becomes
 * owner when Client accepts a matching Answer, then sends a Pulse every .75s; the host extends a
 * present claim by 5s on each Pulse. Tick must run every frame with the current session id, and
 * all timing uses unscaledTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QFSW.QC;
using Mirror;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine;
using Wish;
using MelveLin;

namespace MelveLin {
sealed class SittingNetwork {
  internal const byte Claim = 20, Answer = 21, State = 22, Release = 23, Pulse = 24;
  /// <summary>
  /// This feature flag is checked on an actor before any seat packet is sent to it or accepted from
  /// it.
  /// </summary>
  internal const int Capability = 512;
  /// <summary>
  /// _live is an optional check that a claimed seat still exists; Present consults it last.
  /// </summary>
  readonly BedWire _wire; readonly Func<SittingSeat, bool> _live;
  readonly SittingSlots _slots = new SittingSlots();
  internal readonly List<SittingClaim> Visible = new List<SittingClaim>();
  internal Func<AutomationAnchor, bool> OtherOccupied;
  internal Func<SittingSeat, int, bool> ExternalReserved;
  /// <summary>
  /// The host reads its authoritative occupants, while clients read the last snapshot.
  /// </summary>
  internal List<SittingClaim> Reservations { get { return _wire.IsHost ? _slots.Occupants : Visible; } }
  internal bool Occupied(AutomationAnchor source) {
    foreach (SittingClaim claim in _slots.Occupants) if (claim.Seat.Source.Equals(source)) return true;
    foreach (SittingClaim claim in Visible) if (claim.Seat.Source.Equals(source)) return true;
    return false;
  }
  /// <summary>
  /// _token identifies the local claim, _until is the pending deadline, and _seen is when the last
  /// State snapshot arrived.
  /// </summary>
  string _session, _token; bool _pending, _owned; float _until, _nextPulse, _nextState, _seen;
  Action<int> _accepted;
  internal bool Pending { get { return _pending; } }
  internal bool Owned { get { return _owned; } }
  internal bool Connected { get { return _wire.Connected && !string.IsNullOrEmpty(_session); } }

  internal SittingNetwork(BedWire wire, Func<SittingSeat, bool> live) { _wire = wire; _live = live; }
  internal void Tick(string session) {
    // A new session drops every claim, and setting _nextState to 0 makes the host publish on the
    // same tick.
    if (session != _session) { Clear(); _session = session; _slots.Occupants.Clear(); _nextState = 0; }
    if (!Connected) { Clear(); return; }
    // Snapshots go stale after 4s without a State packet; an owned claim is also cancelled in that
    // case.
    if (Time.unscaledTime - _seen > 4) Visible.Clear();
    if (_pending && Time.unscaledTime > _until) Cancel();
    if (_owned) {
      if (Time.unscaledTime - _seen > 4) Cancel();
      else if (Time.unscaledTime >= _nextPulse) { _nextPulse = Time.unscaledTime + .75f; _wire.Request(new BedPacket { Kind = Pulse, World = _session, Id = _token }); }
    }
    // Every .5s the host releases claims that are past Until or no longer present, then publishes
    // even if nothing changed.
    if (_wire.IsHost && Time.unscaledTime >= _nextState) {
      _nextState = Time.unscaledTime + .5f;
      foreach (SittingClaim claim in _slots.Occupants.ToArray())
        if (Time.unscaledTime > claim.Until || !Present(claim)) _slots.Release(claim.Actor, claim.Token);
      Publish();
    }
  }
  /// <summary>
  /// Actor -1 is the host's own player. A claim stays present only while its peer owner and network
  /// id are unchanged, the actor keeps the capability and its reported area, and the player is
  /// awake, within 0.7 units (.49 squared) of the claimed root, and on a seat that is still live.
  /// </summary>
  bool Present(SittingClaim claim) {
    NetworkGamePlayer sender = claim.Actor == -1 ? null : _wire.PlayerFor(claim.Actor);
    Player player = claim.Actor == -1 ? Player.Instance : sender == null ? null : sender.player;
    if (claim.Owner != null && _wire.PeerOwner(claim.Actor) != claim.Owner) return false;
    if (claim.Player != 0 && (sender == null || sender.netId != claim.Player)) return false;
    if (!_wire.ActorFeatures(claim.Actor, Capability) || !_wire.InReportedArea(claim.Actor, claim.Seat.Source.Scene) || player == null || player.Sleeping) return false;
    if ((player.transform.position - claim.Root).sqrMagnitude >= .49f) return false;
    return _live == null || _live(claim.Seat);
  }
  /// <summary>
  /// A client-side pre-check against the last snapshot, where the local token's own claim doesn't
  /// block.
  /// </summary>
  internal bool Available(SittingSeat seat, int slot) {
    if (OtherOccupied != null && OtherOccupied(seat.Source)) return false;
    if (ExternalReserved != null && ExternalReserved(seat, slot)) return false;
    foreach (SittingClaim claim in Visible) if (claim.Seat.Source.SamePlace(seat.Source) && claim.Slot == slot && claim.Token != _token) return false;
    return true;
  }
  /// <summary>
  /// Only one request may be open at a time; the pending claim expires after 4s. The root travels
  /// in Extra, and the host rejects anything other than 12 bytes there.
  /// </summary>
  internal bool Request(SittingSeat seat, int slot, Vector3 root, Action<int> accepted) {
    if (!Connected || _pending || _owned) return false;
    _token = Guid.NewGuid().ToString("N"); _pending = true; _until = Time.unscaledTime + 4; _accepted = accepted;
    byte[] extra;
    using (MemoryStream stream = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(stream)) { SittingSeat.WriteVector(writer, root); extra = stream.ToArray(); }
    _wire.Request(new BedPacket { Kind = Claim, World = _session, Id = _token, Source = seat.Source, Slots = slot,
      Data = seat.Encode(), Extra = extra });
    return true;
  }
  internal void Cancel() {
    // Local state is reset before Release is sent, so a pending accept callback never fires.
    string token = _token; _token = null; _pending = _owned = false; _accepted = null;
    if (token != null && Connected) _wire.Request(new BedPacket { Kind = Release, World = _session, Id = token });
  }
  internal void Clear() { Cancel(); Visible.Clear(); }
  internal void Server(int actor, BedPacket packet) {
    if (!_wire.IsHost) return;
    // Hello gets an immediate snapshot for that actor alone.
    if (packet.Kind == BedWire.Hello) { Publish(actor); return; }
    // A snapshot may arrive after its sender has already changed maps.
    if (packet.World != _session) return;
    // Release republishes only when a claim was actually freed.
    if (packet.Kind == Release) { if (_slots.Release(actor, packet.Id)) Publish(); return; }
    if (packet.Kind == Pulse) { SittingClaim claim = _slots.For(actor); if (claim != null && claim.Token == packet.Id && Present(claim)) claim.Until = Time.unscaledTime + 5; return; }
    if (packet.Kind != Claim) return;
    // Any failure, including a decode error, is answered with an Answer whose Flag is unset, which
    // the client treats as a refusal.
    try {
      SittingSeat seat = SittingSeat.Decode(packet.Data);
      if (OtherOccupied != null && OtherOccupied(seat.Source))
        throw new InvalidOperationException("This seat is occupied.");
      if (!seat.Source.Equals(packet.Source) || packet.Slots < 0 || packet.Slots >= seat.Spaces ||
          !SittingSlots.Token(packet.Id) || !_wire.ActorFeatures(actor, Capability) || !_wire.InReportedArea(actor, seat.Source.Scene))
        throw new InvalidDataException("Seat is unavailable.");
      Vector3 root;
      if (packet.Extra == null || packet.Extra.Length != 12) throw new InvalidDataException("Invalid seat approach.");
      using (MemoryStream stream = new MemoryStream(packet.Extra)) using (BinaryReader reader = new BinaryReader(stream)) root = SittingSeat.ReadVector(reader);
      SittingClaim candidate = new SittingClaim { Actor = actor, Seat = seat, Root = root };
      Vector3 goal = seat.Approach(packet.Slots);
      float dx = root.x - goal.x, dy = root.y - goal.y;
      // 3.0625 is 1.75 squared, the largest allowed planar distance from the root to the slot's
      // approach point.
      if (dx * dx + dy * dy > 3.0625f || !Present(candidate)) throw new InvalidDataException("Move closer to the seat.");
      NetworkGamePlayer sender = actor == -1 ? null : _wire.PlayerFor(actor);
      // Stale claims are purged first so they can't block this claim.
      foreach (SittingClaim old in _slots.Occupants.ToArray()) if (Time.unscaledTime > old.Until || !Present(old)) _slots.Release(old.Actor, old.Token);
      SittingClaim claim = _slots.Claim(actor, sender == null ? 0 : sender.netId, packet.Id, seat,
        packet.Slots, root, Time.unscaledTime, ExternalReserved);
      if (claim == null) throw new InvalidOperationException("This seat is occupied."); claim.Owner = _wire.PeerOwner(actor);
      Publish();
      // The Answer carries the slot and seat as stored in the claim, and the client hands that
      // slot to its callback.
      _wire.Send(actor, new BedPacket { Kind = Answer, World = _session, Id = packet.Id, Flag = true, Slots = claim.Slot, Data = claim.Seat.Encode() });
    } catch (Exception) { _wire.Send(actor, new BedPacket { Kind = Answer, World = _session, Id = packet.Id }); }
  }
  /// <summary>
  /// Layout: a claim count followed by each claim. It goes to one actor, or to every capable actor
  /// when none is given.
  /// </summary>
  void Publish(int? actor = null) {
    if (string.IsNullOrEmpty(_session)) return;
    byte[] data;
    using (MemoryStream stream = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(stream)) {
      writer.Write(_slots.Occupants.Count);
      foreach (SittingClaim claim in _slots.Occupants) claim.Write(writer);
      data = stream.ToArray();
    }
    BedPacket packet = new BedPacket { Kind = State, World = _session, Data = data };
    if (actor.HasValue) { if (_wire.ActorFeatures(actor.Value, Capability)) _wire.Send(actor.Value, packet); }
    else foreach (int id in _wire.Actors()) if (_wire.ActorFeatures(id, Capability)) _wire.Send(id, packet);
  }
  internal void Client(BedPacket packet) {
    if (packet.World != _session) return;
    if (packet.Kind == Answer) {
      // Only the Answer for the current pending token counts; a refusal or an out-of-range slot
      // cancels and sends Release.
      if (!_pending || packet.Id != _token) return;
      if (!packet.Flag) { Cancel(); return; }
      SittingSeat seat = SittingSeat.Decode(packet.Data);
      if (packet.Slots < 0 || packet.Slots >= seat.Spaces) { Cancel(); return; }
      _pending = false; _owned = true; _seen = Time.unscaledTime; _nextPulse = 0;
      // The callback is cleared before it is invoked, so it runs once.
      Action<int> done = _accepted; _accepted = null; if (done != null) done(packet.Slots); return;
    }
    if (packet.Kind != State) return;
    try {
      List<SittingClaim> occupied = new List<SittingClaim>();
      // The snapshot is rejected if it is larger than 7900 bytes, holds more than 32 claims,
      // repeats a player or a place-and-slot pair, or has trailing bytes. A rejected snapshot
      // leaves Visible as it was.
      if (packet.Data == null || packet.Data.Length > 7900) throw new InvalidDataException("Invalid seats snapshot.");
      using (MemoryStream stream = new MemoryStream(packet.Data)) using (BinaryReader reader = new BinaryReader(stream)) {
        int count = reader.ReadInt32();
        if (count < 0 || count > 32) throw new InvalidDataException("Invalid seat count.");
        while (count-- > 0) {
          SittingClaim claim = SittingClaim.Read(reader);
          foreach (SittingClaim old in occupied) if (old.Player == claim.Player || old.Seat.Source.SamePlace(claim.Seat.Source) && old.Slot == claim.Slot)
              throw new InvalidDataException("Duplicate seat occupancy.");
          occupied.Add(claim);
        }
        if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected seat snapshot.");
      }
      Visible.Clear(); Visible.AddRange(occupied); _seen = Time.unscaledTime;
      // If the host no longer lists this client's token, local ownership ends.
      if (_owned && !Visible.Exists(c => c.Token == _token)) Cancel();
    } catch (IOException) { }
  }
}
}
