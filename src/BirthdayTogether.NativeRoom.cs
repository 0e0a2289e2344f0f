/*
 * Mirrors the game's own birthday room between a host and guests. BirthdayFrame packs the room's
 * visible state (which of four crowd groups are shown, each crowd NPC's pose and animation, the
 * cake animation and the pinata) into a small versioned byte message and checks it on decode.
 * BirthdayNative patches the native birthday controller with Harmony so that on a guest its own
 * logic, birthday cutscenes and exit are held back. Capture then reads the host's room into a
 * frame, and Apply writes a received frame onto the guest's copy, doing nothing until the room is
 * Ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// One crowd NPC's state; Group and Index locate it in the bound actor arrays and Name is a
    /// hash used to confirm it is the same NPC.
    /// </summary>
    internal sealed class BirthdayPose
    {
        internal byte Group;
        internal byte Index;
        internal byte Facing;
        internal int Name;
        internal int Animation;
        internal bool Active;
        internal Vector3 Position;
        internal float Time;
    }

    internal sealed class BirthdayFrame
    {
        /// <summary>
        /// Bit mask of visible crowd groups, bit i for group i, so only the low four bits are
        /// accepted.
        /// </summary>
        internal byte Groups;
        internal int Cake;
        internal float CakeTime;
        internal bool PinataActive;
        internal Vector3 Pinata;
        internal readonly List<BirthdayPose> Npcs = new List<BirthdayPose>();

        /// <summary>
        /// Rejects NaN, infinity and any magnitude above 100000, so a frame cannot move objects to
        /// absurd coordinates.
        /// </summary>
        private static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n) && Math.Abs(n) <= 100000f; }
        private static bool Position(Vector3 p) { return Finite(p.x) && Finite(p.y) && Finite(p.z); }

        /// <summary>
        /// Layout: version byte 1, a 27-byte header, then 28 bytes per pose; 128 poses come to 27 +
        /// 3584 = 3611 bytes, under Decode's 4096 limit.
        /// </summary>
        internal byte[] Encode()
        {
            using (var m = new MemoryStream())
            using (var w = new BinaryWriter(m))
            {
                w.Write((byte)1); w.Write(Groups); w.Write(Cake); w.Write(CakeTime); w.Write(PinataActive);
                Write(w, Pinata); w.Write(Npcs.Count);
                foreach (BirthdayPose p in Npcs)
                {
                    // Field order here must match the read order in Decode exactly, since nothing
                    // in the stream is tagged.
                    w.Write(p.Group); w.Write(p.Index); w.Write(p.Name); w.Write(p.Facing); w.Write(p.Active);
                    Write(w, p.Position); w.Write(p.Animation); w.Write(p.Time);
                }
                byte[] bytes = m.ToArray();
                // Decoding the fresh bytes makes Encode throw the same InvalidDataException a
                // receiver would, so an out-of-range frame is never returned.
                Decode(bytes);
                return bytes;
            }
        }

        private static void Write(BinaryWriter w, Vector3 p) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
        private static Vector3 Read(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        internal static BirthdayFrame Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length > 4096) throw new InvalidDataException("Invalid birthday frame size.");
            using (var m = new MemoryStream(bytes))
            using (var r = new BinaryReader(m))
            {
                // A version byte other than 1 is rejected before anything else is read; a short
                // buffer ends in an EndOfStreamException from BinaryReader.
                if (r.ReadByte() != 1) throw new InvalidDataException("Unknown birthday frame.");
                var f = new BirthdayFrame
                {
                    Groups = r.ReadByte(), Cake = r.ReadInt32(), CakeTime = r.ReadSingle(), PinataActive = r.ReadBoolean(),
                    Pinata = Read(r)
                };
                int n = r.ReadInt32();
                if (f.Groups > 15 || n < 0 || n > 128 || !Finite(f.CakeTime) || !Position(f.Pinata))
                    throw new InvalidDataException("Invalid birthday frame.");
                var seen = new HashSet<int>();
                while (n-- > 0)
                {
                    var p = new BirthdayPose { Group = r.ReadByte(), Index = r.ReadByte(), Name = r.ReadInt32(), Facing = r.ReadByte(), Active = r.ReadBoolean(), Position = Read(r), Animation = r.ReadInt32(), Time = r.ReadSingle() };
                    // The key Group * 64 + Index is unique because Index is at most 63; for
                    // example group 2, index 5 gives 133, and a repeated pair is rejected. Group
                    // at most 3 also keeps Apply's array lookup in range.
                    if (p.Group > 3 || p.Index > 63 || p.Facing > 4 || !seen.Add(p.Group * 64 + p.Index) || !Position(p.Position) || !Finite(p.Time)) throw new InvalidDataException("Invalid birthday actor.");
                    f.Npcs.Add(p);
                }
                // Trailing bytes after the declared poses make the whole frame invalid.
                if (m.Position != m.Length) throw new InvalidDataException("Unexpected birthday frame data.");
                return f;
            }
        }
    }

    internal static class BirthdayNative
    {
        internal const string Room = "BirthdayTavern";
        const BindingFlags Fields = BindingFlags.NonPublic | BindingFlags.Instance;
        static readonly FieldInfo Cake = typeof(PlayerBirthdayController).GetField("cakeAnim", Fields);
        static readonly FieldInfo Pinata = typeof(PlayerBirthdayController).GetField("pinata", Fields);
        /// <summary>
        /// -2 means the build list has not been searched yet, -1 means the room is not in the
        /// build.
        /// </summary>
        static int _scene = -2;
        internal static int Scene
        {
            get
            {
                if (_scene == -2)
                {
                    _scene = -1;
                    for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
                        if (Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i)) == Room) { _scene = i; break; }
                }
                return _scene;
            }
        }
        internal static string CurrentRoom { get { return ScenePortalManager.ActiveSceneName; } }
        /// <summary>
        /// Requires both the scene name and the build index to match, so a different scene sharing
        /// the name does not count.
        /// </summary>
        internal static bool Here { get { return CurrentRoom == Room && ScenePortalManager.ActiveSceneIndex == Scene; } }
        internal static bool Ready { get { return Here && PlayerBirthdayController.Instance != null; } }
        /// <summary>
        /// Alternates seats left and right of x 271.38, widening by 0.6 per pair through integer
        /// division: seat 0 gives 270.58, seat 1 272.18, seat 2 269.98, seat 3 272.78.
        /// </summary>
        internal static Vector3 Arrival(int seat)
        {
            return new Vector3(271.38f + (seat % 2 == 0 ? -1f : 1f) * (0.8f + seat / 2 * .6f), 325.92f, 0);
        }
        internal static void Travel(string room, Vector3 at, Action done)
        {
            var p = SingletonBehaviour<ScenePortalManager>.Instance;
            // Refuses to travel without a portal manager, with an unloadable room name, or while a
            // scene change is already running.
            if (p == null || string.IsNullOrEmpty(room) || !Application.CanStreamedLevelBeLoaded(room) || GameManager.SceneTransitioning)
                throw new InvalidOperationException("Birthday travel is not ready.");
            p.ChangeScene(new Vector2(at.x, at.y), room, new UnityAction(() => done()), null, null, SceneFadeType.Fade, 1);
        }

        internal static void Install(Harmony hooks)
        {
            // Fails early if the controller's private cake or pinata fields are missing or the
            // room is not in the build.
            if (Cake == null || Pinata == null || Scene < 0)
                throw new MissingMemberException("The native birthday room or visuals are unavailable.");
            var initialize = typeof(PlayerBirthdayController).GetMethod("Initialize");
            // Harmony runs the postfix Arrived even when the InitializeGuest prefix returns false,
            // so arrival is reported on both host and guest.
            hooks.Patch(initialize, new HarmonyMethod(typeof(BirthdayNative), "InitializeGuest"),
                new HarmonyMethod(typeof(BirthdayNative), "Arrived"));
            foreach (string name in new[] { "Update", "StartGame", "GivePresent" })
            {
                MethodInfo method = typeof(PlayerBirthdayController).GetMethod(name, Fields | BindingFlags.Public);
                if (method == null) throw new MissingMethodException("Native birthday method: " + name);
                hooks.Patch(method, new HarmonyMethod(typeof(BirthdayNative), "GuestActivity"));
            }
            hooks.Patch(typeof(Cutscene).GetMethod("Begin"), new HarmonyMethod(typeof(BirthdayNative), "GuestCutscene"));
            hooks.Patch(typeof(PlayerBirthdayExitEvent).GetMethod("OnTriggerEnter2D", Fields), new HarmonyMethod(typeof(BirthdayNative), "GuestExit"));
            // OwnerExit returns void, so the native ExitEvent always still runs after it.
            hooks.Patch(typeof(PlayerBirthdayExitEvent).GetMethod("ExitEvent", Fields), new HarmonyMethod(typeof(BirthdayNative), "OwnerExit"));
            var same = typeof(NetworkGamePlayer).GetProperty("SameScene", Fields);
            if (same == null) throw new MissingMemberException("Native event player visibility is unavailable.");
            hooks.Patch(same.GetGetMethod(true), null, new HarmonyMethod(typeof(BirthdayNative), "Visibility"));
        }
        static bool Guest { get { var r = BedRuntime.Instance; return r != null && r.IsBirthdayGuest; } }
        /// <summary>
        /// Every private instance field of type NPCAI on the controller, read later as the
        /// individually placed actors.
        /// </summary>
        static readonly FieldInfo[] ActorFields = Array.FindAll(typeof(PlayerBirthdayController).GetFields(Fields),
            f => f.FieldType == typeof(NPCAI));
        /// <summary>
        /// Runs before every native Initialize; the cached binding is dropped first because the
        /// controller or its groups may be new.
        /// </summary>
        static bool InitializeGuest(PlayerBirthdayController __instance)
        {
            ClearBindings();
            if (!Guest) return true;
            // The native Initialize is skipped on a guest, so the instance is set here for Ready,
            // Capture and Apply to find.
            PlayerBirthdayController.Instance = __instance;
            GuardActors(__instance);
            return false;
        }
        static void Arrived()
        {
            BedRuntime r = BedRuntime.Instance;
            if (r != null && Here) r.BirthdayArrived();
        }
        /// <summary>
        /// Returning false skips native Update, StartGame and GivePresent on a guest, leaving the
        /// room driven only by Apply.
        /// </summary>
        static bool GuestActivity() { return !Guest; }
        static void OwnerExit()
        {
            BedRuntime r = BedRuntime.Instance;
            if (r != null && !r.IsBirthdayGuest) r.BirthdayOwnerLeaving();
        }
        static bool GuestCutscene(Cutscene __instance)
        {
            // Only cutscenes whose type name starts with "PlayerBirthday" are skipped, and only on
            // a guest.
            return !Guest || !__instance.GetType().Name.StartsWith("PlayerBirthday", StringComparison.Ordinal);
        }
        static bool GuestExit(Collider2D collider)
        {
            BedRuntime r = BedRuntime.Instance;
            Player p = collider.GetComponent<Player>();
            // Only the guest's own local player is diverted to the leave prompt; other colliders
            // and the host take the native exit.
            if (r == null || !r.IsBirthdayGuest || p == null || !p.IsOwner) return true;
            r.BirthdayLeavePrompt();
            return false;
        }
        static void Visibility(NetworkGamePlayer __instance, ref bool __result)
        {
            BedRuntime r = BedRuntime.Instance; bool value;
            // The native SameScene result stays unless the runtime returns true with its own
            // answer.
            if (r != null && r.BirthdayVisibility(__instance.netId, out value)) __result = value;
        }

        /// <summary>
        /// Each NPC's canInteract as it was before the first guard, so ReleaseGuest can put it
        /// back.
        /// </summary>
        static readonly Dictionary<NPCAI, bool> GuestInteractions = new Dictionary<NPCAI, bool>();
        static void ClearBindings()
        {
            _bound = null; _groups = null; _actors = null; _singleActors = null;
        }
        static PlayerBirthdayController _bound;
        static GameObject[] _groups;
        static NPCAI[][] _actors;
        static NPCAI[] _singleActors;
        /// <summary>
        /// Rebinds when the controller or any of the four group objects changes;
        /// GetComponentsInChildren(true) includes inactive children, and child order fixes each
        /// Index.
        /// </summary>
        static void Bind(PlayerBirthdayController c)
        {
            if (_bound == c && _groups != null && _groups[0] == c.npcsSurpriseGO &&
                _groups[1] == c.npcsPreCakeGO && _groups[2] == c.npcsDuringCakeGO && _groups[3] == c.npcsDuringPinataGO) return;
            _bound = c;
            _groups = new[] { c.npcsSurpriseGO, c.npcsPreCakeGO, c.npcsDuringCakeGO, c.npcsDuringPinataGO };
            _actors = new NPCAI[4][];
            for (int i = 0; i < 4; i++) _actors[i] = _groups[i] == null ? new NPCAI[0] : _groups[i].GetComponentsInChildren<NPCAI>(true);
            _singleActors = new NPCAI[ActorFields.Length];
            for (int i = 0; i < ActorFields.Length; i++) _singleActors[i] = ActorFields[i].GetValue(c) as NPCAI;
        }
        /// <summary>
        /// Falls back to the object name when OriginalName is null, so both sides hash the same
        /// text.
        /// </summary>
        static int Name(NPCAI npc) { return Utilities.GetStableHashCode(npc.OriginalName ?? npc.name); }
        internal static BirthdayFrame Capture()
        {
            if (!Ready) return null;
            PlayerBirthdayController c = PlayerBirthdayController.Instance;
            Bind(c);
            var f = new BirthdayFrame();
            for (int i = 0; i < _groups.Length; i++)
            {
                if (_groups[i] == null) continue;
                // For example, with the surprise and pinata groups shown, bits 0 and 3 give Groups
                // 9.
                if (_groups[i].activeSelf) f.Groups |= (byte)(1 << i);
                NPCAI[] actors = _actors[i];
                // Caps each group at 64 and the frame at 128 poses so the result stays within
                // Decode's limits.
                for (int j = 0; j < actors.Length && j < 64 && f.Npcs.Count < 128; j++)
                {
                    NPCAI npc = actors[j];
                    if (npc == null) continue;
                    // A missing animator leaves a default state whose hash is 0, which Animation
                    // ignores on the receiving side.
                    AnimatorStateInfo s = npc.animator == null ? new AnimatorStateInfo() : npc.animator.GetCurrentAnimatorStateInfo(0);
                    f.Npcs.Add(new BirthdayPose
                    {
                        Group = (byte)i, Index = (byte)j, Name = Name(npc), Active = npc.gameObject.activeSelf,
                        Position = npc.transform.position, Facing = (byte)npc.FacingDirection,
                        Animation = s.fullPathHash, Time = s.normalizedTime
                    });
                }
            }
            var cake = Cake.GetValue(c) as Animator;
            if (cake != null) { AnimatorStateInfo s = cake.GetCurrentAnimatorStateInfo(0); f.Cake = s.fullPathHash; f.CakeTime = s.normalizedTime; }
            var pinata = Pinata.GetValue(c) as Transform;
            if (pinata != null) { f.PinataActive = pinata.gameObject.activeSelf; f.Pinata = pinata.position; }
            return f;
        }
        static void Animation(Animator animator, int state, float time)
        {
            if (animator == null || state == 0) return;
            AnimatorStateInfo s = animator.GetCurrentAnimatorStateInfo(0);
            // Replays only on a different state or a drift over 0.25 of normalized time: local
            // 0.40 against 0.60 is left alone, 0.90 against 0.50 is replayed.
            if (s.fullPathHash != state || Math.Abs(s.normalizedTime - time) > .25f)
            {
                // An unknown state hash is skipped rather than played.
                if (animator.HasState(0, state)) animator.Play(state, 0, time);
            }
        }
        internal static void ReleaseGuest()
        {
            foreach (KeyValuePair<NPCAI, bool> pair in GuestInteractions)
            {
                // Only NPCs still blocked are restored, so a later change to true is not
                // overwritten.
                if (pair.Key != null && !pair.Key.canInteract)
                    pair.Key.canInteract = pair.Value;
            }
            GuestInteractions.Clear();
            ClearBindings();
        }
        static void GuardNpc(NPCAI npc)
        {
            if (npc == null) return;
            // Recording only the first value means repeated guarding, as Apply does each frame,
            // does not store the forced false.
            if (!GuestInteractions.ContainsKey(npc))
                GuestInteractions.Add(npc, npc.canInteract);
            npc.canInteract = false;
        }
        static void GuardActors(PlayerBirthdayController c)
        {
            Bind(c);
            foreach (NPCAI[] row in _actors)
                foreach (NPCAI npc in row) GuardNpc(npc);
            foreach (NPCAI npc in _singleActors) GuardNpc(npc);
        }
        internal static void Apply(BirthdayFrame frame)
        {
            if (!Ready || frame == null) return;
            PlayerBirthdayController c = PlayerBirthdayController.Instance;
            Bind(c);
            // Groups are toggled only when their shown state differs, avoiding needless SetActive
            // calls.
            for (int i = 0; i < _groups.Length; i++)
                if (_groups[i] != null && _groups[i].activeSelf != ((frame.Groups & (1 << i)) != 0)) _groups[i].SetActive((frame.Groups & (1 << i)) != 0);
            foreach (BirthdayPose p in frame.Npcs)
            {
                NPCAI[] row = _actors[p.Group];
                if (p.Index >= row.Length) continue;
                NPCAI npc = row[p.Index];
                // A slot with no NPC or a different name hash is skipped, which catches crowds
                // whose child order differs between machines.
                if (npc == null || Name(npc) != p.Name) continue;
                if (npc.gameObject.activeSelf != p.Active) npc.gameObject.SetActive(p.Active);
                npc.transform.position = p.Position;
                npc.FacingDirection = (Wish.Direction)p.Facing;
                Animation(npc.animator, p.Animation, p.Time);
            }
            Animation(Cake.GetValue(c) as Animator, frame.Cake, frame.CakeTime);
            var pinata = Pinata.GetValue(c) as Transform;
            if (pinata != null) { pinata.gameObject.SetActive(frame.PinataActive); pinata.position = frame.Pinata; }
            // Guarding again covers actors picked up by a rebind during this call.
            GuardActors(c);
        }
    }
}
