/*
 * Holds the state of the bed runtime and the helpers it relies on for letting several players
 * sleep in one bed. BedNative reaches the game's private sleep and trigger methods by reflection,
 * decides which furniture counts as a supported bed, and maps a placed bed to and from an
 * AutomationAnchor stamped with the active scene. BedGeometry describes where sleepers lie and
 * serializes to exactly 24 bytes. BedSlots gives out one or two slots per bed to reservations
 * keyed by actor and token, and remembers released keys so they cannot be claimed again. BedPacket
 * is the size-checked wire form of bed messages, and BedPreferences saves the shared-bed and
 * AFK-rest settings only after one of them really changed.
 */
namespace MelveLin;

using System;
using System.Collections.Generic;
using System.IO;
using Mirror;
using UnityEngine;
using Wish;

public sealed partial class BedRuntime : MonoBehaviour
{
    private readonly Dictionary<Player, bool> _remoteEyes = new Dictionary<Player, bool>();
    private readonly BedSlots _slots = new BedSlots();
    private readonly List<BedReservation> _visible = new List<BedReservation>();
    private readonly HashSet<uint> _birthdayMembers = new HashSet<uint>();
    /// <summary>
    /// Starts at -1 so that any real value compares as different from it.
    /// </summary>
    private int _eventPolicyPublished = -1;
    private readonly Dictionary<string, GiftJob> _giftJobs = new Dictionary<string, GiftJob>();
    private readonly Dictionary<uint, PlayerSocialInteractable> _socials = new Dictionary<uint, PlayerSocialInteractable>();
    private readonly Dictionary<string, GiftParcel> _giftIncoming = new Dictionary<string, GiftParcel>();
    private GiftLedger _gifts = new GiftLedger(), _giftBook = new GiftLedger();
    private readonly HashSet<uint> _goldGiftPeers = new HashSet<uint>();
    private GiftLedger _goldGifts = new GiftLedger(), _goldBook = new GiftLedger();
    /// <summary>
    /// Queue of preview ids that have finished.
    /// </summary>
    private readonly Queue<string> _previewFinished = new Queue<string>();
    private LifeBook _lifeBook = new LifeBook();
    private readonly Dictionary<int, LifeProfile> _lifeProfiles = new Dictionary<int, LifeProfile>();
    private readonly Dictionary<string, LifePending> _lifeRequests = new Dictionary<string, LifePending>();
    /// <summary>
    /// Set of closed life request ids, kept together with a queue in insertion order, the same
    /// pairing BedSlots uses to forget its oldest closed keys.
    /// </summary>
    private readonly HashSet<string> _lifeClosed = new HashSet<string>();
    private readonly Queue<string> _lifeClosedOrder = new Queue<string>();
    private readonly List<LifePlayerRow> _lifeRoster = new List<LifePlayerRow>();
    private List<LifeEnding> _lifeEndings = new List<LifeEnding>();
    /// <summary>
    /// Starts at -1, so the first real count, even zero, differs from it.
    /// </summary>
    private int _lifeEndingCount = -1;
    private NpcMarriageDirectory _npcMarriages = new NpcMarriageDirectory(), _npcMarriageView = new NpcMarriageDirectory();
    private readonly Dictionary<int, string> _npcMarriageHello = new Dictionary<int, string>();
    private MarriageState _marriage = new MarriageState();
    private MarriageBook _marriageBook = new MarriageBook();
    private readonly Dictionary<string, Proposal> _proposals = new Dictionary<string, Proposal>();
    private readonly HashSet<string> _marriageClosed = new HashSet<string>();
    private readonly HashSet<string> _marriageAcks = new HashSet<string>();
    private readonly Dictionary<string, Engagement> _marriageProfiles = new Dictionary<string, Engagement>();
    private readonly Dictionary<string, IndoorSession> _indoors = new Dictionary<string, IndoorSession>();
    private readonly Dictionary<string, IndoorView> _indoorViews = new Dictionary<string, IndoorView>();
    private readonly Dictionary<string, int> _indoorSeen = new Dictionary<string, int>();
    private readonly Dictionary<string, IndoorOwnerPresence> _indoorOwners = new Dictionary<string, IndoorOwnerPresence>();
    private readonly HashSet<string> _indoorUnavailable = new HashSet<string>();
    /// <summary>
    /// These lists start with room for 8 entries.
    /// </summary>
    private readonly List<IndoorSession> _indoorTickSessions = new List<IndoorSession>(8);
    private readonly List<IndoorView> _indoorTickViews = new List<IndoorView>(8);
    private readonly Dictionary<string, ReturnPermit> _returnPermits = new Dictionary<string, ReturnPermit>();
    private readonly Dictionary<string, ReturnSession> _returns = new Dictionary<string, ReturnSession>();
    private readonly Dictionary<string, ReturnView> _returnViews = new Dictionary<string, ReturnView>();
    private readonly Dictionary<int, string> _returnSnapshots = new Dictionary<int, string>();
    private readonly Dictionary<string, string> _npcWeddingProfiles = new Dictionary<string, string>(), _npcWeddingPendingProfiles = new Dictionary<string, string>();
    private readonly HashSet<string> _npcWeddingAccepted = new HashSet<string>(), _npcWeddingDeclined = new HashSet<string>(), _npcWeddingClosed = new HashSet<string>();
    private PropertyHousingBook _housing = new PropertyHousingBook(), _housingView = new PropertyHousingBook();
    private readonly Dictionary<int, string> _housingSnapshots = new Dictionary<int, string>();
    private PropertyBook _properties = new PropertyBook(), _propertyView = new PropertyBook();
    private readonly Dictionary<string, Knock> _knocks = new Dictionary<string, Knock>();
    private readonly List<Permit> _permits = new List<Permit>();
    private readonly Dictionary<int, float> _knockCooldown = new Dictionary<int, float>();
    private readonly Dictionary<string, float> _propertyReads = new Dictionary<string, float>(), _propertyEntries = new Dictionary<string, float>();
    private readonly Dictionary<int, string> _propertySnapshots = new Dictionary<int, string>();
    private SpouseTimeOffBook _timeOff = new SpouseTimeOffBook(), _timeOffView = new SpouseTimeOffBook();
    private readonly Dictionary<int, string> _timeOffSnapshots = new Dictionary<int, string>();
    /// <summary>
    /// Starts at -1, so any real value compares as different from it.
    /// </summary>
    private int _weddingAnswered = -1;
    private readonly Dictionary<string, WeddingProfile> _weddingProfiles = new Dictionary<string, WeddingProfile>();
    private readonly HashSet<string> _weddingAcks = new HashSet<string>(), _weddingDeclined = new HashSet<string>(), _weddingAccepted = new HashSet<string>();
    /// <summary>
    /// Ends the picking phase and marks a choice as made. The two flags switch together.
    /// </summary>
    private void FinishGiftPicking()
    {
        _giftPicking = false;
        _giftChoice = true;
    }
    /// <summary>
    /// Choice 0 accepts the gift prompt. It sets the waiting flag and resets _nextGift to 0. Any
    /// other choice cancels the selection through ReturnGiftSelection with a "Gift cancelled."
    /// message. The prompt reference is cleared in both cases.
    /// </summary>
    private void AnswerGiftPrompt(int choice)
    {
        _giftPrompt = null;
        if (choice != 0)
        {
            ReturnGiftSelection("Gift cancelled.");
            return;
        }
        _giftWaiting = true;
        _nextGift = 0f;
    }
    /// <summary>
    /// Only choice 0 counts as accepting the proposal. Every other value is passed on as a refusal.
    /// </summary>
    private void AnswerMarriagePrompt(int choice)
    {
        _marriagePrompt = null;
        AnswerProposal(choice == 0);
    }
    /// <summary>
    /// Compares against Time.unscaledTime, so the expiry is unaffected by Unity's time scale.
    /// </summary>
    private static bool PermitExpired(Permit p) => p.Until < Time.unscaledTime;
    /// <summary>
    /// Reflection handle for Player's private _pauseObjects instance field. It is resolved once,
    /// when the type is initialized.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Pauses = typeof(Player).GetField("_pauseObjects", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    /// <summary>
    /// Harmony instance whose id groups the patches applied for beds.
    /// </summary>
    private static readonly HarmonyLib.Harmony Hooks = new HarmonyLib.Harmony("local.welmebex.sunhaven.melvelin.beds");
    private sealed class BirthdayTrip
    {
        internal string Id, Name, Room;
        internal Vector3 At;
        internal WorldData World;
        internal CharacterData Character;
        internal bool Arrived, Returning, ReturnPending;
        internal float Until;
    }
    private sealed class GiftJob
    {
        internal GiftParcel Parcel;
        internal bool Taken, Done, Mail, Rejected;
        internal float Next, Until;
    }
    private sealed class PreviewHost
    {
        internal string Id, Description;
        internal int First, Second, Ready, Claimed;
        internal NetworkGamePlayer FirstPlayer, SecondPlayer;
        internal GoodnightScene Scene;
        internal double Until;
        internal bool Started;
    }
    private sealed class LifeProfile { internal string Owner, Consent; internal LifePair Pair; internal uint Player; }
    private sealed class LifePending { internal int First, Second; internal LifePair Pair; internal float Until; }
    private sealed class Proposal
    {
        internal Engagement Record;
        internal float Until, Next;
    }
    private sealed class IndoorSession
    {
        /// <summary>
        /// Actor and TalkActor start at int.MinValue instead of the default 0.
        /// </summary>
        internal int Actor = int.MinValue, TalkActor = int.MinValue;
        internal NpcIndoorState State;
        /// <summary>
        /// Clock values here are doubles, while the trip and proposal classes keep float timers.
        /// </summary>
        internal double Heard, Clock, TalkUntil, Debt, CompanyPulse;
        internal readonly Dictionary<int, double> Ready = new Dictionary<int, double>();
    }
    private sealed class IndoorView
    {
        internal NpcIndoorState State;
        internal NpcIndoorNative Native;
        internal double Pulse, Presence, TalkPulse, FurniturePulse;
        internal int Choice, Epoch, Sequence;
        internal bool Ready, Yielded, WasTalking;
    }
    private sealed class IndoorOwnerPresence { internal double At, Free; }
    private sealed class ReturnPermit
    {
        internal int Actor, Day;
        internal string Owner, Name;
        internal AutomationAnchor Bed;
        internal Vector3 Spot;
    }
    private sealed class ReturnSession
    {
        /// <summary>
        /// Like IndoorSession, the actor fields start at int.MinValue. Day records which day the
        /// session belongs to.
        /// </summary>
        internal int Actor = int.MinValue, TalkActor = int.MinValue, Day;
        internal NpcReturnState State;
        internal double Heard, Clock, Broadcast, TalkUntil, Debt;
        internal readonly Dictionary<int, double> Ready = new Dictionary<int, double>();
    }
    private sealed class ReturnView
    {
        internal NpcReturnState State;
        internal NpcReturnNative Native;
        internal double Pulse, Presence, TalkPulse, PendingUntil, FinishAt, RetryAt;
        internal int Sequence, Epoch, Day, Failures;
        internal bool Ready, Yielded, WasTalking;
    }
    private sealed class NpcWeddingHost
    {
        internal NpcWeddingPlan Plan;
        internal float Until, Next;
        internal int Sequence;
        internal bool Shared;
        internal readonly HashSet<string> Invited = new HashSet<string>(), Answered = new HashSet<string>(), Accepted = new HashSet<string>(),
            Arrived = new HashSet<string>();
    }
    private sealed class NpcWeddingTrip
    {
        internal NpcWeddingPlan Plan;
        internal string Room;
        internal Vector3 At;
        internal WorldData World;
        internal CharacterData Character;
        internal bool Arrived, ReturnPending, Returning;
        internal float Until, Next;
    }
    private sealed class Knock
    {
        internal int Guest, Host;
        internal string Id, GuestOwner, Home;
        internal float Until;
    }
    /// <summary>
    /// An entry allowing Guest into Home until the Until time. PermitExpired compares Until with
    /// unscaled time.
    /// </summary>
    private sealed class Permit { internal string Guest, Home; internal float Until; }
    private sealed class WeddingHost
    {
        internal WeddingPlan Plan;
        internal float Until, Next;
        internal bool Shared;
        internal readonly HashSet<string> Invited = new HashSet<string>(), Answered = new HashSet<string>(), Accepted = new HashSet<string>(),
            Arrived = new HashSet<string>(), Ready = new HashSet<string>();
    }
    private sealed class WeddingTrip
    {
        internal WeddingPlan Plan;
        internal string Room;
        internal Vector3 At;
        internal WorldData World;
        internal CharacterData Character;
        internal bool Returning, ReturnPending, Arrived;
        internal float Until, Next;
    }
    private sealed class WeddingProfile { internal string Id, Completed; internal long Day; }
    private static readonly System.Reflection.FieldInfo SocialInteractions = typeof(Player).GetField("_interactions", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
}

internal static class BedNative
{
    /// <summary>
    /// Reflection handles for Player.StartSleep and Bed.OnTriggerExit2D, which are private instance
    /// methods.
    /// </summary>
    internal static readonly System.Reflection.MethodInfo Start = typeof(Player).GetMethod("StartSleep", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    internal static readonly System.Reflection.MethodInfo Exit = typeof(Bed).GetMethod("OnTriggerExit2D", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    /// <summary>
    /// Matches furniture only by item id 50436, variation 0 and a size of exactly 20 by 6. Null
    /// always gives false.
    /// </summary>
    internal static bool Hammock(Decoration bed) => bed != null && bed.id == 50436 && bed.variation == 0 && bed.Size.x == 20 && bed.Size.y == 6;
    /// <summary>
    /// Null furniture and furniture inactive in the hierarchy are rejected. Furniture that is not a
    /// Bed passes only the Hammock test. A Bed passes unless it is a marriage bed or has a marriage
    /// requirement.
    /// </summary>
    internal static bool Supported(Decoration source)
    {
        if (source == null || !source.gameObject.activeInHierarchy) return false;
        if (!(source is Bed bed)) return Hammock(source);
        return !bed.isMarriageBed && !bed.hasMarriageRequirement;
    }
    /// <summary>
    /// Stamps the active scene index onto the anchor, so Find later rejects the anchor while
    /// another scene is active.
    /// </summary>
    internal static AutomationAnchor Anchor(Decoration bed)
    {
        var anchor = AutomationNative.Anchor(bed);
        anchor.Scene = ScenePortalManager.ActiveSceneIndex;
        return anchor;
    }
    /// <summary>
    /// A hammock gets a fixed sleeping center, offset by 27/16 on x and -0.1 on y from its
    /// transform, and always has one space. A Bed uses its own SleepingSpot and size. It gets 2
    /// spaces only when shared is true and BedCatalog.Double accepts it. Any other furniture
    /// throws.
    /// </summary>
    internal static BedGeometry Geometry(Decoration source, bool shared = true)
    {
        if (Hammock(source)) return new BedGeometry
        {
            Center = source.transform.position + new Vector3(27f / 16f, -0.1f, 0f),
            Width = 20, Height = 6, Spaces = 1
        };
        var bed = source as Bed;
        if (bed == null) throw new InvalidOperationException("Unsupported sleeping furniture.");
        return new BedGeometry
        {
            Center = bed.SleepingSpot, Width = bed.Size.x, Height = bed.Size.y,
            Spaces = shared && BedCatalog.Double(bed) ? 2 : 1
        };
    }
    /// <summary>
    /// Returns null when the anchor's scene is not the active one. It first tries the object at the
    /// anchor's position. For item 50436 it then scans every Decoration for a matching hammock.
    /// After that it scans every Bed, and it returns null if nothing matches. Each candidate must
    /// be supported and must produce an equal anchor.
    /// </summary>
    internal static Decoration Find(AutomationAnchor source)
    {
        if (source.Scene != ScenePortalManager.ActiveSceneIndex) return null;
        var manager = GameManager.Instance;
        var cursor = manager == null ? null : manager.GetObjectSubTile(AutomationNative.Position(source));
        if (Supported(cursor) && Anchor(cursor).Equals(source)) return cursor;
        if (source.Item == 50436)
            foreach (var bed in UnityEngine.Object.FindObjectsOfType<Decoration>())
                if (Hammock(bed) && Supported(bed) && Anchor(bed).Equals(source)) return bed;
        foreach (var bed in UnityEngine.Object.FindObjectsOfType<Bed>())
            if (Supported(bed) && Anchor(bed).Equals(source)) return bed;
        return null;
    }
    /// <summary>
    /// The bed is passed through an "as Bed" cast, so a hammock Decoration reaches StartSleep as
    /// null.
    /// </summary>
    internal static void StartSleeping(Player player, Decoration bed) => Start.Invoke(player, new object[] { bed as Bed });
    /// <summary>
    /// Night runs from hour 18 through hour 5 inclusive. Without a DayCycle instance the result is
    /// false.
    /// </summary>
    internal static bool Night()
    {
        var cycle = DayCycle.Instance;
        if (cycle != null && (cycle.Time.Hour >= 18 || cycle.Time.Hour < 6)) return true;
        return false;
    }
    /// <summary>
    /// True only for the local, owned, non-menu player while that player is alive, awake, not
    /// passed out and ready to sleep. Neither a scene change nor a day transition may be in
    /// progress.
    /// </summary>
    internal static bool CanBegin(Player player)
    {
        var cycle = DayCycle.Instance;
        return player != null && Player.Instance == player && player.IsOwner && !player.IsMainMenuPlayer &&
               !player.Dying && !player.PassedOut && !player.Sleeping && !GameManager.SceneTransitioning &&
               player.ReadyToSleep && cycle != null && !cycle.TransitioningDays;
    }
    /// <summary>
    /// Closes any open dialogue first, then shows the text as a notification. Negative item ids are
    /// raised to 0. Any exception is swallowed, so a failed message never interrupts the caller.
    /// </summary>
    internal static void Message(string text, int item)
    {
        try
        {
            if (DialogueController.Instance != null) DialogueController.Instance.CancelDialogue();
            var stack = NotificationStack.Instance;
            if (stack != null) stack.SendNotification(text, Math.Max(0, item), 0, false, false);
        }
        catch { }
    }
}

/// <summary>
/// Wraps SettingsState. _nativeEdits records whether a setter really changed a value since the last
/// save.
/// </summary>
internal sealed class BedPreferences
{
    private readonly SettingsState _state;
    private readonly Action _save;
    private bool _nativeEdits;
    internal BedPreferences(SettingsState state, Action save) { _state = state; _save = save; }
    internal bool IsDirty { get { return _state.IsDirty; } }
    internal bool SharedBeds { get { return _state.SharedBedsEnabled; } }
    internal bool AfkRest { get { return _state.AfkBedRestEnabled; } }
    /// <summary>
    /// Setting the value a flag already has changes nothing and does not mark the preferences as
    /// edited.
    /// </summary>
    internal void SetSharedBeds(bool enabled)
    {
        if (_state.SharedBedsEnabled == enabled) return;
        _state.SharedBedsEnabled = enabled;
        _nativeEdits = true;
    }
    internal void SetAfkRest(bool enabled)
    {
        if (_state.AfkBedRestEnabled == enabled) return;
        _state.AfkBedRestEnabled = enabled;
        _nativeEdits = true;
    }
    /// <summary>
    /// Saves only after an actual change made through SetSharedBeds or SetAfkRest.
    /// </summary>
    internal void SaveNativeChanges()
    {
        if (!_nativeEdits) return;
        Save();
    }
    /// <summary>
    /// The save delegate runs only when the state reports itself dirty. A missing delegate throws
    /// before _nativeEdits is cleared, so a later SaveNativeChanges will try again.
    /// </summary>
    internal void Save()
    {
        if (_state.IsDirty)
        {
            if (_save == null) throw new InvalidOperationException("Settings are unavailable.");
            _save();
        }
        _nativeEdits = false;
    }
}

internal sealed class BedGeometry
{
    internal Vector3 Center;
    internal int Width, Height, Spaces;
    /// <summary>
    /// Half the distance between the two sleepers, zero for a single space. For example, Width 20
    /// gives (20 - 3) / 24, about 0.708.
    /// </summary>
    internal float Span { get { return Spaces == 2 ? (Width - 3) / 24f : 0f; } }
    /// <summary>
    /// With two spaces, slot 0 lies Span to the left of Center and any other slot lies Span to the
    /// right, so Width 20 places them about 1.42 apart. With one space every slot is Center.
    /// </summary>
    internal Vector3 Spot(int slot)
    {
        return Center + new Vector3(Spaces == 2 ? (slot == 0 ? -Span : Span) : 0f, 0f, 0f);
    }
    /// <summary>
    /// Width and Height must lie from 4 to 48, Spaces must be 1 or 2, and each Center coordinate
    /// must be a finite number whose absolute value is below 100000.
    /// </summary>
    internal bool Valid
    {
        get
        {
            return Width >= 4 && Width <= 48 && Height >= 4 && Height <= 48 && (Spaces == 1 || Spaces == 2) &&
                   Finite(Center.x) && Finite(Center.y) && Finite(Center.z);
        }
    }
    private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) < 100000f; }
    internal bool Same(BedGeometry b)
    {
        // Centers count as the same when they lie within 0.01 of each other, because the squared
        // distance must be below 0.0001.
        return Width == b.Width && Height == b.Height && Spaces == b.Spaces && (Center - b.Center).sqrMagnitude < 0.0001f;
    }
    /// <summary>
    /// Three floats followed by three ints make exactly 24 bytes. Decode reads them back in the
    /// same order.
    /// </summary>
    internal byte[] Encode()
    {
        using (var ms = new MemoryStream())
        using (var w = new BinaryWriter(ms))
        {
            w.Write(Center.x); w.Write(Center.y); w.Write(Center.z);
            w.Write(Width); w.Write(Height); w.Write(Spaces);
            return ms.ToArray();
        }
    }
    internal static BedGeometry Decode(byte[] bytes)
    {
        // Any length other than 24 is rejected before reading. A decoded geometry must also pass
        // Valid.
        if (bytes == null || bytes.Length != 24) throw new InvalidDataException("Invalid bed geometry.");
        using (var ms = new MemoryStream(bytes))
        using (var r = new BinaryReader(ms))
        {
            var g = new BedGeometry
            {
                Center = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                Width = r.ReadInt32(), Height = r.ReadInt32(), Spaces = r.ReadInt32()
            };
            if (!g.Valid) throw new InvalidDataException("Unsupported bed geometry.");
            return g;
        }
    }
}

internal sealed class BedReservation
{
    internal int Actor, Slot;
    internal uint Player;
    internal string Token;
    internal AutomationAnchor Bed;
    internal BedGeometry Geometry;
    internal float Until;
    internal bool Afk, Exclusive;
    /// <summary>
    /// Derived from the geometry on each read, so it changes if Geometry or Slot are replaced.
    /// </summary>
    internal Vector3 Spot { get { return Geometry.Spot(Slot); } }
}

internal sealed class BedSlots
{
    /// <summary>
    /// Keys have the form "actor|token". _order keeps them in insertion order so that the oldest
    /// can be forgotten.
    /// </summary>
    private readonly HashSet<string> _closed = new HashSet<string>();
    private readonly Queue<string> _order = new Queue<string>();
    internal readonly List<BedReservation> Occupants = new List<BedReservation>();
    /// <summary>
    /// Optional callback that reports whether a slot of a bed is already held outside Occupants.
    /// </summary>
    internal Func<AutomationAnchor, int, bool> ExternalReserved;
    internal BedReservation For(int actor) { return Occupants.Find(r => r.Actor == actor); }
    /// <summary>
    /// An actor holds at most one reservation. A repeated claim returns the existing reservation
    /// only when token, bed, afk and exclusive all match, and returns null otherwise. Example: on a
    /// double bed where slot 0 is held, preferred 0 flips to slot 1 and succeeds. On a single bed
    /// the flip gives slot 1, which is out of range, so the claim returns null.
    /// </summary>
    internal BedReservation Claim(int actor, uint player, string token, AutomationAnchor bed, BedGeometry geometry,
                                  int preferred, float now, bool afk = false, bool exclusive = false)
    {
        var existing = For(actor);
        if (existing != null)
        {
            return existing.Token == token && existing.Bed.Equals(bed) && existing.Afk == afk && existing.Exclusive == exclusive ? existing : null;
        }
        // A key that was released cannot be claimed again while it is still remembered.
        if (_closed.Contains(actor + "|" + token)) return null;
        // Claims are capped at 64 occupants and tokens at 1 to 64 characters.
        if (Occupants.Count >= 64 || !geometry.Valid || string.IsNullOrEmpty(token) || token.Length > 64) return null;
        var claimed = new bool[geometry.Spaces];
        for (var i = 0; i < claimed.Length; i++)
            if (ExternalReserved != null && ExternalReserved(bed, i))
            {
                // An exclusive claim fails as soon as any slot is held outside Occupants.
                if (exclusive) return null;
                claimed[i] = true;
            }
        foreach (var held in Occupants)
        {
            if (!held.Bed.SamePlace(bed)) continue;
            // Two claims share a bed only when neither is exclusive and their geometries match.
            // The match keeps held.Slot within the range of claimed.
            if (exclusive || held.Exclusive || !held.Geometry.Same(geometry)) return null;
            claimed[held.Slot] = true;
        }
        var slot = preferred == 1 && geometry.Spaces == 2 ? 1 : 0;
        if (claimed[slot]) slot = 1 - slot;
        if (slot >= claimed.Length || claimed[slot]) return null;
        var reservation = new BedReservation
        {
            Actor = actor, Player = player, Token = token, Bed = bed,
            Geometry = geometry, Slot = slot, Until = now + 6f, Afk = afk, Exclusive = exclusive
        };
        Occupants.Add(reservation);
        return reservation;
    }
    /// <summary>
    /// The key is recorded as closed even when nothing is removed, so a release sent before a claim
    /// still blocks that claim. Only the newest 1024 keys are kept. Older keys drop out and could
    /// then be claimed again. Returns whether any reservation was removed.
    /// </summary>
    internal bool Release(int actor, string token)
    {
        if (string.IsNullOrEmpty(token) || token.Length > 64) return false;
        var key = actor + "|" + token;
        if (_closed.Add(key)) _order.Enqueue(key);
        while (_order.Count > 1024) _closed.Remove(_order.Dequeue());
        return Occupants.RemoveAll(r => r.Actor == actor && r.Token == token) > 0;
    }
}

internal struct BedPacket : NetworkMessage
{
    internal byte Kind;
    internal string World, Id, Name;
    internal AutomationAnchor Source, Target;
    internal int Slots;
    internal bool Flag;
    internal byte[] Data, Extra;
    /// <summary>
    /// Fields are written in a fixed order. Null strings are written as empty, so after decoding
    /// they come back as "" and not as null. Output larger than 8192 bytes throws.
    /// </summary>
    internal byte[] Encode()
    {
        using (var ms = new MemoryStream())
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8))
        {
            w.Write(Kind); w.Write(World ?? ""); w.Write(Id ?? ""); w.Write(Name ?? "");
            Source.Write(w); Target.Write(w); w.Write(Slots); w.Write(Flag);
            AutomationData.WriteBytes(w, Data); AutomationData.WriteBytes(w, Extra);
            var bytes = ms.ToArray();
            if (bytes.Length > 8192) throw new InvalidDataException("Bed message exceeds the safe packet size.");
            return bytes;
        }
    }
    /// <summary>
    /// Reads the fields in the order Encode writes them. The packet is rejected if it exceeds 8192
    /// bytes or has bytes left over after the last field.
    /// </summary>
    internal static BedPacket Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length > 8192) throw new InvalidDataException("Invalid bed packet.");
        using (var ms = new MemoryStream(bytes))
        using (var r = new BinaryReader(ms, System.Text.Encoding.UTF8))
        {
            var p = new BedPacket
            {
                Kind = r.ReadByte(), World = r.ReadString(), Id = r.ReadString(), Name = r.ReadString(),
                Source = AutomationAnchor.Read(r), Target = AutomationAnchor.Read(r), Slots = r.ReadInt32(),
                Flag = r.ReadBoolean(), Data = AutomationData.ReadBytes(r), Extra = AutomationData.ReadBytes(r)
            };
            if (ms.Position != ms.Length) throw new InvalidDataException("Unexpected bed packet data.");
            return p;
        }
    }
}
