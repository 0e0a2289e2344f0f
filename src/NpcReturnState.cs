/*
 * Keeps one NPC's return walk as a record that can be copied, written to a versioned binary
 * layout, checked on read and stepped along its route, then applies such records to a live NPC.
 * Encode and Decode must keep the same field order, and Decode rejects out-of-range fields or
 * trailing bytes. NpcReturnNative wraps a SpouseGoodnightNative. When the given owner is the
 * state's Driver, it hands the walk to the NPC through DriveShared and ticks it. Otherwise it
 * poses the NPC at a point blended between the previous and current state by their Sent times.
 * Accept drops any state whose Revision is not newer than the held one.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal sealed class NpcReturnState
    {
        /// <summary>
        /// Cap on Route length, enforced both by Encode, which throws, and by Decode, which rejects
        /// a larger count.
        /// </summary>
        internal const int MaxPoints = 256;
        internal int Scene;
        internal int Epoch;
        internal int Revision;
        internal int Sequence;
        /// <summary>
        /// Compared against the now passed to NpcReturnNative.Tick; Decode requires it finite and
        /// not negative.
        /// </summary>
        internal double Sent;
        internal AutomationAnchor Bed;
        internal Vector2 At;
        internal Vector2 Home;
        internal Vector2 Velocity;
        internal Vector2 Look;
        internal byte Facing;
        internal bool LeavingBed;
        internal NpcReturnPhase Phase;
        /// <summary>
        /// A finished state is never driven, because Accept requires !Finished to set drive.
        /// </summary>
        internal bool Finished
        {
            get { return Phase == NpcReturnPhase.Arrived || Phase == NpcReturnPhase.Cancelled; }
        }
        /// <summary>
        /// MemberwiseClone would share the Route array with the source, so the copy gets its own
        /// array.
        /// </summary>
        internal NpcReturnState Copy()
        {
            NpcReturnState c = (NpcReturnState)MemberwiseClone();
            c.Route = (Vector2[])Route.Clone();
            return c;
        }
        /// <summary>
        /// The leading byte 1 is the layout version Decode checks for, and every later write must
        /// match Decode's read order.
        /// </summary>
        internal byte[] Encode()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write((byte)1);
                w.Write(Id);
                w.Write(Owner);
                w.Write(Name);
                w.Write(SceneName);
                w.Write(Driver);
                w.Write(Talker);
                w.Write(Scene);
                w.Write(Epoch);
                w.Write(Revision);
                w.Write(Sequence);
                w.Write(Sent);
                Bed.Write(w);
                Point(w, At);
                Point(w, Home);
                Point(w, Velocity);
                Point(w, Look);
                w.Write(Facing);
                w.Write(Speed);
                w.Write(LeavingBed);
                w.Write((byte)Phase);
                // Checked before the count is written, so a too-long route never yields bytes that
                // Decode would refuse.
                if (Route.Length > MaxPoints)
                    throw new InvalidDataException("Return route exceeds the shared limit.");
                w.Write(Route.Length);
                foreach (Vector2 p in Route) Point(w, p);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// The 4096-byte cap is applied before any read. All scalar fields are read first and
        /// validated together, and only then is the route allocated at the checked count.
        /// </summary>
        internal static NpcReturnState Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length > 4096)
                throw new InvalidDataException("Invalid shared return size.");
            using (MemoryStream ms = new MemoryStream(bytes))
            using (BinaryReader r = new BinaryReader(ms, Encoding.UTF8))
            {
                if (r.ReadByte() != 1) throw new InvalidDataException("Unknown shared return version.");
                NpcReturnState s = new NpcReturnState
                {
                    Id = r.ReadString(), Owner = r.ReadString(), Name = r.ReadString(),
                    SceneName = r.ReadString(), Driver = r.ReadString(), Talker = r.ReadString(),
                    Scene = r.ReadInt32(), Epoch = r.ReadInt32(), Revision = r.ReadInt32(),
                    Sequence = r.ReadInt32(), Sent = r.ReadDouble(), Bed = AutomationAnchor.Read(r),
                    At = Point(r), Home = Point(r), Velocity = Point(r), Look = Point(r),
                    Facing = r.ReadByte(), Speed = r.ReadSingle(), LeavingBed = r.ReadBoolean(),
                    Phase = (NpcReturnPhase)r.ReadByte()
                };
                int count = r.ReadInt32();
                // Driver and Talker may be empty or a GUID id. Bed must lie in the same Scene,
                // Speed must be within 0..20, and Velocity's length at most 40. Facing must be
                // 0..3, and Phase no higher than NoRoute.
                if (!LifePair.GuidId(s.Id) || !LifePair.GuidId(s.Owner) || (s.Driver != "" && !LifePair.GuidId(s.Driver)) ||
                    (s.Talker != "" && !LifePair.GuidId(s.Talker)) || !NpcWeddingPlan.Supported(s.Name) ||
                    s.SceneName.Length > 32 || !s.SceneName.StartsWith("Tier3House", StringComparison.Ordinal) ||
                    s.Scene < 0 || s.Scene > 32767 || s.Bed.Scene != s.Scene ||
                    s.Epoch < 0 || s.Revision < 0 || s.Sequence < 0 || double.IsNaN(s.Sent) || double.IsInfinity(s.Sent) || s.Sent < 0 ||
                    !Finite(s.Speed) || s.Speed < 0f || s.Speed > 20f || s.Velocity.sqrMagnitude > 1600f ||
                    s.Facing > 3 || s.Phase > NpcReturnPhase.NoRoute || count < 0 || count > MaxPoints)
                    throw new InvalidDataException("Invalid shared return state.");
                s.Route = new Vector2[count];
                for (int i = 0; i < count; i++) s.Route[i] = Point(r);
                // Bytes left after the route mean the payload does not match this layout.
                if (ms.Position != ms.Length) throw new InvalidDataException("Unexpected shared return data.");
                return s;
            }
        }
        /// <summary>
        /// Besides NaN and infinity, this also rejects magnitudes above 1000, so every decoded
        /// coordinate and Speed stays within ±1000.
        /// </summary>
        private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f) && Math.Abs(f) <= 1000f; }
        private static void Point(BinaryWriter w, Vector2 p) { w.Write(p.x); w.Write(p.y); }
        private static Vector2 Point(BinaryReader r)
        {
            float x = r.ReadSingle(), y = r.ReadSingle();
            if (!Finite(x) || !Finite(y)) throw new InvalidDataException("Invalid return coordinate.");
            return new Vector2(x, y);
        }
        /// <summary>
        /// Copies only the moving parts. Identity, Scene, Epoch, Revision, Sent, Home, Look and Bed
        /// stay as they were. Route is shared by reference, which Advance tolerates because it
        /// replaces the array rather than editing it.
        /// </summary>
        internal void MovementFrom(NpcReturnState p)
        {
            At = p.At; Velocity = p.Velocity; Facing = p.Facing; Route = p.Route;
            LeavingBed = p.LeavingBed; Phase = p.Phase; Speed = p.Speed; Sequence = p.Sequence;
        }
        /// <summary>
        /// Moves At along Route by seconds*Speed and returns the unused time in seconds. Example:
        /// Speed 2 and seconds 1 give remain 2. A first point 1 unit to the right costs 1, leaving
        /// 1. A next point (0,2.6) away measures (0,2), length 2, so At moves half of d, that is
        /// (0,1.3), and the call returns 0.
        /// </summary>
        internal double Advance(double seconds)
        {
            // Not walking, being talked to, an empty route or zero speed mean no movement and no
            // leftover time.
            if (Phase != NpcReturnPhase.Walking || Talker != "" || Route.Length == 0 || Speed <= 0f) return 0d;
            double remain = Math.Max(0d, seconds) * Speed; int steps = 0;
            // At most 8 route points are consumed per call; hitting that cap leaves remain
            // positive, which is returned as leftover.
            while (steps < Route.Length && steps < 8 && remain > 0d)
            {
                // Only the measured length divides y by 1.3, so vertical legs cost less distance
                // while the actual move still uses the full d.
                Vector2 d = Route[steps] - At, e = new Vector2(d.x, d.y / 1.3f);
                float l = e.magnitude;
                if (l > remain) { At += d * (float)(remain / l); remain = 0d; break; }
                // Reaching any route point ends the leaving-bed stage.
                At = Route[steps++]; remain -= l; if (LeavingBed) LeavingBed = false;
            }
            // Reached points are dropped by building a new, shorter array.
            if (steps > 0) { Vector2[] next = new Vector2[Route.Length - steps]; Array.Copy(Route, steps, next, 0, next.Length); Route = next; }
            // Arrival needs both an empty route and At within 0.2 units of Home; an empty route
            // farther away stays Walking.
            if (Route.Length == 0 && (At - Home).sqrMagnitude < 0.04f) { Phase = NpcReturnPhase.Arrived; Velocity = Vector2.zero; }
            return remain / Speed;
        }
        /// <summary>
        /// Returns the point a fraction amount of the way along the path a would walk to reach
        /// b.At. That path runs from a.At through the route points a had that b has already passed.
        /// Example: a.Route [P,Q,R] and b.Route [R] give passedPoints 2 and path a.At→P→Q→b.At.
        /// </summary>
        internal static Vector2 Between(NpcReturnState a, NpcReturnState b, float amount)
        {
            amount = Math.Max(0f, Math.Min(1f, amount));
            int passedPoints = 0;
            // If b arrived, every point of a counts as passed. Otherwise passedPoints is the index
            // of b's first point in a's route; when that point is not found, it falls back to 0, a
            // straight line.
            if (a.Route.Length > 0 && b.Route.Length == 0 && b.Phase == NpcReturnPhase.Arrived) passedPoints = a.Route.Length;
            else if (a.Route.Length > 0 && b.Route.Length > 0)
            {
                while (passedPoints < a.Route.Length && (a.Route[passedPoints] - b.Route[0]).sqrMagnitude > 0.000001f) passedPoints++;
                if (passedPoints == a.Route.Length) passedPoints = 0;
            }
            float shared = 0f; Vector2 cur = a.At;
            for (int i = 0; i < passedPoints; i++) { shared += (a.Route[i]-cur).magnitude; cur = a.Route[i]; }
            shared += (b.At-cur).magnitude;
            // Second walk over the same segments, stopping inside the one where the target
            // distance runs out.
            float left = shared * amount; cur = a.At;
            for (int i = 0; i <= passedPoints; i++)
            {
                Vector2 t = i == passedPoints ? b.At : a.Route[i], d = t-cur; float l=d.magnitude;
                if (l > left) return cur + d*(left/l); left -= l; cur = t;
            }
            // Reached when amount is 1 or the path has zero length.
            return b.At;
        }
        internal string Id = "";
        internal string Owner = "";
        internal string Name = "";
        internal string SceneName = "";
        internal string Driver = "";
        internal string Talker = "";
        internal Vector2[] Route = new Vector2[0];
        internal float Speed = 2f;
    }

    /// <summary>
    /// Bridges received NpcReturnState records to one SpouseGoodnightNative, either driving its
    /// walk locally or posing it from remote states.
    /// </summary>
    internal sealed class NpcReturnNative : IDisposable
    {
        private readonly SpouseGoodnightNative _npc;
        private NpcReturnState _state, _previous;
        private int _blockedNotice;
        private bool _driving, _shown, _disposed, _hadTalk;
        private readonly bool _indoor;
        internal bool Talking { get { return _npc.Talking; } }
        /// <summary>
        /// The NPC is only shown or driven while its scene is active, no cutscene or scene change
        /// runs, and the NPC manager exists.
        /// </summary>
        internal static bool Ready(NpcReturnState s)
        {
            return !GameManager.SceneTransitioning && ScenePortalManager.ActiveSceneIndex == s.Scene &&
                !Cutscene.Active && !Cutscene.InInstancedCustcene &&
                SingletonBehaviour<NPCManager>.Instance != null && SpouseGoodnightNative.Ready(s.Name);
        }
        private int _epoch = -1;
        /// <summary>
        /// An existing NPC keeps its current pose. A new one is placed at s.At and gets the
        /// velocity only while walking without a talker.
        /// </summary>
        internal NpcReturnNative(NpcReturnState s, SpouseGoodnightNative existing, Action<bool> talk, bool indoor = false)
        {
            _indoor = indoor;
            _npc = existing ?? new SpouseGoodnightNative(s.Name, new Vector3(s.At.x, s.At.y, 0f), indoor);
            if (indoor) _npc.ConfigureIndoor();
            _npc.ConfigureShared(talk, s.SceneName);
            if (existing == null)
            {
                _npc.StopSharedDrive();
                _npc.PoseShared(s.At, s.Talker == "" && s.Phase == NpcReturnPhase.Walking ? s.Velocity : Vector2.zero, s.Facing);
            }
            _shown = Ready(s);
            if (!_shown) _npc.ShowShared(false);
        }
        internal void IndoorControls(Func<string> label, Action choose) { _npc.IndoorControls(label, choose); }
        internal bool CanSit(byte facing) { return _npc.CanSit(facing); }
        internal bool FurnitureClear(Vector2 at) { return _npc.FurnitureClear(at); }
        internal void RestEyes(bool closed) { _npc.RestEyes(closed); }
        internal void FurniturePose(NpcFurniture furniture) { _npc.FurniturePose(furniture); }
        /// <summary>
        /// Holds _state and _previous for blending in Tick.
        /// </summary>
        internal void Accept(NpcReturnState s, string owner)
        {
            bool drive = s.Driver == owner && !s.Finished;
            if (_state != null && s.Revision <= _state.Revision) return;
            // An indoor driver receiving its own arrival in the same epoch clears _previous, so
            // Tick does not blend back from the older state.
            bool continuous = _indoor && _driving && _state != null && _state.Driver == owner && s.Driver == owner &&
                s.Epoch == _epoch && s.Phase == NpcReturnPhase.Arrived;
            _previous = continuous ? null : _state;
            _state = s.Copy();
            // An indoor arrival more than 0.3 units from the previous Home also drops the blend.
            if (_indoor && s.Phase == NpcReturnPhase.Arrived && _previous != null && (s.At - _previous.Home).sqrMagnitude > 0.09f) _previous = null;
            // The native walk is restarted or stopped only when the epoch or the driving role
            // changes. DriveShared gets true only for the first accepted epoch.
            if (_epoch != s.Epoch || _driving != drive)
            {
                if (drive && Ready(s)) _npc.DriveShared(s, _epoch < 0); else _npc.StopSharedDrive();
                _driving = drive; _epoch = s.Epoch;
            }
        }
        /// <summary>
        /// Each frame either keeps the local walk running or poses the NPC from received states.
        /// </summary>
        internal void Tick(double now, string owner)
        {
            if (_disposed || _state == null) return;
            bool ready = Ready(_state);
            if (!ready)
            {
                // The NPC stays visible only while a scene transition is under way and the active
                // index already equals the state's scene. _shown is reset either way, so it is
                // shown again once ready.
                if (!GameManager.SceneTransitioning || ScenePortalManager.ActiveSceneIndex != _state.Scene)
                    _npc.ShowShared(false);
                _shown = false;
                return;
            }
            if (!_shown) { _npc.ShowShared(true); _shown = true; }
            // Talk begin and end fire once on each change, tracked by _hadTalk.
            if (_state.Talker == owner)
            {
                if (!_hadTalk) { _hadTalk = true; _npc.BeginSharedTalk(); }
            }
            else if (_hadTalk)
            {
                _hadTalk = false; _npc.EndSharedAttention();
            }
            _npc.LookShared(_state.Talker != "", _state.Look);
            if (_driving)
            {
                if (!_npc.HasSharedWalk) _npc.DriveShared(_state, false);
                // The walk pauses while someone talks, or indoors in single player while
                // NpcIndoorNative.Paused is set.
                _npc.TickReturn(_state.Talker != "" || (_indoor && !GameManager.Multiplayer && NpcIndoorNative.Paused));
                // The waiting notice is posted once per blocked episode, outdoors only.
                if (!_indoor && _npc.Waiting && _npc.BlockedEpisode != _blockedNotice)
                {
                    _blockedNotice = _npc.BlockedEpisode;
                    GiftNative.Notice(_npc.WaitingMessage, 0);
                }
                return;
            }
            Vector2 at = _state.At; Vector2 dir = _state.Talker == "" && _state.Phase == NpcReturnPhase.Walking ? _state.Velocity : Vector2.zero;
            if (_previous != null && _state.Sent > _previous.Sent)
            {
                // Rendering runs 0.12 seconds behind now. Example: previous Sent 10, state Sent
                // 10.5 and now 10.37 give a = (10.25−10)/0.5 = 0.5; Between clamps a to 0..1.
                float a = (float)((now - 0.12 - _previous.Sent) / (_state.Sent - _previous.Sent));
                at = NpcReturnState.Between(_previous, _state, a);
                // Once the blend is complete and the state is over 0.4 seconds old, the NPC is
                // posed without movement.
                if (a >= 1f && now - _state.Sent > 0.4) dir = Vector2.zero;
            }
            _npc.PoseShared(at, dir, _state.Facing);
            _npc.RefreshSharedPrompt();
        }
        /// <summary>
        /// When the NPC runs a walk, CaptureShared fills the copy; otherwise the template's values
        /// are returned unchanged.
        /// </summary>
        internal NpcReturnState Capture(NpcReturnState template)
        {
            NpcReturnState c = template.Copy();
            if (_npc.HasSharedWalk) _npc.CaptureShared(c);
            return c;
        }
        internal void StopDriving() { _npc.StopSharedDrive(); _driving = false; }
        /// <summary>
        /// Repeated calls do nothing after the first; Tick also returns early once disposed.
        /// </summary>
        public void Dispose() { if (_disposed) return; _disposed = true; _npc.Dispose(); }
    }
}
