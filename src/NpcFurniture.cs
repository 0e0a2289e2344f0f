/*
 * Describes a furniture spot an NPC can use and stores it in a compact binary form. Read and
 * Decode check the Valid property, so malformed data throws InvalidDataException instead of
 * yielding a bad object. Same compares two entries with a small tolerance on positions, and
 * TryJoin makes a deterministic join roll from a choice and a day.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace MelveLin
{
    internal sealed class NpcFurniture
    {
        internal byte Kind, Facing;
        internal int Slot;
        internal AutomationAnchor Source;
        internal Vector2 Approach;
        internal Vector3 Visual;
        internal string Companion = "";
        internal byte[] Geometry = new byte[0];
        /// <summary>
        /// Kind must be 1 or 2, with slots 0–3 for kind 1 and 0–1 for kind 2. Facing must be 0–3,
        /// the scene 0–32767 and the item positive. Geometry needs 1–512 bytes, Companion must be
        /// empty or pass LifePair.GuidId, every coordinate must be finite within ±1000, and
        /// Visual's x/y must lie within 10 units of Approach (squared distance at most 100).
        /// </summary>
        internal bool Valid
        {
            get
            {
                return (Kind == 1 || Kind == 2) && Facing <= 3 && Slot >= 0 &&
                    Slot < (Kind == 2 ? 2 : 4) && Source.Scene >= 0 && Source.Scene <= 32767 &&
                    Source.Item > 0 && Geometry != null && Geometry.Length > 0 && Geometry.Length <= 512 &&
                    (Companion == "" || LifePair.GuidId(Companion)) &&
                    Finite(Approach.x) && Finite(Approach.y) && Finite(Visual.x) &&
                    Finite(Visual.y) && Finite(Visual.z) &&
                    ((Vector2)Visual - Approach).sqrMagnitude <= 100f;
            }
        }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) < 1000f; }
        /// <summary>
        /// A shallow copy: the Geometry array is shared with the original.
        /// </summary>
        internal NpcFurniture Copy() { return (NpcFurniture)MemberwiseClone(); }
        internal bool Same(NpcFurniture b)
        {
            // Companion is not compared. A squared tolerance of 0.0001 allows positions about 0.01
            // apart.
            if (b == null || Kind != b.Kind || Slot != b.Slot || Facing != b.Facing ||
                !Source.Equals(b.Source) || (Approach - b.Approach).sqrMagnitude > 0.0001f ||
                (Visual - b.Visual).sqrMagnitude > 0.0001f || Geometry.Length != b.Geometry.Length)
                return false;
            for (int i = 0; i < Geometry.Length; i++) if (Geometry[i] != b.Geometry[i]) return false;
            return true;
        }
        internal void Write(BinaryWriter w)
        {
            // The field order here must match Read exactly.
            w.Write(Kind); w.Write(Facing); w.Write(Slot); Source.Write(w);
            w.Write(Approach.x); w.Write(Approach.y);
            w.Write(Visual.x); w.Write(Visual.y); w.Write(Visual.z);
            w.Write(Companion); w.Write(Geometry.Length); w.Write(Geometry);
        }
        internal static NpcFurniture Read(BinaryReader r)
        {
            NpcFurniture f = new NpcFurniture { Kind = r.ReadByte(), Facing = r.ReadByte(), Slot = r.ReadInt32(),
                Source = AutomationAnchor.Read(r), Approach = new Vector2(r.ReadSingle(), r.ReadSingle()),
                Visual = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), Companion = r.ReadString() };
            // The length is bounded before ReadBytes, so a bad count cannot force a large
            // allocation. A short read is caught by the length check below.
            int n = r.ReadInt32(); if (n < 1 || n > 512) throw new InvalidDataException("Unsupported furniture geometry.");
            f.Geometry = r.ReadBytes(n);
            if (f.Geometry.Length != n || !f.Valid) throw new InvalidDataException("Unsupported NPC furniture.");
            return f;
        }
        internal byte[] Encode() { using (MemoryStream ms = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(ms)) { Write(w); return ms.ToArray(); } }
        internal static NpcFurniture Decode(byte[] data)
        {
            // Input over 768 bytes is refused outright, and any bytes left after one record make
            // decoding fail.
            if (data == null || data.Length > 768) throw new InvalidDataException("Unsupported furniture data.");
            using (MemoryStream ms = new MemoryStream(data)) using (BinaryReader r = new BinaryReader(ms))
            { NpcFurniture f = Read(r); if (ms.Position != ms.Length) throw new InvalidDataException("Extra furniture data."); return f; }
        }
        internal static bool TryJoin(int choice, int day, bool spouse, bool company)
        {
            // For example, choice 2 on day 5 gives (74 + 85) % 100 = 59. That joins for a spouse
            // (below 90), but not with company (35) or alone (30).
            int roll = (choice * 37 + day * 17) % 100;
            return roll < (spouse ? 90 : company ? 35 : 30);
        }
    }
}
