/*
 * MarriageBook keeps a list of MarriageGrant entries. Each grant pairs an engagement record with
 * its commitment flag, accepted day and wedding ids, and optionally the previously completed
 * engagement. Saved always writes format 3, and Load reads formats 1 to 3, rejecting any ledger
 * whose entries break the pairing rules checked there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelveLin
{
  // One engagement with its commitment and wedding state.
  internal sealed class MarriageGrant
  {
    internal Engagement Record;
    internal Engagement Previous;
    internal bool Committed;
    internal long AcceptedDay, PreviousAcceptedDay;
    internal string WeddingId = "", CompletedEngagementId = "";
    /// <summary>
    /// This needs a commitment and a completed id matching the current record, so a grant whose
    /// completed wedding lives only in Previous reads as not complete.
    /// </summary>
    internal bool CeremonyComplete {
      get { return Committed && WeddingId != "" && CompletedEngagementId == Record.Id; }
    }
  }

  // A ledger holding at most one engagement per pair.
  internal sealed class MarriageBook
  {
    internal readonly List<MarriageGrant> Grants = new List<MarriageGrant>();
    /// <summary>
    /// A linear search by pair id that returns null when no grant matches.
    /// </summary>
    internal MarriageGrant For(string pair) { return Grants.Find(delegate(MarriageGrant g) { return g.Record.Pair.Id == pair; }); }
    internal string Saved {
      get {
        using (MemoryStream output = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(output, Encoding.UTF8)) {
          // Each grant writes its record, commit flag, accepted day, wedding id, completed id,
          // previous record or empty text, and previous accepted day, in that order.
          w.Write((byte)3); w.Write(Grants.Count);
          foreach (MarriageGrant g in Grants) {
            w.Write(g.Record.Saved); w.Write(g.Committed);
            w.Write(g.AcceptedDay); w.Write(g.WeddingId); w.Write(g.CompletedEngagementId);
            w.Write(g.Previous == null ? "" : g.Previous.Saved); w.Write(g.PreviousAcceptedDay);
          }
          return Convert.ToBase64String(output.ToArray());
        }
      }
    }
    internal static MarriageBook Load(string text) {
      MarriageBook book = new MarriageBook();
      if (string.IsNullOrEmpty(text)) return book;
      if (text.Length > 600000) throw new InvalidDataException("Engagement ledger too large.");
      using (MemoryStream input = new MemoryStream(Convert.FromBase64String(text)))
      using (BinaryReader r = new BinaryReader(input, Encoding.UTF8)) {
        int version = r.ReadByte();
        if (version < 1 || version > 3) throw new InvalidDataException("Unknown engagement ledger.");
        int count = r.ReadInt32();
        // At most 256 grants are read.
        if (count < 0 || count > 256) throw new InvalidDataException("Invalid engagement count.");
        while (count-- > 0) {
          MarriageGrant g = new MarriageGrant { Record = Engagement.Load(r.ReadString()),
            Committed = r.ReadBoolean() };
          if (g.Record == null) throw new InvalidDataException("Missing engagement.");
          // Formats before 2 take the accepted day from the record's Day and have no wedding id.
          // Before format 3, a wedding id implies that the record itself was the completed one.
          g.AcceptedDay = version >= 2 ? r.ReadInt64() : g.Record.Day;
          g.WeddingId = version >= 2 ? r.ReadString() : "";
          g.CompletedEngagementId = version >= 3 ? r.ReadString()
            : g.WeddingId != "" ? g.Record.Id : "";
          if (version >= 3) { g.Previous = Engagement.Load(r.ReadString()); g.PreviousAcceptedDay = r.ReadInt64(); }
          // A grant is rejected when its pair already has one, a day or id is invalid, or only one
          // of wedding id and completed id is set. A Previous is refused when the grant is
          // committed, when it shares the record's Id or differs in pair, or when it is not the
          // completed wedding. An uncommitted grant may carry a wedding only through Previous.
          if (book.For(g.Record.Pair.Id) != null || !WeddingPlan.DayValid(g.AcceptedDay)
            || !WeddingPlan.DayValid(g.PreviousAcceptedDay)
            || (g.WeddingId != "" && !LifePair.GuidId(g.WeddingId))
            || (g.WeddingId != "") != (g.CompletedEngagementId != "")
            || (g.CompletedEngagementId != "" && !LifePair.GuidId(g.CompletedEngagementId))
            || (g.Previous != null && (g.Committed || g.Previous.Id == g.Record.Id
            || !g.Previous.Pair.Same(g.Record.Pair) || g.WeddingId == ""
            || g.CompletedEngagementId != g.Previous.Id))
            || (g.WeddingId != "" && !g.Committed && g.Previous == null)) throw new InvalidDataException("Conflicting engagements.");
          book.Grants.Add(g);
        }
        if (input.Position != input.Length) throw new InvalidDataException("Unexpected engagement ledger.");
        return book;
      }
    }
  }
}
