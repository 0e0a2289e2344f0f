/*
 * Handles player partnerships on both host and client, plus a world-wide directory of NPC
 * marriages. On the host, ReadLifeHello records each actor's profile and reconciles it with
 * _lifeBook. ServerLife runs the request, answer and end packets, and PublishLife broadcasts a
 * roster built from the profiles and the book. On the client, ClientLife applies roster, offer,
 * commit, ended and notice packets to local fields and character save keys. Endings pass through
 * EndLifeOnHost for the host's book and ApplyLifeEnding for each character's save. The NPC region
 * loads the directory from the world save, accepts per-actor spouse reports on the host and sends
 * snapshots to clients that advertise LynnDialogueFeature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MemoryPack;
using Mirror;
using UnityEngine;
using ZeroFormatter;
using Wish;

namespace MelveLin
{
   public sealed partial class BedRuntime : MonoBehaviour
   {
      #region Life partnerships
      /// <summary>
      /// Reads a partnership hello in this order: a version byte, a consent string, a flag with an
      /// optional pair, and for version 2 a list of endings. Input that is malformed, oversized or
      /// unowned is dropped without a reply. An ending that does not name the sender throws
      /// instead.
      /// </summary>
      private void ReadLifeHello(int actor, byte[] data) {
         if (_lifeError != null || data == null || data.Length > 7800) return;
         string owner = _wire.PeerOwner(actor);
         NetworkGamePlayer playerRef = _wire.PlayerFor(actor);
         // The owner must pass LifePair.GuidId and the actor must have a live player object;
         // otherwise nothing is recorded.
         if (!LifePair.GuidId(owner) || playerRef == null) return;
         using MemoryStream stream = new MemoryStream(data);
         using BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
         // ReadByte returns 0–255 here, so only the values 1 and 2 get past the next check.
         int version = reader.ReadByte();
         if (version < 1 || version > 2) return;
         var profile = new LifeProfile { Owner = owner, Player = playerRef.netId, Consent = reader.ReadString() };
         // Caps the consent string at 32 characters. That matches the token length checked
         // elsewhere before a token is stored.
         if (profile.Consent.Length > 32) return;
         if (reader.ReadBoolean()) profile.Pair = LifePair.Read(reader);
         // Ending records require version 2. Version 1 never grants this
         // capability to any actor, even if a hostile peer appends bytes.
         List<LifeEnding> endings = version == 2
            ? LifeEnding.ReadList(reader, 128)
            : new List<LifeEnding>();
         // Every byte must be consumed, so a payload with trailing data is rejected. A supplied
         // pair must also name this owner as one of its two members (Role 0 means not a member).
         if (stream.Position != stream.Length || (profile.Pair != null && profile.Pair.Role(owner) == 0)) return;
         // All endings are checked before any is applied. If one list entry belongs to someone
         // else, none of them take effect.
         foreach (LifeEnding ending in endings) if (!ending.Includes(owner))
            throw new InvalidDataException("Ended partnership belongs to another character.");
         // Endings go into the host book before the profile's own pair is examined, so a pair
         // ended in this same hello is then caught by IsEnded below.
         foreach (LifeEnding ending in endings) EndLifeOnHost(ending, owner);
         // The profile is stored before the pair checks, so it stays recorded even when the
         // conflict branch below returns early.
         _lifeProfiles[actor] = profile;
         if (profile.Pair != null)
         {
            // The host already holds an ending for this pair. The client is told, the stale pair
            // is dropped from the profile, and the roster is republished without adding the pair
            // back.
            if (_lifeBook.IsEnded(profile.Pair))
            {
               SendLifeEnding(actor, LifeEnding.From(profile.Pair));
               profile.Pair = null;
               PublishLife(actor);
               return;
            }
            // Add failing means the book disagrees with this pair. The actor gets a notice and no
            // roster publish, and the pair is left on the stored profile.
            if (!_lifeBook.Add(profile.Pair))
            {
               _wire.Send(actor, new BedPacket { Kind = LifeNotice, World = _session, Name = "This world's partnership record conflicts with this character." });
               return;
            }
            SaveLifeBook();
         }
         LifePair existing = _lifeBook.For(owner);
         // Looks for an ending whose id equals the character's pending consent token and which
         // names this owner.
         LifeEnding ended = _lifeBook.Ended.Find(end => end.Id == profile.Consent && end.Includes(owner));
         // A character with no pair but a consent token for an ended partnership has that token
         // cleared and is sent the ending, so it can clear its own saved consent.
         if (profile.Pair == null && ended != null)
         {
            profile.Consent = "";
            SendLifeEnding(actor, ended);
         }
         // The book holds a pair for this owner, but the character arrived without one while its
         // consent matches the pair id. The commit is resent so the client can finish saving it.
         if (existing != null && profile.Pair == null && profile.Consent == existing.Id)
            _wire.Send(actor, new BedPacket { Kind = LifeCommit, World = _session, Id = existing.Id, Data = existing.Encode() });
         PublishLife(actor);
      }

      /// <summary>
      /// Writes the serialized book to the world save only when it differs from what is already
      /// stored there.
      /// </summary>
      private void SaveLifeBook()
      {
         GameSave save = SingletonBehaviour<GameSave>.Instance;
         string saved = _lifeBook.Saved;
         if (save.GetProgressStringWorld(LifeBookKey) != saved)
            save.SetProgressStringWorld(LifeBookKey, saved, true);
      }

      /// <summary>
      /// An owner counts as busy when the book already partners them or when they take part in any
      /// pending request.
      /// </summary>
      private bool LifeBusy(string owner) {
         if (_lifeBook.For(owner) != null) return true;
         foreach (LifePending pending in _lifeRequests.Values)
            if (pending.Pair.Role(owner) != 0) return true;
         return false;
      }

      /// <summary>
      /// Rebuilds the roster from actors that have a player object and a profile whose owner still
      /// matches the peer's current owner. At most 32 rows are built.
      /// </summary>
      private void PublishLife(int? recipient = null) {
         var rows = new List<LifePlayerRow>();
         foreach (int actor in _wire.Actors()) {
            NetworkGamePlayer playerRef = _wire.PlayerFor(actor);
            if (playerRef == null || !_lifeProfiles.TryGetValue(actor, out LifeProfile profile) ||
                profile.Owner != _wire.PeerOwner(actor)) continue;
            LifePair pair = _lifeBook.For(profile.Owner);
            rows.Add(new LifePlayerRow {
               Owner = profile.Owner, Name = LifeName(playerRef.playerName), NetId = playerRef.netId,
               Partner = pair == null ? "" : pair.Other(profile.Owner),
               Role = pair == null ? (byte)0 : pair.Role(profile.Owner),
               Available = profile.Pair == null && !LifeBusy(profile.Owner)
            });
            if (rows.Count == 32) break;
         }
         using MemoryStream stream = new MemoryStream();
         using BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
         // Wire format: an Int32 count, then per row the owner, name, netId (UInt32), partner,
         // role byte and availability flag. ClientLife reads this back in the same order.
         writer.Write(rows.Count);
         foreach (LifePlayerRow row in rows) {
            writer.Write(row.Owner); writer.Write(row.Name); writer.Write(row.NetId);
            writer.Write(row.Partner); writer.Write((byte)row.Role); writer.Write(row.Available);
         }
         byte[] bytes = stream.ToArray();
         // A changed roster goes to everyone. An unchanged one goes only to the given recipient.
         // For example, a newcomer joining an otherwise identical roster gets the cached bytes
         // alone.
         bool changed = _lifeRosterCache == null || !SameBytes(_lifeRosterCache, bytes);
         _lifeRosterCache = bytes;
         var packet = new BedPacket { Kind = LifeRoster, World = _session, Data = bytes };
         if (changed) _wire.Broadcast(packet);
         else if (recipient.HasValue) _wire.Send(recipient.Value, packet);
      }

      /// <summary>
      /// Compares two byte arrays element by element. Both must be non-null, which the caller
      /// ensures by checking the cache first.
      /// </summary>
      private static bool SameBytes(byte[] a, byte[] b) {
         if (a.Length != b.Length) return false;
         for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
         return true;
      }

      /// <summary>
      /// Remembers closed request tokens in a bounded set, so a closed id cannot be reopened or
      /// re-offered. Only GUID-form tokens are kept, and a duplicate is not queued twice. Past 1024
      /// entries the oldest is evicted first; the 1025th token pushes out the first.
      /// </summary>
      private void CloseLifeToken(string token) {
         if (!LifePair.GuidId(token) || !_lifeClosed.Add(token)) return;
         _lifeClosedOrder.Enqueue(token);
         while (_lifeClosedOrder.Count > 1024) _lifeClosed.Remove(_lifeClosedOrder.Dequeue());
      }

      /// <summary>
      /// Cancels a pending request. The token is closed before removal, so the same id cannot be
      /// requested again. Both participants get the message, and the roster is republished so their
      /// availability updates.
      /// </summary>
      private void StopLifeRequest(LifePending pending, string message)
      {
         CloseLifeToken(pending.Pair.Id);
         _lifeRequests.Remove(pending.Pair.Id);
         var stop = new BedPacket { Kind = LifeNotice, World = _session, Id = pending.Pair.Id, Name = message };
         _wire.Send(pending.First, stop);
         _wire.Send(pending.Second, stop);
         PublishLife();
      }

      /// <summary>
      /// Returns false for kinds outside the partnership range, leaving them to other handlers. Any
      /// exception thrown inside becomes a LifeNotice to the sender carrying the exception message.
      /// </summary>
      private bool ServerLife(int actor, BedPacket packet) {
         if (packet.Kind < LifeRoster || packet.Kind > LifeEnded) return false;
         try {
            // While partnership data is in an error state, every partnership packet is answered
            // with that error.
            if (_lifeError != null) throw new InvalidOperationException(_lifeError);
            if (packet.Kind == LifeEnd)
            {
               LifeEnding ending = ReadLifeEnding(packet);
               string owner = _wire.PeerOwner(actor);
               // An ending from an actor with no player, or one that does not name the sender, is
               // ignored without a reply.
               if (_wire.PlayerFor(actor) == null || !ending.Includes(owner)) return true;
               EndLifeOnHost(ending, owner);
               SendLifeEnding(actor, ending);
               PublishLife();
            }
            else if (packet.Kind == LifeRequest) {
               // The same requester repeating a live request id gets the stored offer back, so a
               // resend does not create a second request.
               if (_lifeRequests.TryGetValue(packet.Id, out LifePending existing) && existing.First == actor)
               {
                  var resend = new BedPacket { Kind = LifeOffer, World = _session, Id = packet.Id, Data = existing.Pair.Encode() };
                  _wire.Send(actor, resend);
                  return true;
               }
               // The requester must advertise feature bit 8. The id must be an unclosed GUID
               // token, and Slots must be 1 or 2.
               if (!_wire.ActorFeatures(actor, 8) ||
                   _lifeClosed.Contains(packet.Id) || !LifePair.GuidId(packet.Id) ||
                   packet.Slots < 1 || packet.Slots > 2)
                  throw new InvalidOperationException("Partnership request is unavailable.");
               if (!_lifeProfiles.TryGetValue(actor, out LifeProfile first) || first.Owner != _wire.PeerOwner(actor) ||
                   first.Pair != null || LifeBusy(first.Owner))
                  throw new InvalidOperationException("You already have a partner or pending request.");
               // The target is found by the owner string in packet.Name. Both the stored profile
               // and the live peer owner must match it, and the target needs a player object.
               int second = int.MinValue;
               LifeProfile target = null;
               foreach (var item in _lifeProfiles)
                  if (item.Key != actor && item.Value.Owner == packet.Name &&
                      _wire.PeerOwner(item.Key) == packet.Name && _wire.PlayerFor(item.Key) != null) {
                     second = item.Key; target = item.Value; break;
                  }
               if (target == null || !_wire.ActorFeatures(second, 8) ||
                   target.Pair != null || LifeBusy(target.Owner))
                  throw new InvalidOperationException("That player is unavailable or already partnered.");
               NetworkGamePlayer one = _wire.PlayerFor(actor), other = _wire.PlayerFor(second);
               // At most 32 requests may be pending on the host at once.
               if (one == null || other == null || _lifeRequests.Count >= 32)
                  throw new InvalidOperationException("Partner is unavailable.");
               // Slots picks the requester's role. With 1, the requester becomes Wife and the
               // target Husband; with 2 it is the reverse. Display names are cleaned through
               // LifeName.
               var pair = new LifePair {
                  Id = packet.Id,
                  Wife = packet.Slots == 1 ? first.Owner : target.Owner,
                  Husband = packet.Slots == 1 ? target.Owner : first.Owner,
                  WifeName = LifeName((packet.Slots == 1 ? one : other).playerName),
                  HusbandName = LifeName((packet.Slots == 1 ? other : one).playerName)
               };
               // The request expires 60 unscaled seconds from now. Expiry is only checked when an
               // answer arrives.
               _lifeRequests.Add(pair.Id, new LifePending { First = actor, Second = second, Pair = pair, Until = Time.unscaledTime + 60f });
               var offer = new BedPacket { Kind = LifeOffer, World = _session, Id = pair.Id, Data = pair.Encode() };
               _wire.Send(actor, offer); _wire.Send(second, offer); PublishLife();
            }
            else if (packet.Kind == LifeAnswer)
            {
               // Only the second actor may accept. The requester may only send a decline, which
               // cancels; anything else from anyone is silently ignored.
               if (!_lifeRequests.TryGetValue(packet.Id, out LifePending pending) ||
                   (pending.Second != actor && (pending.First != actor || packet.Flag))) return true;
               if (!packet.Flag) { StopLifeRequest(pending, "Partnership request declined."); return true; }
               // Before committing, rechecks the deadline, that both peers still have owners, and
               // that neither member gained a partner in the book meanwhile.
               if (Time.unscaledTime > pending.Until || _wire.PeerOwner(pending.First) == null ||
                   _wire.PeerOwner(pending.Second) == null || _lifeBook.For(pending.Pair.Wife) != null ||
                   _lifeBook.For(pending.Pair.Husband) != null) {
                  StopLifeRequest(pending, "Partnership request expired or changed."); return true;
               }
               // Order matters: the book is updated and saved before the request is removed and
               // its token closed, and only then are both sides sent the commit.
               if (!_lifeBook.Add(pending.Pair)) throw new InvalidOperationException("Partnership is unavailable.");
               SaveLifeBook();
               _lifeRequests.Remove(pending.Pair.Id);
               CloseLifeToken(pending.Pair.Id);
               var start = new BedPacket { Kind = LifeCommit, World = _session, Id = pending.Pair.Id, Data = pending.Pair.Encode() };
               _wire.Send(pending.First, start); _wire.Send(pending.Second, start); PublishLife();
            }
         } catch (Exception e) {
            _wire.Send(actor, new BedPacket { Kind = LifeNotice, World = _session, Id = packet.Id, Name = e.Message });
         }
         return true;
      }

      /// <summary>
      /// Applies host partnership packets on the client. It returns false for kinds outside the
      /// partnership range. Roster parse errors are thrown out of this method rather than caught
      /// here.
      /// </summary>
      private bool ClientLife(BedPacket packet) {
         if (packet.Kind < LifeRoster || packet.Kind > LifeEnded) return false;
         if (packet.Kind == LifeEnded) {
            LifeEnding ending = ReadLifeEnding(packet);
            // Endings that do not name this character, or that arrive while partnership data is in
            // error, are ignored.
            if (!ending.Includes(_wire.Owner) || _lifeError != null) return true;
            if (_marriageError) { _lifeStatus = "Player marriage data needs attention before ending this partnership."; return true; }
            try { ApplyLifeEnding(ending); } catch (Exception e) { _lifeStatus = "Could not save ended partnership: " + e.Message; }
         } else if (packet.Kind == LifeRoster) {
            using MemoryStream stream = new MemoryStream(packet.Data);
            using BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
            int count = reader.ReadInt32();
            // Rejects a negative or over-32 count before any rows are allocated.
            if (count < 0 || count > 32) throw new InvalidDataException("Invalid partnership roster.");
            var rows = new List<LifePlayerRow>(); var seen = new HashSet<string>();
            while (count-- > 0) {
               var row = new LifePlayerRow {
                  Owner = reader.ReadString(), Name = reader.ReadString(), NetId = reader.ReadUInt32(),
                  Partner = reader.ReadString(), Role = reader.ReadByte(), Available = reader.ReadBoolean()
               };
               // Each owner must be a unique GUID. Names and partners are capped at 32 characters
               // and roles at 2.
               if (!LifePair.GuidId(row.Owner) || !seen.Add(row.Owner) || row.Name.Length > 32 ||
                   row.Role > 2 || row.Partner.Length > 32) throw new InvalidDataException("Invalid partnership player.");
               rows.Add(row);
            }
            if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected partnership roster.");
            // The local roster is replaced only after every row and the exact stream length have
            // been validated, so a bad packet leaves the previous roster intact.
            _lifeRoster.Clear(); _lifeRoster.AddRange(rows);
         } else if (packet.Kind == LifeOffer) {
            LifePair pair = LifePair.Decode(packet.Data);
            // An offer is ignored if its id mismatches the packet, is closed or already ended
            // locally, does not include this character, or arrives while already partnered or in
            // error.
            if (pair.Id != packet.Id || _lifeClosed.Contains(pair.Id) ||
                _lifeEndings.Exists(end => end.Id == pair.Id) || pair.Role(_wire.Owner) == 0 ||
                _lifePair != null || _lifeError != null) return true;
            // Only the first offer is held; later offers are dropped until this one is cleared.
            if (_lifeOffer != null) return true;
            _lifeOffer = pair; _lifeUntil = Time.unscaledTime + 60f;
            // The prompt message is skipped when this character's consent already equals the offer
            // id.
            if (_lifeConsent != pair.Id) PreviewMessage("Partners: partner request from " + pair.NameFor(pair.Other(_wire.Owner)) + ". Open Settings > Partners or close menus to respond.");
         } else if (packet.Kind == LifeCommit) {
            LifePair pair = LifePair.Decode(packet.Data);
            if (pair.Id != packet.Id || pair.Role(_wire.Owner) == 0 || _lifeError != null ||
                (_lifePair != null && !_lifePair.Same(pair))) return true;
            if (_lifeEndings.Exists(end => end.Id == pair.Id)) return true;
            // With no current pair, a commit is accepted only if this character consented to that
            // exact id.
            if (_lifePair == null && _lifeConsent != pair.Id) return true;
            if (_lifePair != null && _lifePair.Same(pair)) return true;
            try
            {
               // The character key is saved before _lifePair is assigned. If saving throws,
               // _lifePair stays null, so a later commit for the same pair is tried again.
               if (_lifePair == null) SaveLifeCharacter(LifeKey, pair.Saved);
               _lifePair = pair;
               CloseLifeToken(pair.Id);
               if (_lifePrompt != null) _lifePrompt.Dispose();
               _lifePrompt = null; _lifeOffer = null; _lifeRequest = null; _lifeStatus = null;
               PreviewMessage("Partners: Partnered with " + pair.NameFor(pair.Other(_wire.Owner)) + ". Your role: " + RoleName(pair.Role(_wire.Owner)) + ".");
            }
            catch (Exception e)
            {
               // The retry message is shown once; repeat failures only refresh the status while it
               // still starts with "Saving".
               if (_lifeStatus == null || !_lifeStatus.StartsWith("Saving")) PreviewMessage("Partners: saving partnership will retry.");
               _lifeStatus = "Saving partnership: " + e.Message;
            }
         } else if (packet.Kind == LifeNotice && (_lifeRequest == packet.Id ||
                    (_lifeOffer != null && _lifeOffer.Id == packet.Id))) {
            CloseLifeToken(packet.Id);
            if (_lifePrompt != null) _lifePrompt.Dispose(); _lifePrompt = null; _lifeOffer = null; _lifeRequest = null;
            _lifeStatus = packet.Name; PreviewMessage("Partners: " + packet.Name);
         } else if (packet.Kind == LifeNotice) { _lifeStatus = packet.Name; PreviewMessage("Partners: " + packet.Name); }
         return true;
      }

      /// <summary>
      /// Returns the partner's netId from the roster, or 0 when there is no pair or the partner is
      /// not listed.
      /// </summary>
      private uint LifePartnerPlayer() {
         if (_lifePair == null) return 0;
         string partner = _lifePair.Other(_wire.Owner);
         foreach (LifePlayerRow row in _lifeRoster) if (row.Owner == partner) return row.NetId;
         return 0;
      }

      /// <summary>
      /// Host-side check that two actors are partnered with each other in the book. It returns
      /// false when either actor has no owner.
      /// </summary>
      private bool LifePartners(int first, int second) {
         string firstOwner = _wire.PeerOwner(first), secondOwner = _wire.PeerOwner(second);
         if (firstOwner == null || secondOwner == null) return false;
         LifePair pair = _lifeBook.For(firstOwner);
         return pair != null && pair.Other(firstOwner) == secondOwner;
      }

      /// <summary>
      /// The expected id stops a stale UI from ending a different partnership. The ending is
      /// applied to the local save first, and the host book or request follows only if that
      /// succeeded.
      /// </summary>
      internal void EndLifePartner(string expectedPair) {
         if (!GetLifeUi().CanEnd || _lifePair == null || _lifePair.Id != expectedPair) return;
         LifeEnding ending = LifeEnding.From(_lifePair);
         try
         {
            ApplyLifeEnding(ending);
            if (_wire.IsHost) { EndLifeOnHost(ending, _wire.Owner); PublishLife(); }
            else if (_wire.Connected)
               _wire.Request(new BedPacket { Kind = LifeEnd, World = _session, Id = ending.Id, Data = LifeEndingBytes(ending) });
         }
         catch (Exception e) { _lifeStatus = "Could not end partnership: " + e.Message; }
      }

      private static byte[] LifeEndingBytes(LifeEnding ending) {
         using MemoryStream stream = new MemoryStream();
         using BinaryWriter writer = new BinaryWriter(stream);
         ending.Write(writer);
         return stream.ToArray();
      }

      /// <summary>
      /// An ending packet must be exactly 48 bytes, and its decoded id must equal the packet id.
      /// </summary>
      private static LifeEnding ReadLifeEnding(BedPacket packet) {
         if (packet.Data == null || packet.Data.Length != 48)
            throw new InvalidDataException("Invalid ended partnership packet.");
         using MemoryStream stream = new MemoryStream(packet.Data);
         using BinaryReader reader = new BinaryReader(stream);
         LifeEnding ending = LifeEnding.Read(reader);
         if (ending.Id != packet.Id) throw new InvalidDataException("Ended partnership token changed.");
         return ending;
      }

      private void SendLifeEnding(int actor, LifeEnding ending) => _wire.Send(actor,
         new BedPacket { Kind = LifeEnded, World = _session, Id = ending.Id, Data = LifeEndingBytes(ending) });

      /// <summary>
      /// Records an ending in the host book. The ending must name the given owner. Repeating an id
      /// with identical content does nothing; the same id with different content throws.
      /// </summary>
      private void EndLifeOnHost(LifeEnding ending, string owner) {
         if (!ending.Includes(owner)) throw new InvalidDataException("Only a partner can end this partnership.");
         LifeEnding seen = _lifeBook.Ended.Find(end => end.Id == ending.Id);
         if (seen != null) {
            if (!seen.Same(ending)) throw new InvalidDataException("Ended partnership identity changed.");
            return;
         }
         // The serialized book is snapshotted so that a failed End or save reloads the previous
         // book before rethrowing.
         string previous = _lifeBook.Saved;
         try {
            // When End reports no change, nothing else is touched.
            if (!_lifeBook.End(ending)) return;
            SaveLifeBook();
         } catch { _lifeBook = LifeBook.Load(previous); throw; }
         // Profiles holding this pair, or a consent token for it from a member, are cleared and
         // sent the ending.
         foreach (var item in _lifeProfiles)
            if (ending.Matches(item.Value.Pair) ||
                (item.Value.Consent == ending.Id && ending.Includes(item.Value.Owner))) {
               item.Value.Pair = null; item.Value.Consent = ""; SendLifeEnding(item.Key, ending);
            }
         // StopLifeRequest removes entries from _lifeRequests, so the loop walks a copy.
         foreach (LifePending pending in new List<LifePending>(_lifeRequests.Values))
            if (ending.Matches(pending.Pair)) StopLifeRequest(pending, "Partnership ended.");
         foreach (Proposal proposal in new List<Proposal>(_proposals.Values))
            if (ending.Matches(proposal.Record.Pair))
               StopProposal(proposal, "Partnership ended. No unused Engagement Ring was consumed.");
         // A running preview is stopped only when both of its actors are members of the ending.
         if (_previewHost != null && _previewHost.Scene.Mode != StageMode.Idle &&
             ending.Includes(_wire.PeerOwner(_previewHost.First)) &&
             ending.Includes(_wire.PeerOwner(_previewHost.Second))) StopPreviewHost("Partnership ended.", false);
         if (_weddingHost != null && ending.Matches(_weddingHost.Plan.Engagement.Pair))
            CloseWeddingHost("The partnership ended; this ceremony is cancelled.");
      }

      /// <summary>
      /// On the host, replays this character's stored endings into the book once per session, and
      /// again whenever the number of endings changes.
      /// </summary>
      private void SyncLifeEndings() {
         if (!_wire.IsHost || (_lifeEndingSession == _session && _lifeEndingCount == _lifeEndings.Count)) return;
         foreach (LifeEnding ending in _lifeEndings) EndLifeOnHost(ending, _wire.Owner);
         _lifeEndingSession = _session;
         _lifeEndingCount = _lifeEndings.Count;
      }

      /// <summary>
      /// Saves an ending to the character. "current" means it hits the active pair, or the pending
      /// consent when there is no pair. An ending that is already stored and not current changes
      /// nothing.
      /// </summary>
      private void ApplyLifeEnding(LifeEnding ending) {
         LifeEnding seen = _lifeEndings.Find(end => end.Id == ending.Id);
         if (seen != null && !seen.Same(ending)) throw new InvalidDataException("Ended partnership identity changed.");
         bool current = ending.Matches(_lifePair) || (_lifePair == null && _lifeConsent == ending.Id);
         if (!current && seen != null) return;
         var endings = new List<LifeEnding>(_lifeEndings);
         if (seen == null) endings.Add(ending);
         var values = new Dictionary<string, string> { { LifeEndedKey, LifeEnding.Save(endings) } };
         // For the current partnership, the pair, consent and marriage keys are reset in the same
         // save.
         if (current) { values.Add(LifeKey, ""); values.Add(LifeConsentKey, ""); values.Add(MarriageKey, new MarriageState().Saved); }
         GameSave save = SingletonBehaviour<GameSave>.Instance;
         // Old values are captured first so that a failed save restores every key before
         // rethrowing. Runtime fields are only changed after the save succeeds.
         var previous = new Dictionary<string, string>();
         foreach (KeyValuePair<string, string> item in values)
            previous.Add(item.Key, save.GetProgressStringCharacter(item.Key));
         try {
            foreach (KeyValuePair<string, string> item in values)
               save.SetProgressStringCharacter(item.Key, item.Value);
            save.SaveGame();
            save.WriteCharacterToFile(false);
         } catch {
            foreach (KeyValuePair<string, string> item in previous)
               save.SetProgressStringCharacter(item.Key, item.Value);
            throw;
         }
         // Clearing _lifeProfileCache forces the profile to be rebuilt from the new endings.
         _lifeEndings = endings; _lifeProfileCache = null; CloseLifeToken(ending.Id);
         if (!current) return;
         _lifePair = null; _lifeConsent = null; _marriage = new MarriageState();
         _lifeOffer = null; _lifeRequest = null;
         if (_lifePrompt != null) _lifePrompt.Dispose(); _lifePrompt = null;
         if (_marriagePrompt != null) _marriagePrompt.Dispose(); _marriagePrompt = null; _marriageOffer = null;
         // A goodnight is cancelled unless the game is in preview-only mode with the bed option
         // off.
         if (!PreviewOnly || _lifeBedOption) CancelGoodnight();
         if (_weddingTrip != null && ending.Matches(_weddingTrip.Plan.Engagement.Pair))
         {
            // A wedding trip for this pair tells the host to stop before the local visit ends.
            WeddingClientRequest(WeddingStop, _weddingTrip.Plan, 0, false);
            EndWeddingVisit("Partnership ended.");
         }
         if (_weddingOffer != null && ending.Matches(_weddingOffer.Engagement.Pair))
         {
            ClearWeddingPrompt();
            _weddingOffer = null;
         }
         _lifeStatus = "Partnership ended. You can choose a new partner in co-op.";
         PreviewMessage("Partners: " + _lifeStatus);
      }

      #endregion

      #region NPC dialogue profile

      /// <summary>
      /// If installing the dialogue hooks fails, the feature is turned off. Both flags are set, so
      /// the failure outlasts later reloads.
      /// </summary>
      private void InstallLynnDialogue()
      {
         try { LynnDialogueNative.Install(Hooks); }
         catch (Exception error) 
         {
            _lynnUnavailable = _lynnAdapterUnavailable = true;
            Debug.LogWarning("Currently unsupported: Lynn dialogue. " + error);
         }
      }

      /// <summary>
      /// Resets every per-save NPC marriage field and reloads the directory from the world save. An
      /// empty value decodes from null. _lynnUnavailable starts from the adapter flag.
      /// </summary>
      private void LoadNpcMarriages(GameSave save)
      {
         _npcMarriageHello.Clear();
         _npcMarriageReady = false;
         _npcMarriageSent = null;
         _npcMarriageNext = 0f;
         _lynnUnavailable = _lynnAdapterUnavailable;
         _npcMarriageView = new NpcMarriageDirectory();
         try
         {
            string saved = save.GetProgressStringWorld(NpcMarriageDirectoryKey);
            _npcMarriages = NpcMarriageDirectory.Decode(string.IsNullOrEmpty(saved) ? null : Convert.FromBase64String(saved));
            // Every saved spouse must be a known spouse name. One unknown entry disables the
            // feature for this load.
            foreach (NpcMarriageProfile profile in _npcMarriages.Profiles)
               if (!PropertyHousingBook.SpouseName(profile.Spouse)) throw new InvalidOperationException("Unknown saved NPC spouse.");
         }
         catch (Exception error)
         {
            _lynnUnavailable = true;
            Debug.LogWarning("Currently unsupported: NPC marriage directory. " + error);
         }
      }

      /// <summary>
      /// Sends the encoded directory either to one actor or to all actors. Only actors that
      /// advertise LynnDialogueFeature receive it.
      /// </summary>
      private void PublishNpcMarriages(int? actor = null)
      {
         if (_lynnUnavailable) return;
         var packet = new BedPacket { Kind = NpcMarriageDirectoryMessage, World = _session, Data = _npcMarriages.Encode() };
         if (actor.HasValue)
         {
            if (_wire.ActorFeatures(actor.Value, LynnDialogueFeature))
               _wire.Send(actor.Value, packet);
         }
         else foreach (int id in _wire.Actors())
            if (_wire.ActorFeatures(id, LynnDialogueFeature)) _wire.Send(id, packet);
      }

      private void NpcMarriageHello(int actor, byte[] nonce)
      {
         // The dedupe key joins the owner and the base64 nonce, with an empty string for a null
         // nonce. A repeated hello with the same key sends nothing.
         string key = _wire.PeerOwner(actor) + ":" + (nonce == null ? "" : Convert.ToBase64String(nonce));
         if (_npcMarriageHello.TryGetValue(actor, out string seen) && seen == key) return;
         _npcMarriageHello[actor] = key;
         PublishNpcMarriages(actor);
      }

      private bool ServerNpcMarriage(int actor, BedPacket packet)
      {
         if (packet.Kind != NpcMarriageProfileMessage && packet.Kind != NpcMarriageDirectoryMessage) return false;
         // Directory packets from clients are consumed and ignored, and so is everything while the
         // feature is off or the sender lacks the feature.
         if (packet.Kind == NpcMarriageDirectoryMessage || _lynnUnavailable || !_wire.ActorFeatures(actor, LynnDialogueFeature)) return true;
         try
         {
            string owner = _wire.PeerOwner(actor);
            if (!PropertyHousingBook.SpouseName(packet.Name)) return true;
            // The NPC name comes from the sending actor's property name. If cleaning leaves it
            // empty, the report is dropped.
            string npcName = NpcMarriageDirectory.CleanName(PropertyActorName(actor));
            if (npcName.Length == 0) return true;
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            byte[] previous = _npcMarriages.Encode();
            // A change is saved with rollback and then broadcast to everyone. An unchanged entry
            // is answered with the current directory to the sender alone.
            if (_npcMarriages.Set(owner, npcName, packet.Name))
            {
               try
               {
                  save.SetProgressStringWorld(NpcMarriageDirectoryKey, Convert.ToBase64String(_npcMarriages.Encode()), false);
               }
               catch
               {
                  _npcMarriages = NpcMarriageDirectory.Decode(previous);
                  throw;
               }
               PublishNpcMarriages();
            }
            else PublishNpcMarriages(actor);
         }
         catch (Exception error)
         {
            // Any failure here turns off NPC marriages for the rest of the load.
            _lynnUnavailable = true;
            _npcMarriageReady = false;
            Debug.LogWarning("Currently unsupported: NPC marriage profile. " + error.Message);
         }
         return true;
      }

      private bool ClientNpcMarriage(BedPacket packet)
      {
         if (packet.Kind != NpcMarriageDirectoryMessage && packet.Kind != NpcMarriageProfileMessage) return false;
         if (packet.Kind == NpcMarriageDirectoryMessage)
         {
            try
            {
               NpcMarriageDirectory snapshot = NpcMarriageDirectory.Decode(packet.Data);
               foreach (NpcMarriageProfile profile in snapshot.Profiles)
                  if (!PropertyHousingBook.SpouseName(profile.Spouse)) throw new InvalidOperationException("Unknown spouse in marriage directory.");
               // Once a snapshot has been accepted, an older revision for the same world is
               // ignored. A different world always replaces it.
               if (_npcMarriageReady && snapshot.World == _npcMarriageView.World &&
                   snapshot.Revision < _npcMarriageView.Revision) return true;
               _npcMarriageView = snapshot;
               _npcMarriageReady = true;
            }
            catch (Exception error)
            {
               // A rejected snapshot marks the view not ready. That makes TickNpcMarriages keep
               // resending the local spouse.
               _npcMarriageReady = false;
               Debug.LogWarning("NPC marriage snapshot unavailable: " + error.Message);
            }
         }
         return true;
      }

      private void TickNpcMarriages()
      {
         // Runs at most once every 2 unscaled seconds.
         if (_lynnUnavailable || Time.unscaledTime < _npcMarriageNext) return;
         _npcMarriageNext = Time.unscaledTime + 2.0f;
         try
         {
            if (!_wire.Ready) return;
            string spouse = PropertyHousingNative.LocalSpouse();
            // The report key combines session, owner, spouse and character name. An unchanged key
            // is only resent while the directory view is not ready.
            string key = _session + "|" + _wire.Owner + "|" + spouse + "|" + GameSave.CurrentCharacter.characterName;
            if (key == _npcMarriageSent && _npcMarriageReady) return;
            _npcMarriageSent = key;
            _wire.Request(new BedPacket { Kind = NpcMarriageProfileMessage, World = _session, Name = spouse });
         }
         catch (Exception error) 
         {
            _lynnUnavailable = true;
            _npcMarriageReady = false;
            Debug.LogWarning("Currently unsupported: NPC dialogue profiles. " + error.Message);
         }
      }

      #endregion
   }

   // GoodnightScene.Mode 0: the preview only, which needs no partnership.
   internal static class StageMode { internal const int Idle = 0; }
}
