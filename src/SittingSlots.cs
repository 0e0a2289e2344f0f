/*
 * Tracks which actor holds which slot on which seat. Claim checks the token and seat, and returns
 * an existing claim only for the same token and seat. It refuses a spot already held under a
 * different seat description. Otherwise it picks the free, unblocked slot in reach that is closest
 * to the preferred one. Release removes the actor's claim for a token and remembers that
 * actor-token pair so it can't claim again. The 1024 most recent pairs are kept. SittingClaim
 * holds the wire form of one claim.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelveLin
{
    internal sealed class SittingClaim
    {
        internal int Actor, Slot;
        internal uint Player;
        internal string Token;
        internal string Owner;
        internal SittingSeat Seat;
        internal Vector3 Root;
        /// <summary>
        /// Claim sets this to the claim time plus 5 seconds.
        /// </summary>
        internal float Until;

        internal void Write(System.IO.BinaryWriter w)
        { w.Write(Actor); w.Write(Player); w.Write(Token); w.Write((byte)Slot); Seat.Write(w); SittingSeat.WriteVector(w, Root); }
        internal static SittingClaim Read(System.IO.BinaryReader r)
        {
            SittingClaim c = new SittingClaim { Actor = r.ReadInt32(), Player = r.ReadUInt32(), Token = r.ReadString(), Slot = r.ReadByte(), Seat = SittingSeat.Read(r), Root = SittingSeat.ReadVector(r) };
            // The token must be well-formed and the slot must fall within the seat's Spaces.
            if (!SittingSlots.Token(c.Token) || c.Slot >= c.Seat.Spaces) throw new System.IO.InvalidDataException("Invalid seat occupancy.");
            return c;
        }
    }

    internal sealed class SittingSlots
    {
        internal readonly List<SittingClaim> Occupants = new List<SittingClaim>();
        private readonly HashSet<string> _closed = new HashSet<string>();
        private readonly Queue<string> _order = new Queue<string>();
        /// <summary>
        /// A token must be exactly 32 hex digits in Guid "N" form.
        /// </summary>
        internal static bool Token(string s) { Guid b; return s != null && s.Length == 32 && Guid.TryParseExact(s, "N", out b); }
        internal SittingClaim For(int actor) { return Occupants.Find(c => c.Actor == actor); }

        internal SittingClaim Claim(int actor, uint player, string token, SittingSeat seat,
            int preferred, Vector3 root, float now,
            Func<SittingSeat, int, bool> blocked = null)
        {
            // Released pairs are stored as "actor|token" and can't be claimed again.
            if (!Token(token) || seat == null || !seat.Valid || preferred < 0 || preferred >= seat.Spaces || !SittingSeat.Vector(root) || _closed.Contains(actor + "|" + token)) return null;
            SittingClaim old = For(actor);
            // Repeating a claim with the same token and seat returns the same claim; anything else
            // from that actor is refused.
            if (old != null) return old.Token == token && old.Seat.Same(seat) ? old : null;
            // There are at most 32 claims across all seats.
            if (Occupants.Count >= 32) return null;
            bool[] used = new bool[seat.Spaces];
            foreach (SittingClaim c in Occupants)
            {
                if (!c.Seat.Source.SamePlace(seat.Source)) continue;
                // Another claim at the same place with a different seat description makes the
                // whole claim fail.
                if (!c.Seat.Same(seat)) return null;
                used[c.Slot] = true;
            }
            int chosen = -1;
            for (int i = 0; i < used.Length; i++)
            {
                Vector3 offset = seat.Approach(i) - root;
                if (used[i] || (blocked != null && blocked(seat, i)) ||
                    offset.x * offset.x + offset.y * offset.y > 3.0625f) continue;
                // A strict comparison keeps the lower index on ties. For example, with preferred 2
                // and slots 1 and 3 free, slot 1 is chosen.
                if (chosen < 0 || Math.Abs(i - preferred) < Math.Abs(chosen - preferred)) chosen = i;
            }
            if (chosen < 0) return null;
            SittingClaim created = new SittingClaim { Actor = actor, Player = player, Token = token, Seat = seat, Slot = chosen, Root = root, Until = now + 5f };
            Occupants.Add(created); return created;
        }

        internal bool Release(int actor, string token)
        {
            if (!Token(token))
                return false;
            string close = actor + "|" + token;
            if (_closed.Add(close)) _order.Enqueue(close);
            while (_order.Count > 1024) _closed.Remove(_order.Dequeue());
            return Occupants.RemoveAll(c => c.Actor == actor && c.Token == token) > 0;
        }
    }
}
