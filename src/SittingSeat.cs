/*
 * Describes one seat as a world anchor plus its art name, variation, slot count, width and two
 * positions, and turns slot numbers into positions. Slot offsets come from the catalog profile's
 * layout when there is one; otherwise only four-slot seats are spread along x. Valid checks the
 * fields against the profile and fixed bounds. Read enforces it, so every decoded seat has passed
 * those checks. Encode and Decode wrap the binary form, with a 512-byte limit and no trailing
 * bytes allowed.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace MelveLin
{
    internal sealed class SittingSeat
    {
        internal AutomationAnchor Source;
        internal string Art;
        internal int Variation, Spaces;
        internal float Width;
        /// <summary>
        /// Spot adds the slot offset to Center and Approach adds it to Reach.
        /// </summary>
        internal Vector3 Center, Reach;

        private SittingProfile Profile
        {
            // A nonzero item id selects the placed-item profile with its variation; otherwise the
            // profile is looked up by art name.
            get { return Source.Item != 0 ? SittingCatalog.Placed(Source.Item, true, Variation) : SittingCatalog.Public(Art); }
        }

        private Vector3 Offset(int slot, bool approach)
        {
            SittingProfile profile = Profile;
            if (profile != null && profile.Layout != null) return profile.Layout.Offset(slot, approach);
            // Slots 0 to 3 give factors of -1.5, -0.5, 0.5 and 1.5 times Width/96. For example,
            // Width 96 at slot 0 gives x = -1.5.
            return new Vector3(Spaces == 4 ? (slot - 1.5f) * Width / 96f : 0f, 0f, 0f);
        }

        internal Vector3 Spot(int slot) { return Center + Offset(slot, false); }
        internal Vector3 Approach(int slot) { return Reach + Offset(slot, true); }

        internal bool Valid
        {
            get
            {
                SittingProfile profile = Profile;
                // Anchor coordinates are stored in thousandths, so they are divided by 1000 before
                // the distance checks.
                Vector3 origin = new Vector3(Source.X / 1000f, Source.Y / 1000f, Source.Z / 1000f);
                // Art may be at most 96 characters and 96 UTF-8 bytes, and only placed items may
                // have a variation. Both positions must lie within 10 units of the anchor (squared
                // distance under 100).
                return Source.Scene >= 0 && Source.Scene <= 32767 && Art != null && Art.Length <= 96 &&
                    Encoding.UTF8.GetByteCount(Art) <= 96 &&
                    (Source.Item != 0 || Variation == 0) &&
                    profile != null && (profile.Art == null || profile.Art == Art) &&
                    Spaces == profile.Seats && Width >= 1f && Width <= 240f && Finite(Width) &&
                    (profile.Layout == null || Math.Abs(Width - profile.Layout.Width) < 0.01f) &&
                    Vector(Center) && Vector(Reach) &&
                    (Center - origin).sqrMagnitude < 100f && (Reach - origin).sqrMagnitude < 100f;
            }
        }

        /// <summary>
        /// Also rejects any magnitude of 100000 or more.
        /// </summary>
        private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f) && Math.Abs(f) < 100000f; }
        internal static bool Vector(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }

        internal bool Same(SittingSeat other)
        {
            // Uses tolerances of 0.01 for width and 0.01 units for both positions (0.0001
            // squared).
            return other != null && Source.Equals(other.Source) && Art == other.Art && Variation == other.Variation &&
                Spaces == other.Spaces && Math.Abs(Width - other.Width) < 0.01f &&
                (Center - other.Center).sqrMagnitude < 0.0001f && (Reach - other.Reach).sqrMagnitude < 0.0001f;
        }

        internal void Write(BinaryWriter w)
        {
            // The field order and one-byte Variation and Spaces must match Read exactly.
            Source.Write(w); w.Write(Art); w.Write((byte)Variation); w.Write((byte)Spaces); w.Write(Width);
            WriteVector(w, Center); WriteVector(w, Reach);
        }

        internal static SittingSeat Read(BinaryReader r)
        {
            SittingSeat s = new SittingSeat { Source = AutomationAnchor.Read(r), Art = r.ReadString(), Variation = r.ReadByte(), Spaces = r.ReadByte(), Width = r.ReadSingle(), Center = ReadVector(r), Reach = ReadVector(r) };
            if (!s.Valid) throw new InvalidDataException("Invalid seat geometry.");
            return s;
        }

        internal byte[] Encode()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                Write(writer);
                return stream.ToArray();
            }
        }

        internal static SittingSeat Decode(byte[] data)
        {
            // Oversized input is refused before any parsing starts.
            if (data == null || data.Length > 512) throw new InvalidDataException("Invalid seat data.");
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                SittingSeat seat = Read(reader);
                // Leftover bytes after a complete seat make the whole input invalid.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected seat data.");
                return seat;
            }
        }

        internal static void WriteVector(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }

        internal static Vector3 ReadVector(BinaryReader r)
        {
            Vector3 v = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (!Vector(v)) throw new InvalidDataException("Invalid seat position.");
            return v;
        }
    }
}
