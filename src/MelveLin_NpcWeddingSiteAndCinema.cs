/*
 * Defines the two wire formats for an NPC wedding, each with a version byte and strict validation.
 * NpcWeddingPlan describes who is marrying whom: an id, the owner, a display name, the NPC spouse,
 * a phase and the audience members. NpcWeddingFrame is one visual snapshot of the ceremony, with
 * its cinema, positions, facings, animation, hearts and kiss progress. Both formats reject any
 * byte array that is oversized, has an unknown version, holds out-of-range values or leaves
 * trailing bytes. Encode and Read are written to mirror each other field for field.
 */
namespace MelveLin {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Text;
  using Mirror;
  using QFSW.QC;
  using UnityEngine;
  using Wish;

  internal sealed class NpcWeddingPlan {
    /// <summary>
    /// Only these NPC names can be spouses; Supported is a linear lookup in this array, so matching
    /// is case-sensitive.
    /// </summary>
    internal static readonly string[] Cast = {
      "Lynn", "Anne", "Lucia", "Donovan", "Vaan", "Xyla", "Nathaniel", "Jun",
      "Liam", "Catherine", "Claude", "Kitty", "Wornhardt", "Darius", "Iris",
      "Wesley", "Kai", "Vivi", "Miyeon", "Shang", "Lucius", "Zaria", "Karish",
      "Elyssia", "Thorian"
    };
    internal string Id, Owner, Name, Spouse;
    internal int Phase;
    internal bool First;
    internal readonly List<WeddingMember> Members = new List<WeddingMember>();
    internal static bool Supported(string name) {
      return Array.IndexOf(Cast, name) >= 0;
    }

    internal bool Valid {
      get {
        // The first member must be the plan's owner, so Arrival and CanStage can treat index 0 as
        // the celebrant.
        if (!LifePair.GuidId(Id) || !LifePair.GuidId(Owner) ||
            !Supported(Spouse) || string.IsNullOrEmpty(Name) ||
            Encoding.UTF8.GetByteCount(Name) > 160 || Phase < 0 || Phase > 2 ||
            Members.Count < 1 || Members.Count > 32 || Members[0] == null ||
            Members[0].Owner != Owner) return false;
        var owners = new HashSet<string>();
        var avatars = new HashSet<uint>();
        foreach (var member in Members) {
          // Owners and avatar ids must be unique across members, and avatar 0 is accepted only
          // when the owner is the sole member.
          if (member == null || !LifePair.GuidId(member.Owner) ||
              !owners.Add(member.Owner) || !avatars.Add(member.Player) ||
              member.Player == 0 && Members.Count != 1) return false;
        }
        return true;
      }
    }
    internal WeddingMember For(string owner) {
      return Members.Find(m => m.Owner == owner);
    }
    /// <summary>
    /// Compares identity fields only, so plans that differ just in Name, Phase or Members count as
    /// the same wedding.
    /// </summary>
    internal bool Same(NpcWeddingPlan other) {
      return other != null && Id == other.Id && Owner == other.Owner &&
        Spouse == other.Spouse && First == other.First;
    }
    /// <summary>
    /// Validates before writing, so a plan that Read would reject is never encoded; it always
    /// writes version 2, which adds First at the end.
    /// </summary>
    internal byte[] Encode() {
      if (!Valid) throw new InvalidDataException("Invalid NPC wedding.");
      using (var stream = new MemoryStream()) using (var w = new BinaryWriter(
        stream, Encoding.UTF8)) {
        w.Write((byte)2); w.Write(Id); w.Write(Owner); w.Write(Name);
        w.Write(Spouse); w.Write(Phase); w.Write(Members.Count);
        foreach (var member in Members) { w.Write(member.Owner);
          w.Write(member.Player); }
        w.Write(First);
        return stream.ToArray();
      }
    }
    internal static NpcWeddingPlan Read(byte[] bytes) {
      if (bytes == null || bytes.Length > 4000) throw new InvalidDataException(
        "Invalid NPC wedding packet.");
      using (var stream = new MemoryStream(bytes)) using (var r = new BinaryReader(
        stream, Encoding.UTF8)) {
        var version = r.ReadByte();
        // Version 1 packets have no trailing First flag, so First stays false for them.
        if (version != 1 && version != 2) throw new InvalidDataException(
          "Unknown NPC wedding version.");
        var plan = new NpcWeddingPlan { Id = r.ReadString(),
          Owner = r.ReadString(), Name = r.ReadString(), Spouse = r.ReadString(),
          Phase = r.ReadInt32() };
        var count = r.ReadInt32();
        // The count is bounded before the loop, so a corrupt length cannot cause an oversized or
        // negative read.
        if (count < 1 || count > 32) throw new InvalidDataException(
          "Invalid NPC wedding audience.");
        while (count-- > 0) plan.Members.Add(new WeddingMember {
          Owner = r.ReadString(), Player = r.ReadUInt32() });
        if (version >= 2) plan.First = r.ReadBoolean();
        // Rejects any bytes left after the last field.
        if (!plan.Valid || stream.Position != stream.Length) throw new
          InvalidDataException("Invalid NPC wedding data.");
        return plan;
      }
    }
  }

