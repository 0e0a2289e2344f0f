/*
 * Defines the saved records for automation: a place-and-item key, a link between two anchors, and
 * a pending job, each with binary Write and Read methods. Read must consume fields in the exact
 * order Write emits them. Write always emits the newest layout, while Read takes a version number
 * and leaves fields added later at their defaults when reading older data.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MelveLin
{
    /// <summary>
    /// Scene and X, Y, Z identify a place; Item is compared only by full equality.
    /// </summary>
    internal struct AutomationAnchor : IEquatable<AutomationAnchor>
    {
        internal int Scene, X, Y, Z, Item;
        internal bool SamePlace(AutomationAnchor b) { return Scene == b.Scene && X == b.X && Y == b.Y && Z == b.Z; }
        public bool Equals(AutomationAnchor b) { return SamePlace(b) && Item == b.Item; }
        public override bool Equals(object obj) { return obj is AutomationAnchor && Equals((AutomationAnchor)obj); }
        /// <summary>
        /// XOR of scaled fields; equal anchors always produce equal hashes.
        /// </summary>
        public override int GetHashCode() { return Scene * 397 ^ X * 31 ^ Y * 17 ^ Z ^ Item; }
        /// <summary>
        /// Five Int32 values, 20 bytes, in the same order Read consumes them.
        /// </summary>
        internal void Write(BinaryWriter w) { w.Write(Scene); w.Write(X); w.Write(Y); w.Write(Z); w.Write(Item); }
        internal static AutomationAnchor Read(BinaryReader r) { return new AutomationAnchor { Scene = r.ReadInt32(), X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32(), Item = r.ReadInt32() }; }
    }

    internal sealed class AutomationLink
    {
        internal AutomationAnchor Source, Target;
        internal string Owner;
        // Cached display name for offline saves.
        internal string TargetName;
        internal int Slots;
        internal bool Manual;
        internal byte[] Rules;
        /// <summary>
        /// Owner and TargetName must be non-null, since BinaryWriter.Write(string) rejects null.
        /// </summary>
        internal void Write(BinaryWriter w)
        {
            Source.Write(w); Target.Write(w); w.Write(Owner);
            w.Write(TargetName); w.Write(Slots);
            w.Write(Manual); AutomationData.WriteBytes(w, Rules);
        }
        /// <summary>
        /// Data before version 2 leaves Manual false, and data before version 3 leaves Rules null;
        /// rules longer than 8192 bytes are rejected.
        /// </summary>
        internal static AutomationLink Read(BinaryReader r, int version)
        {
            AutomationLink l = new AutomationLink { Source = AutomationAnchor.Read(r),
                Target = AutomationAnchor.Read(r), Owner = r.ReadString(),
                TargetName = r.ReadString(), Slots = r.ReadInt32() };
            if (version >= 2) l.Manual = r.ReadBoolean();
            if (version >= 3)
            {
                l.Rules = AutomationData.ReadBytes(r);
                if (l.Rules.Length > 8192) throw new InvalidDataException("Invalid storage rules.");
            }
            return l;
        }
    }

    /// <summary>A station that is loading or waiting for room keeps this even offline.</summary>
    internal sealed class AutomationJob
    {
        internal string Id, Owner;
        internal AutomationAnchor Source, Target;
        internal int Slots;
        internal bool Captured;
        internal byte[] Before;
        // Captured pickups that could not be stored: item/amount/metadata.
        internal byte[] Pending;
        // Cached display name of each pending station for historical backlog.
        internal string[] Makers;
        /// <summary>
        /// The short form stops after Captured; Before, Pending and Makers are written only when
        /// full, with Makers preceded by a presence flag.
        /// </summary>
        internal void Write(BinaryWriter w, bool full)
        {
            w.Write(Id); w.Write(Owner); Source.Write(w); Target.Write(w);
            w.Write(Slots); w.Write(Captured);
            if (full) { AutomationData.WriteBytes(w, Before); AutomationData.WriteBytes(w, Pending);
                w.Write(Makers != null); if (Makers != null) AutomationOrigin.Strings(w, Makers); }
        }
        /// <summary>
        /// Read must receive the same full value used when writing; full records before version 4
        /// carry no Makers flag, so Makers stays null.
        /// </summary>
        internal static AutomationJob Read(BinaryReader r, bool full, int version)
        {
            AutomationJob j = new AutomationJob { Id = r.ReadString(), Owner = r.ReadString(),
                Source = AutomationAnchor.Read(r), Target = AutomationAnchor.Read(r),
                Slots = r.ReadInt32(), Captured = r.ReadBoolean() };
            if (full) { j.Before = AutomationData.ReadBytes(r); j.Pending = AutomationData.ReadBytes(r);
                if (version >= 4 && r.ReadBoolean()) j.Makers = AutomationOrigin.Strings(r, 4096).ToArray(); }
            return j;
        }
    }
}
