/*
 * Engagement is a self-checking proposal record with a versioned binary encoding. MarriageState
 * bundles four optional engagements and the wedding bookkeeping into one Base64 string. Encode
 * refuses invalid records, and Read rejects oversized input, unknown versions, invalid fields and
 * trailing bytes, so every record that loads is Valid. MarriageState.Saved nests each engagement
 * as its own Base64 string, with empty text standing for null. Load reads formats 1 to 3 and fills
 * in fields that older formats lack from what they did store.
 */
using System;
using System.IO;
using System.Text;

namespace MelveLin
{
  // A proposal. Recipient is derived from Pair rather than stored, so every
  // serialized copy has one unambiguous two-party graph.
  internal sealed class Engagement
  {
    internal string Id, World, Proposer;
    internal LifePair Pair;
    // Day is a whole-day tick count; Scene is the chosen wedding scene index.
    internal long Day;
    internal int Scene;
    /// <summary>
    /// Day must be a non-negative whole multiple of TicksPerDay, no greater than
    /// DateTime.MaxValue.Ticks, so 864000000000 passes and 864000000001 fails. Proposer must also
    /// hold a nonzero role in Pair.
    /// </summary>
    internal bool Valid {
      get {
        return LifePair.GuidId(Id) && LifePair.GuidId(World) && Pair != null && Pair.Valid
          && Pair.Role(Proposer) != 0 && Day >= 0 && Day <= DateTime.MaxValue.Ticks
          && Day % TimeSpan.TicksPerDay == 0 && Scene >= 0 && Scene <= 32767;
      }
    }
    /// <summary>
    /// Every stored field is compared, and the pair comparison is delegated to Pair, which
    /// therefore must not be null; any record that passed Valid meets this.
    /// </summary>
    internal bool Same(Engagement other) {
      return other != null && Id == other.Id && World == other.World && Proposer == other.Proposer
        && Day == other.Day && Scene == other.Scene && Pair.Same(other.Pair);
    }
    internal string Recipient { get { return Pair.Other(Proposer); } }
    /// <summary>
    /// The layout is version byte 1, then the three length-prefixed strings, the 64-bit Day, the
    /// 32-bit Scene and the pair's own encoding. Read must consume the fields in exactly this
    /// order.
    /// </summary>
    internal byte[] Encode() {
      if (!Valid) throw new InvalidDataException("Invalid proposal.");
      using (MemoryStream output = new MemoryStream())
      using (BinaryWriter w = new BinaryWriter(output, Encoding.UTF8)) {
        w.Write((byte)1); w.Write(Id); w.Write(World); w.Write(Proposer);
        w.Write(Day); w.Write(Scene); Pair.Write(w);
        return output.ToArray();
      }
    }
    internal string Saved { get { return Convert.ToBase64String(Encode()); } }
    internal static Engagement Read(byte[] bytes) {
      // The 1400-byte cap is checked before parsing, and a null array is rejected with the same
      // exception.
      if (bytes == null || bytes.Length > 1400) throw new InvalidDataException("Invalid proposal size.");
      using (MemoryStream input = new MemoryStream(bytes))
      using (BinaryReader r = new BinaryReader(input, Encoding.UTF8)) {
        if (r.ReadByte() != 1) throw new InvalidDataException("Unknown proposal version.");
        Engagement e = new Engagement { Id = r.ReadString(), World = r.ReadString(), Proposer = r.ReadString(),
          Day = r.ReadInt64(), Scene = r.ReadInt32(), Pair = LifePair.Read(r) };
        // Requiring the stream to end exactly at the last field rejects a valid record with extra
        // bytes appended.
        if (!e.Valid || input.Position != input.Length) throw new InvalidDataException("Invalid proposal data.");
        return e;
      }
    }
    /// <summary>
    /// Null or empty text means no engagement and yields null; any other text must be Base64 of an
    /// Encode result.
    /// </summary>
    internal static Engagement Load(string value) { return string.IsNullOrEmpty(value) ? null : Read(Convert.FromBase64String(value)); }
  }

  // One durable marriage slot. Intent is kept separately from the Pending
  // request; Engaged is the accepted commitment.
  internal sealed class MarriageState
  {
    internal Engagement Intent, Consent, Pending, Engaged;
    internal string WeddingId = "", CompletedEngagementId = "";
    internal long AcceptedDay = 0;
    /// <summary>
    /// True only when a wedding id exists and the recorded completed engagement is the one
    /// currently Engaged. If the current engagement differs from the completed one, this reads
    /// false.
    /// </summary>
    internal bool CeremonyComplete {
      get { return Engaged != null && WeddingId != "" && CompletedEngagementId == Engaged.Id; }
    }
    internal string Saved {
      get {
        using (MemoryStream output = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(output, Encoding.UTF8)) {
          w.Write((byte)3);
          // Slots are written in the fixed order Intent, Consent, Pending, Engaged, and Load reads
          // them back in that order.
          foreach (Engagement e in new[] { Intent, Consent, Pending, Engaged }) w.Write(e == null ? "" : e.Saved);
          w.Write(AcceptedDay); w.Write(WeddingId); w.Write(CompletedEngagementId);
          return Convert.ToBase64String(output.ToArray());
        }
      }
    }
    internal static MarriageState Load(string text) {
      MarriageState result = new MarriageState();
      if (string.IsNullOrEmpty(text)) return result;
      // The length limit applies to the Base64 text before it is decoded.
      if (text.Length > 12000) throw new InvalidDataException("Invalid engagement history.");
      using (MemoryStream input = new MemoryStream(Convert.FromBase64String(text)))
      using (BinaryReader r = new BinaryReader(input, Encoding.UTF8)) {
        int version = r.ReadByte();
        if (version < 1 || version > 3) throw new InvalidDataException("Unknown engagement history.");
        result.Intent = Engagement.Load(r.ReadString()); result.Consent = Engagement.Load(r.ReadString());
        result.Pending = Engagement.Load(r.ReadString()); result.Engaged = Engagement.Load(r.ReadString());
        // Format 1 stores no accepted day or wedding id, so the accepted day falls back to the
        // engaged record's Day, or stays 0 when nothing is engaged.
        if (version >= 2) { result.AcceptedDay = r.ReadInt64(); result.WeddingId = r.ReadString(); }
        else if (result.Engaged != null) result.AcceptedDay = result.Engaged.Day;
        // Before format 3, a stored wedding id implies the current engagement was the completed
        // one, so its Id is filled in; otherwise the field stays empty.
        result.CompletedEngagementId = version >= 3 ? r.ReadString()
          : result.WeddingId != "" && result.Engaged != null ? result.Engaged.Id : "";
        if (!WeddingPlan.DayValid(result.AcceptedDay))
          throw new InvalidDataException("Unexpected engagement data.");
        // A wedding id and a completed engagement id must be both present or both empty, each must
        // pass LifePair.GuidId, and a wedding requires an Engaged record. No bytes may remain
        // after the last field.
        if ((result.WeddingId != "" && (!LifePair.GuidId(result.WeddingId) || result.Engaged == null)) ||
          (result.WeddingId != "") != (result.CompletedEngagementId != "") ||
          (result.CompletedEngagementId != "" && !LifePair.GuidId(result.CompletedEngagementId)) ||
          input.Position != input.Length)
          throw new InvalidDataException("Unexpected engagement data.");
        return result;
      }
    }
  }
}
