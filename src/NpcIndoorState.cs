/*
 * Holds one NPC's indoor activity state and the floor map it moves on. Use or Trip sends the NPC
 * walking, and Arrive then starts a seat or bed performance; AdvanceBed steps through the bed
 * stages and Rest ends the activity. Round and Choice vary the timings. Encode and Decode store
 * the state in a version 5 binary form, and Decode rejects any record that breaks the rules these
 * methods keep.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace MelveLin {
    internal sealed class NpcIndoorState {
        internal NpcReturnState Move;
        internal string Home = "";
        internal int Day;
        internal int Round;
        internal Vector2 Origin;
        internal double Next;
        internal double Turn;
        internal int Choice;
        internal bool Picking;
        internal bool Performing;
        /// <summary>
        /// Stays 0 off the bed. It takes values 1 to 3 only while performing on Kind 2 furniture,
        /// where it is never 0: Arrive sets 1, AdvanceBed steps it up to 3, and Rest, Use and Trip
        /// reset it.
        /// </summary>
        internal byte BedStage;
        internal NpcFurniture Furniture;
        internal NpcFurniture Company;
        /// <summary>
        /// Seat performances may finish at any time, bed performances only at stage 3. The property
        /// reads Furniture, which Decode requires to be non-null whenever Performing is set.
        /// </summary>
        internal bool CanFinish => Performing &&
            (Furniture.Kind != 2 || BedStage == 3);
        internal bool Idle => Move.Phase == NpcReturnPhase.Arrived;

        internal NpcIndoorState Copy() {
            // MemberwiseClone is shallow, so Move and both furniture records are copied
            // separately; otherwise the copy would share them with this state.
            NpcIndoorState value = (NpcIndoorState)MemberwiseClone();
            value.Move = Move.Copy();
            value.Furniture = Furniture == null ? null : Furniture.Copy();
            value.Company = Company == null ? null : Company.Copy();
            return value;
        }

        internal byte[] Encode() {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8)) {
                // The field order here must match Decode exactly, and the leading 5 is the format
                // version. Each furniture record is preceded by a presence flag, and Move is
                // written length-prefixed.
                writer.Write((byte)5); writer.Write(Home); writer.Write(Day);
                writer.Write(Round); writer.Write(Origin.x); writer.Write(Origin.y);
                writer.Write(Next); writer.Write(Turn); writer.Write(Choice);
                writer.Write(Picking); writer.Write(Performing); writer.Write(BedStage);
                writer.Write(Furniture != null); if (Furniture != null) Furniture.Write(writer);
                writer.Write(Company != null); if (Company != null) Company.Write(writer);
                byte[] move = Move.Encode(); writer.Write(move.Length); writer.Write(move);
                return stream.ToArray();
            }
        }

        internal static NpcIndoorState Decode(byte[] bytes) {
            // Null input, or input over 6400 bytes, is rejected before any reading.
            if (bytes == null || bytes.Length > 6400)
                throw new InvalidDataException("Invalid indoor state size.");
            using (MemoryStream stream = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8)) {
                if (reader.ReadByte() != 5) throw new InvalidDataException(
                    "Unsupported indoor state.");
                NpcIndoorState s = new NpcIndoorState {
                    Home = reader.ReadString(), Day = reader.ReadInt32(),
                    Round = reader.ReadInt32(),
                    Origin = new Vector2(reader.ReadSingle(), reader.ReadSingle()),
                    Next = reader.ReadDouble(), Turn = reader.ReadDouble()
                };
                s.Choice = reader.ReadInt32(); s.Picking = reader.ReadBoolean();
                s.Performing = reader.ReadBoolean(); s.BedStage = reader.ReadByte();
                if (reader.ReadBoolean()) s.Furniture = NpcFurniture.Read(reader);
                if (reader.ReadBoolean()) s.Company = NpcFurniture.Read(reader);
                // Move's length must be between 0 and 4096. Truncated fixed-size fields before
                // this point make BinaryReader throw EndOfStreamException.
                int count = reader.ReadInt32();
                if (count < 0 || count > 4096)
                    throw new InvalidDataException("Invalid indoor movement size.");
                s.Move = NpcReturnState.Decode(reader.ReadBytes(count));
                // Rejects a bed stage outside a bed performance, and picking or performing when
                // the NPC has not arrived. Also rejected are furniture or company in another
                // scene, trailing bytes, out-of-range counters, non-finite or off-map positions,
                // negative clocks, an unsupported NPC and a movement still leaving bed.
                if (s.BedStage > 3 || (s.BedStage != 0 &&
                        (!s.Performing || s.Furniture == null ||
                         s.Furniture.Kind != 2)) ||
                        (s.Performing && s.Furniture != null &&
                         s.Furniture.Kind == 2 && s.BedStage == 0) ||
                        s.Choice < 0 || s.Choice > 1000000 ||
                        (s.Picking && (!s.Idle || s.Furniture != null)) ||
                        (s.Performing && (!s.Idle || s.Furniture == null)) ||
                        (s.Furniture != null && (s.Furniture.Source.Scene != s.Move.Scene ||
                            !NpcIndoorLayout.Contains(s.Furniture.Approach))) ||
                        (s.Company != null && s.Company.Source.Scene != s.Move.Scene) ||
                        stream.Position != stream.Length || !LifePair.GuidId(s.Home) ||
                        s.Day < 1 || s.Round < 0 || s.Round > 100000 ||
                        !finite(s.Origin.x) || !finite(s.Origin.y) ||
                        !clock(s.Next) || !clock(s.Turn) ||
                        !NpcWeddingPlan.Supported(s.Move.Name) ||
                        s.Move.LeavingBed || !NpcIndoorLayout.Contains(s.Move.Home) ||
                        !NpcIndoorLayout.Contains(s.Move.At) ||
                        !NpcIndoorLayout.Contains(s.Origin))
                    throw new InvalidDataException("Invalid indoor activity.");
                return s;
            }
        }

        /// <summary>
        /// Coordinates beyond ±1000 are rejected along with NaN and infinity.
        /// </summary>
        private static bool finite(float v) => !float.IsNaN(v) &&
            !float.IsInfinity(v) && Mathf.Abs(v) <= 1000f;
        private static bool clock(double v) => !double.IsNaN(v) &&
            !double.IsInfinity(v) && v >= 0d;

        /// <summary>
        /// Ends any activity and leaves the NPC standing where it is. Next waits 3 when blocked,
        /// otherwise 6, 8 or 10 by Round % 3, so Round 4 gives 8; Turn waits 2 or 3 by Round's
        /// parity.
        /// </summary>
        internal void Rest(double now, bool blocked) {
            Furniture = null; Performing = false; Picking = false;
            Move.Phase = NpcReturnPhase.Arrived;
            Move.Home = Move.At; Move.Route = new Vector2[0]; Move.Velocity = Vector2.zero;
            Next = now + (blocked ? 3 : 6 + Round % 3 * 2);
            Turn = now + 2d + Round % 2;
            BedStage = 0;
        }

        internal void Arrive(double now) {
            // Without furniture this is a plain rest. Otherwise the NPC faces the furniture and
            // starts performing: a bed starts at stage 1 with 3 to wait, and a seat stays at stage
            // 0 for 45, 60 or 75 by Choice % 3.
            if (Furniture == null) { Rest(now, false); return; }
            Move.Phase = NpcReturnPhase.Arrived;
            Move.Home = Move.At; Move.Route = new Vector2[0]; Move.Velocity = Vector2.zero;
            Move.Facing = Furniture.Facing;
            Performing = true; Picking = false;
            BedStage = (byte)(Furniture.Kind == 2 ? 1 : 0);
            Next = now + (BedStage == 1
                ? 3
                : 45 + Choice % 3 * 15);
            Turn = 0;
        }

        /// <summary>
        /// Moves a bed performance on by one stage once Next is reached, and reports whether it
        /// did. Stage 2 lasts 90, 105 or 120 by Choice % 3, and stage 3 follows 3 later. Arriving
        /// at 100 with Choice 0 gives stage 2 at 103 and stage 3 at 193, with CanFinish true from
        /// then on.
        /// </summary>
        internal bool AdvanceBed(double now) {
            if (!Performing || Furniture.Kind != 2 ||
                    BedStage == 3 || now < Next) return false;
            BedStage++;
            Next = now + (BedStage == 2
                ? 90 + Choice % 3 * 15
                : 3);
            return true;
        }

        /// <summary>
        /// Sends the NPC to the furniture's approach point. Epoch is bumped and Sequence reset so
        /// the movement is planned afresh, and Next is set 20 ahead, as in Trip.
        /// </summary>
        internal void Use(NpcFurniture f, double now) {
            Furniture = f; Performing = false; Picking = false; BedStage = 0; Round++;
            Move.Home = f.Approach; Move.Route = new Vector2[0];
            Move.Velocity = Vector2.zero;
            Move.Phase = NpcReturnPhase.Planning;
            Move.Epoch++; Move.Sequence = 0;
            Next = now + 20d;
            Turn = 0;
        }

        internal void Trip(double now) {
            // Round is incremented before Destination is called, so for any decoded state the
            // round passed in is at least 1.
            Furniture = null; Performing = false; Picking = false; BedStage = 0; Round++;
            Vector2 to = NpcIndoorLayout.Destination(Round);
            Move.Home = to; Move.Route = new Vector2[0]; Move.Velocity = Vector2.zero;
            Move.Phase = NpcReturnPhase.Planning;
            Move.Epoch++; Move.Sequence = 0;
            Next = now + 20d;
            Turn = 0;
        }
    }

    // Walkable cells, one bit mask per row: 42 columns, the lowest bit at x = 89.
    internal static class NpcIndoorLayout {
        private static readonly ulong[] Floor = {
            0UL, 0UL, 3145728UL, 4396167455742UL, 4396167455742UL,
            4398046511102UL, 4398046511102UL, 4396167462910UL,
            4396167462910UL, 4396167462910UL, 268435454UL, 268435454UL,
            268428286UL, 268428286UL, 57344UL, 57344UL,
            2197144207358UL, 2197144207358UL, 2199023255550UL,
            2199023255550UL, 2197949513726UL, 2197949513726UL,
            2197949513726UL, 1100585369598UL, 1099780063230UL,
            1099779571710UL, 1099779571710UL, 2197143715838UL, 0UL
        };
        internal static bool Contains(Vector2 at) {
            if (float.IsNaN(at.x) || float.IsNaN(at.y) ||
                    float.IsInfinity(at.x) || float.IsInfinity(at.y)) return false;
            // Cells are 1 wide and √2 high. For example, (104.5, 61.51829) gives gx 15 and gy
            // floor(43.5) - 39 = 4. Points outside the 42 columns or the table's rows are not
            // walkable.
            int gx = (int)Math.Floor(at.x) - 89,
                gy = (int)Math.Floor(at.y / 1.4142135f) - 39;
            return gx >= 0 && gx < 42 && gy >= 0 && gy < Floor.Length &&
                ((Floor[gy] >> gx) & 1UL) != 0UL;
        }

        internal static bool Segment(Vector2 from, Vector2 to) {
            // Samples the straight line every quarter unit. A length of 2.1 gives 9 steps, which
            // checks both ends and 8 points between them. Lines needing more than 256 steps, that
            // is longer than 64 units, are rejected.
            int steps = (int)Math.Ceiling((to - from).magnitude * 4f);
            if (steps > 256 ||
                !Contains(from) || !Contains(to)) return false;
            for (int i = 1; i < steps; i++)
                if (!Contains(Vector2.Lerp(from, to,
                        (float)i / steps))) return false;
            return true;
        }

        internal static Vector2 Destination(int round) {
            // Cycles through the six areas by round; within an area the index moves by 3 per round
            // plus 1 per full cycle. Round 1 gives area 0, index 3, which is (110.5, 61.51829),
            // and round 7 gives area 0, index (1 + 21) % 18 = 4. Round must be at least 1, because
            // % keeps the sign and round 0 would index -1.
            Vector2[] area = Places[(round - 1) % Places.Length];
            int cycle = (round - 1) / Places.Length;
            return area[(cycle + round * 3) % area.Length];
        }

        // Open spots the villager walks to between activities.
        private static readonly Vector2[][] Places = {
            new Vector2[] {
                new Vector2(104.5f, 61.51829f), new Vector2(106.5f, 61.51829f),
                new Vector2(108.5f, 61.51829f), new Vector2(110.5f, 61.51829f),
                new Vector2(112.5f, 61.51829f), new Vector2(114.5f, 61.51829f),
                new Vector2(104.5f, 64.34671f), new Vector2(106.5f, 64.34671f),
                new Vector2(108.5f, 64.34671f), new Vector2(110.5f, 64.34671f),
                new Vector2(112.5f, 64.34671f), new Vector2(114.5f, 64.34671f),
                new Vector2(104.5f, 67.17514f), new Vector2(106.5f, 67.17514f),
                new Vector2(108.5f, 67.17514f), new Vector2(110.5f, 67.17514f),
                new Vector2(112.5f, 67.17514f), new Vector2(114.5f, 67.17514f) },
            new Vector2[] {
                new Vector2(105.5f, 79.90306f), new Vector2(107.5f, 79.90306f),
                new Vector2(109.5f, 79.90306f), new Vector2(111.5f, 79.90306f),
                new Vector2(113.5f, 79.90306f), new Vector2(115.5f, 79.90306f),
                new Vector2(105.5f, 82.73149f), new Vector2(107.5f, 82.73149f),
                new Vector2(109.5f, 82.73149f), new Vector2(111.5f, 82.73149f),
                new Vector2(113.5f, 82.73149f), new Vector2(115.5f, 82.73149f),
                new Vector2(105.5f, 85.55992f), new Vector2(107.5f, 85.55992f),
                new Vector2(109.5f, 85.55992f), new Vector2(111.5f, 85.55992f),
                new Vector2(113.5f, 85.55992f), new Vector2(115.5f, 85.55992f) },
            new Vector2[] {
                new Vector2(120.5f, 81.31728f), new Vector2(122.5f, 81.31728f),
                new Vector2(124.5f, 81.31728f), new Vector2(126.5f, 81.31728f),
                new Vector2(122.5f, 84.1457f), new Vector2(124.5f, 84.1457f),
                new Vector2(126.5f, 84.1457f) },
            new Vector2[] {
                new Vector2(91.5f, 61.51829f), new Vector2(93.5f, 61.51829f),
                new Vector2(95.5f, 61.51829f), new Vector2(97.5f, 61.51829f),
                new Vector2(91.5f, 64.34671f), new Vector2(93.5f, 64.34671f),
                new Vector2(95.5f, 64.34671f), new Vector2(97.5f, 64.34671f),
                new Vector2(91.5f, 67.17514f), new Vector2(93.5f, 67.17514f),
                new Vector2(95.5f, 67.17514f), new Vector2(97.5f, 67.17514f) },
            new Vector2[] {
                new Vector2(91.5f, 79.90306f), new Vector2(93.5f, 79.90306f),
                new Vector2(95.5f, 79.90306f), new Vector2(97.5f, 79.90306f),
                new Vector2(99.5f, 79.90306f),
                new Vector2(91.5f, 82.73149f), new Vector2(93.5f, 82.73149f),
                new Vector2(95.5f, 82.73149f), new Vector2(97.5f, 82.73149f),
                new Vector2(99.5f, 82.73149f),
                new Vector2(91.5f, 85.55992f), new Vector2(93.5f, 85.55992f),
                new Vector2(95.5f, 85.55992f), new Vector2(97.5f, 85.55992f),
                new Vector2(99.5f, 85.55992f) },
            new Vector2[] {
                new Vector2(121.5f, 61.51829f), new Vector2(123.5f, 61.51829f),
                new Vector2(125.5f, 61.51829f), new Vector2(127.5f, 61.51829f),
                new Vector2(121.5f, 64.34671f), new Vector2(123.5f, 64.34671f),
                new Vector2(125.5f, 64.34671f), new Vector2(127.5f, 64.34671f) }
        };
    }
}