  internal sealed class NpcWeddingFrame {
    internal BirthdayCinema Cinema;
    internal Vector3 NpcAt, PlayerAt, HeartAt;
    internal byte Facing, PlayerFacing;
    internal int Animation, Hearts, NpcState;
    internal float AnimationTime, Kiss;
    internal ulong Guests;

    /// <summary>
    /// Writes a position as three floats in x, y, z order, which the reader below expects.
    /// </summary>
    static void Vector(BinaryWriter w, Vector3 at) {
      w.Write(at.x); w.Write(at.y); w.Write(at.z);
    }
    static Vector3 Vector(BinaryReader r) {
      var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
      if (!BirthdayCinema.Finite(at.x) || !BirthdayCinema.Finite(at.y) ||
          !BirthdayCinema.Finite(at.z)) throw new InvalidDataException(
          "Invalid wedding position.");
      return at;
    }
    internal byte[] Encode() {
      using (var stream = new MemoryStream()) using (var w = new BinaryWriter(
        stream)) {
        w.Write((byte)3);
        var cinema = Cinema.Encode(); w.Write(cinema.Length); w.Write(cinema);
        Vector(w, NpcAt); Vector(w, PlayerAt); w.Write(Facing);
        w.Write(PlayerFacing); w.Write(Animation); w.Write(AnimationTime);
        w.Write(Hearts); w.Write(Guests); w.Write(Kiss); w.Write(NpcState);
        Vector(w, HeartAt);
        // Reads its own output back, so an encoding the reader would reject throws here instead of
        // being sent.
        var bytes = stream.ToArray(); Read(bytes); return bytes;
      }
    }
    internal static NpcWeddingFrame Read(byte[] bytes) {
      if (bytes == null || bytes.Length > 6800) throw new InvalidDataException(
        "Invalid NPC wedding view.");
      using (var stream = new MemoryStream(bytes)) using (var r = new BinaryReader(
        stream)) {
        var version = r.ReadByte();
        if (version < 1 || version > 3) throw new InvalidDataException(
          "Unknown NPC wedding view.");
        // The cinema is length-prefixed; a size outside 1 to 6144 throws before any of its bytes
        // are read.
        var cinemaSize = r.ReadInt32(); if (cinemaSize < 1 || cinemaSize > 6144)
          throw new InvalidDataException("Invalid wedding cinema size.");
        var frame = new NpcWeddingFrame { Cinema = BirthdayCinema.Decode(
          r.ReadBytes(cinemaSize)), NpcAt = Vector(r), PlayerAt = Vector(r),
          Facing = r.ReadByte(), PlayerFacing = r.ReadByte(),
          Animation = r.ReadInt32(), AnimationTime = r.ReadSingle(),
          Hearts = r.ReadInt32(), Guests = r.ReadUInt64() };
        // Version 1 views have no kiss or NPC state, so both stay 0.
        if (version >= 2) { frame.Kiss = r.ReadSingle(); frame.NpcState =
          r.ReadInt32(); }
        // Views older than version 3 have no heart position, so x and y come from the midpoint of
        // the two actors, e.g. NpcAt (2,4) and PlayerAt (6,8) give (4,6), with a fixed z.
        frame.HeartAt = version >= 3 ? Vector(r) : new Vector3(
          (frame.NpcAt.x + frame.PlayerAt.x) / 2f,
          (frame.NpcAt.y + frame.PlayerAt.y) / 2f, -1.1338835f);
        // The embedded cinema must carry no extras, facings must stay within 0 to 4, and Kiss must
        // be a finite value in the range 0 to 1.
        if (stream.Position != stream.Length || frame.Cinema.Extras.Count != 0 ||
            frame.Facing > 4 || frame.PlayerFacing > 4 ||
            !BirthdayCinema.Finite(frame.AnimationTime) ||
            !BirthdayCinema.Finite(frame.Kiss) || frame.Kiss < 0f ||
            frame.Kiss > 1f || frame.NpcState < 0 || frame.NpcState > 32 ||
            frame.Hearts < 0 || frame.Hearts > 1024) throw new
          InvalidDataException("Invalid wedding view data.");
        return frame;
      }
    }
  }
}
