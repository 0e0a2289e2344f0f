/*
 * Holds a wedding's state: id, engagement, phase 0 to 7, a time value, a repeat flag and 2 to 32
 * attending members, each an owner id and a nonzero player number. Valid checks all of this.
 * Encode writes a version 2 binary record, and Read parses it along with version 1, which lacks
 * the repeat flag and leaves it false.
 */
using System.Collections.Generic;
using Mirror;

namespace MelveLin;

internal sealed class WeddingMember
{
    internal string Owner;
    internal uint Player;
}

internal sealed class WeddingPlan
{
    internal string Id;
    internal Engagement Engagement;
    internal int Phase;
    internal bool Repeat;
    internal double At;

    internal readonly List<WeddingMember> Members = new List<WeddingMember>();

    /// <summary>
    /// Accepts whole-day tick counts within DateTime's range: 0 and TimeSpan.TicksPerDay pass,
    /// while TicksPerDay + 1 fails.
    /// </summary>
    internal static bool DayValid(long day)
    {
        return day >= 0 && day <= System.DateTime.MaxValue.Ticks && day % System.TimeSpan.TicksPerDay == 0;
    }

    internal bool Valid
    {
        get
        {
            if (!LifePair.GuidId(Id) || Engagement == null || !Engagement.Valid || Phase < 0 || Phase > 7 ||
                double.IsNaN(At) || double.IsInfinity(At) || At < 0 || Members.Count < 2 || Members.Count > 32)
            {
                return false;
            }
            // Owners and player numbers must each be unique, and both partners of the engagement
            // must attend.
            HashSet<string> owners = new HashSet<string>();
            HashSet<uint> players = new HashSet<uint>();
            foreach (WeddingMember member in Members)
            {
                if (member == null || !LifePair.GuidId(member.Owner) || !owners.Add(member.Owner) ||
                    member.Player == 0 || !players.Add(member.Player))
                {
                    return false;
                }
            }
            return owners.Contains(Engagement.Pair.Wife) && owners.Contains(Engagement.Pair.Husband);
        }
    }

    /// <summary>
    /// Null when the owner is not attending.
    /// </summary>
    internal WeddingMember For(string owner)
    {
        return Members.Find(m => m.Owner == owner);
    }

    internal int Role(string owner)
    {
        return Engagement.Pair.Role(owner);
    }

    /// <summary>
    /// Only partners (role not 0) answer, and only in the current phase: phases 2 and 5 take either
    /// partner, phase 3 only role 1 and phase 4 only role 2.
    /// </summary>
    internal bool CanAnswer(string owner, int phase)
    {
        int role = Role(owner);
        return phase == Phase && role != 0 &&
            (phase == 2 || phase == 5 || (phase == 3 && role == 1) || (phase == 4 && role == 2));
    }

    /// <summary>
    /// Phase, time and members are not compared.
    /// </summary>
    internal bool SameCouple(WeddingPlan other)
    {
        return other != null && Id == other.Id && Repeat == other.Repeat && Engagement.Same(other.Engagement);
    }

    /// <summary>
    /// Layout: version byte, id, saved engagement string, phase, time, member count, owner and
    /// player for each member, then the repeat flag.
    /// </summary>
    internal byte[] Encode()
    {
        if (!Valid)
        {
            throw new System.IO.InvalidDataException("Invalid wedding.");
        }
        using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
        using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8))
        {
            writer.Write((byte)2);
            writer.Write(Id);
            writer.Write(Engagement.Saved);
            writer.Write(Phase);
            writer.Write(At);
            writer.Write(Members.Count);
            foreach (WeddingMember member in Members)
            {
                writer.Write(member.Owner);
                writer.Write(member.Player);
            }
            writer.Write(Repeat);
            return stream.ToArray();
        }
    }

    internal static WeddingPlan Read(byte[] bytes)
    {
        // Input over 6000 bytes is rejected before parsing; truncated input ends in the reader's
        // end-of-stream exception.
        if (bytes == null || bytes.Length > 6000)
        {
            throw new System.IO.InvalidDataException("Invalid wedding packet.");
        }
        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes))
        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8))
        {
            byte version = reader.ReadByte();
            if (version != 1 && version != 2)
            {
                throw new System.IO.InvalidDataException("Unknown wedding version.");
            }
            // Object initializer assignments run in order, matching the field order Encode writes.
            WeddingPlan plan = new WeddingPlan { Id = reader.ReadString(), Engagement = Engagement.Load(reader.ReadString()),
                Phase = reader.ReadInt32(), At = reader.ReadDouble() };
            int count = reader.ReadInt32();
            // The count is bounded before the loop so a bad value cannot drive a long read.
            if (count < 2 || count > 32)
            {
                throw new System.IO.InvalidDataException("Invalid wedding attendance.");
            }
            while (count-- > 0)
            {
                plan.Members.Add(new WeddingMember { Owner = reader.ReadString(), Player = reader.ReadUInt32() });
            }
            if (version == 2)
            {
                plan.Repeat = reader.ReadBoolean();
            }
            // Trailing bytes are rejected as well as an invalid plan.
            if (!plan.Valid || stream.Position != stream.Length)
            {
                throw new System.IO.InvalidDataException("Invalid wedding data.");
            }
            return plan;
        }
    }
}
