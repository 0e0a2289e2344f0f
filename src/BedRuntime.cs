/*
 * Runs hammock sitting and sleeping plus AFK bed rest for the local player, and shows other
 * players resting or sleeping in hammocks, inside the partial BedRuntime MonoBehaviour.
 * InstallRestHooks patches the game's Bed and Player with Harmony: the bed prompt gains a "Rest
 * (AFK)" entry, picking it calls Request with rest set, and a pass-out ends AFK rest. The hammock
 * path goes RequestHammock, then BeginHammockSleep, then TickHammock, and ends in EndHammockSleep.
 * Rest uses StartRest, RestShouldEnd and StopRest, which save and restore the player's eye and
 * left-bed flags around the rest. Nearly every step first checks that _world and _character still
 * match the loaded save and that the reservation's scene is the active one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using Wish;
using UnityEngine;

namespace MelveLin
{
    [DefaultExecutionOrder(-9400)]
    public sealed partial class BedRuntime : MonoBehaviour
    {
        /// <summary>
        /// Pause object key. EndHammockSleep must remove the same string that BeginHammockSleep
        /// adds, or the player stays paused.
        /// </summary>
        private const string HammockSleepPause = "MelveLin.HammockSleep";
        /// <summary>
        /// Pause key added by StartRest and removed by StopRest. Both use this constant, so the add
        /// and remove always match.
        /// </summary>
        private const string RestPause = "MelveLin.BedRest";
        /// <summary>
        /// RestPrompt appends this text as the second bed option, and RestInteract treats option 1
        /// as rest only when its text equals this string exactly.
        /// </summary>
        private const string RestLabel = "Rest (AFK)";
        /// <summary>
        /// Byte codes grouped by feature into ranges (for example 70–82 for birthday, 90–98 for
        /// gifts, 200–206 for return). As declared, no two byte codes in this block share a value.
        /// </summary>
        private const byte RestSleep = 7;
        private const byte BirthdayCreate = 70;
        private const byte BirthdayOffer = 71;
        private const byte BirthdayReply = 72;
        private const byte BirthdayVisit = 73;
        private const byte BirthdayJoined = 74;
        private const byte BirthdaySnapshot = 75;
        private const byte BirthdayLeave = 76;
        private const byte BirthdayClose = 77;
        private const byte BirthdayNotice = 78;
        private const byte BirthdayMembers = 79;
        private const byte BirthdayPolicy = 80;
        private const byte BirthdayView = 81;
        private const byte BirthdayStart = 82;
        private const string GiftCharacterKey = "MelveLin.PlayerGifts.Character.v1";
        private const string GiftWorldKey = "MelveLin.PlayerGifts.World.v1";
        private const string GiftBookKey = "MelveLin.PlayerGifts.Limits.v1";
        private const byte GiftWelcome = 90;
        private const byte GiftOffer = 91;
        private const byte GiftTake = 92;
        private const byte GiftTaken = 93;
        private const byte GiftDelivery = 94;
        private const byte GiftAck = 95;
        private const byte GiftDone = 96;
        private const byte GiftReject = 97;
        private const byte GiftFinal = 98;
        private const int GoldGiftCapability = 262144;
        private const string GoldGiftKey = "MelveLin.GoldGifts.v1";
        private const string GoldGrantsKey = "MelveLin.GoldGifts.Grants.v1.";
        private const byte PreviewRequest = 10;
        private const byte PreviewOffer = 11;
        private const byte PreviewReady = 12;
        private const byte PreviewStart = 13;
        private const byte PreviewStop = 14;
        private const byte PreviewNotice = 15;
        private const byte PreviewKiss = 16;
        private const string GoodnightBedLabel = "Spend Goodnight with partner";
        private const string BedOptionsLabel = "Bed options";
        private const string LifeKey = "MelveLin.Life.Partnership.v1";
        private const string LifeConsentKey = "MelveLin.Life.Consent.v1";
        private const string LifeBookKey = "MelveLin.Life.Partnerships.v1";
        private const byte LifeRoster = 40;
        private const byte LifeRequest = 41;
        private const byte LifeOffer = 42;
        private const byte LifeAnswer = 43;
        private const byte LifeCommit = 44;
        private const byte LifeNotice = 45;
        private const byte LifeEnd = 46;
        private const byte LifeEnded = 47;
        private const string LifeEndedKey = "MelveLin.Life.Ended.v1";
        private const int LynnDialogueFeature = 8192;
        private const byte NpcMarriageProfileMessage = 207;
        private const byte NpcMarriageDirectoryMessage = 208;
        private const string NpcMarriageDirectoryKey = "MelveLin.NPC.Marriages.v1";
        private const string MarriageKey = "MelveLin.Marriage.Character.v1";
        private const string MarriageBookKey = "MelveLin.Marriage.World.v1";
        private const byte ProposeRequest = 110;
        private const byte ProposeOffer = 111;
        private const byte ProposeAnswer = 112;
        private const byte ProposeTake = 113;
        private const byte ProposeTaken = 114;
        private const byte ProposeCommit = 115;
        private const byte ProposeNotice = 116;
        private const byte ProposeAck = 117;
        private const byte ProposeProfile = 118;
        private const byte IndoorFurniture = 218;
        private const int IndoorFeature = 245760;
        private const byte IndoorStart = 210;
        private const byte IndoorFrame = 211;
        private const byte IndoorYield = 212;
        private const byte IndoorState = 213;
        private const byte IndoorSync = 214;
        private const byte IndoorReady = 215;
        private const byte IndoorTalk = 216;
        private const byte IndoorOwner = 217;
        private const int IndoorLimit = 8;
        private const int NpcReturnFeature = 4096;
        private const byte ReturnStart = 200;
        private const byte ReturnFrame = 201;
        private const byte ReturnYield = 202;
        private const byte ReturnState = 203;
        private const byte ReturnSync = 204;
        private const byte ReturnReady = 205;
        private const byte ReturnTalk = 206;
        private const byte NpcProfile = 170;
        private const byte NpcRequest = 171;
        private const byte NpcOffer = 172;
        private const byte NpcReply = 173;
        private const byte NpcVisit = 174;
        private const byte NpcArrived = 175;
        private const byte NpcStart = 176;
        private const byte NpcView = 177;
        private const byte NpcStop = 178;
        private const byte NpcRegistry = 179;
        private const string HousingKey = "MelveLin.Properties.SpouseHousing.v1";
        private const byte HousingProfile = 150;
        private const byte HousingState = 151;
        private const byte HousingChoose = 152;
        private const string PropertyKey = "MelveLin.Properties.v1";
        private const byte PropertyState = 50;
        private const byte PropertyClaim = 51;
        private const byte PropertyKnock = 52;
        private const byte PropertyOffer = 53;
        private const byte PropertyAnswer = 54;
        private const byte PropertyEnter = 55;
        private const byte PropertyGrant = 56;
        private const byte PropertyEdit = 57;
        private const byte PropertyNotice = 58;
        private const byte PropertyRemove = 59;
        private const byte PropertyMode = 60;
        private const byte PropertyConfigure = 61;
        private const string TimeOffKey = "MelveLin.Spouse.TimeOff.v1";
        private const byte TimeOffChoose = 190;
        private const byte TimeOffState = 191;
        private const byte TimeOffSync = 192;
        private const byte WeddingRequest = 130;
        private const byte WeddingOffer = 131;
        private const byte WeddingReply = 132;
        private const byte WeddingVisit = 133;
        private const byte WeddingArrived = 134;
        private const byte WeddingStep = 135;
        private const byte WeddingView = 136;
        private const byte WeddingStop = 137;
        private const byte WeddingMembers = 138;
        private const byte WeddingReward = 139;
        private const byte WeddingRewardAck = 140;

        /// <summary>
        /// True from BeginHammockSleep until EndHammockSleep. It limits TickHammock's input check
        /// to a sleeping hammock and stops EndHammockSleep from removing the pause or moving the
        /// player twice.
        /// </summary>
        private bool _hammockSleep;
        /// <summary>
        /// Facing taken in RequestHammock before Request runs. EndHammockSleep puts it back when
        /// the player leaves the hammock.
        /// </summary>
        private Direction _hammockFacing;
        internal Func<AutomationAnchor, bool> SittingOccupied;
        /// <summary>
        /// Optional extra hammock check. When it is null, every test here counts the hammock as
        /// valid.
        /// </summary>
        internal Func<Decoration, bool> HammockValid;

        private bool RestEnabled()
        {
            // A hammock is governed by AllowSitting and a normal bed by AfkBedRestEnabled. With no
            // settings loaded, rest is always off.
            return _settings != null && (!BedNative.Hammock(_bed) ? _settings.AfkBedRestEnabled : _settings.AllowSitting);
        }

        private static AutomationAnchor HammockSeat(AutomationAnchor bed, BedGeometry geometry)
        {
            // Shifts the bed geometry centre 27/16 (1.6875) units left on x and 0.1 up on y to get
            // the seat point.
            Vector3 center = geometry.Center - new Vector3(27f / 16f, -0.1f, 0f);
            // Coordinates are stored as rounded thousandths, so seats compare as integers. For
            // example, a centre x of 10.0 gives 8.3125, then 8312.5, which Math.Round's default
            // to-even rule turns into 8312.
            bed.X = (int)Math.Round(center.x * 1000f);
            bed.Y = (int)Math.Round(center.y * 1000f);
            bed.Z = (int)Math.Round(center.z * 1000f);
            return bed;
        }

        /// <summary>
        /// Only anchors with item 50436 can be occupied. It rebuilds the seat of every reservation
        /// in _slots.Occupants and _visible and compares each with Equals against the given seat.
        /// Any match counts, so one player's seat is found in either list.
        /// </summary>
        internal bool HammockOccupied(AutomationAnchor seat)
        {
            if (seat.Item != 50436)
            {
                return false;
            }
            foreach (var reservation in _slots.Occupants)
            {
                if (reservation.Bed.Item == 50436 && HammockSeat(reservation.Bed, reservation.Geometry).Equals(seat))
                {
                    return true;
                }
            }
            foreach (var reservation in _visible)
            {
                if (reservation.Bed.Item == 50436 && HammockSeat(reservation.Bed, reservation.Geometry).Equals(seat))
                {
                    return true;
                }
            }
            return false;
        }

        internal void RequestHammock(Decoration hammock, bool rest)
        {
            // Rejects the request when the runtime is disposed or failed, sitting is disabled, or
            // the decoration is not a supported hammock or fails HammockValid.
            if (_disposed || _failed || _settings == null || !_settings.AllowSitting || !BedNative.Supported(hammock) || !BedNative.Hammock(hammock) ||
                HammockValid != null && !HammockValid(hammock))
            {
                return;
            }
            Player body = Player.Instance;
            // The player must be free to start: not paused, mounted, fishing, in a mine cart,
            // pathing or petting.
            if (!BedNative.CanBegin(body) || body.pause || body.Mounted || body.IsFishing || body.InMineCart || body.Pathing || body.Petting)
            {
                return;
            }
            // Outside night only rest is allowed. A sleep request by day shows a message and stops
            // here.
            if (!rest && !BedNative.Night())
            {
                BedNative.Message("Sleep is available from 6 PM. Choose Rest AFK during the day.", 50436);
                return;
            }
            // The facing is saved before Request so the player can later be turned back the way
            // they faced.
            _hammockFacing = body.facingDirection;
            Request(body, hammock, rest, false, null, null, -1);
        }

        private void BeginHammockSleep()
        {
            // Only a non-AFK stay on a hammock counts as sleeping. AFK rest on a hammock never
            // sets the flag or adds this pause.
            if (_own != null && !_own.Afk && BedNative.Hammock(_bed))
            {
                _hammockSleep = true;
                _player.AddPauseObject(HammockSleepPause);
            }
        }

        private void TickHammock()
        {
            // Acts only while the player's own reservation is on item 50436.
            if (_own == null || _own.Bed.Item != 50436)
            {
                return;
            }
            // Settings or the hammock turning invalid ends the stay at once, whether the player is
            // sleeping or just resting.
            if (!_settings.AllowSitting || !BedNative.Hammock(_bed) || !BedNative.Supported(_bed) || HammockValid != null && !HammockValid(_bed))
            {
                End();
                return;
            }
            if (!_hammockSleep)
            {
                return;
            }
            DayCycle day = SingletonBehaviour<DayCycle>.Instance;
            // No input is read while a day change is running, so the day's own transition is not
            // cut off.
            if (day == null || day.TransitioningDays || day.DayEnding)
            {
                return;
            }
            // An open UI, text entry, lost focus or a blocking condition makes the player's keys
            // ignored, not treated as a request to leave.
            if (_blocked != null && _blocked() || !Application.isFocused || GameplayGate.GameUiOpen || GameplayGate.TextInput || !PlayerInput.AllowInput)
            {
                return;
            }
            // Escape or any movement axis past 0.1 in either direction ends the hammock sleep.
            if (Input.GetKeyDown(KeyCode.Escape) || Math.Abs(PlayerInput.GetAxis("Horizontal", false)) > 0.1f || Math.Abs(PlayerInput.GetAxis("Vertical", false)) > 0.1f)
            {
                End();
            }
        }

        private void EndHammockSleep()
        {
            // The flag makes this idempotent: only the first call after BeginHammockSleep removes
            // the pause and restores the player.
            if (!_hammockSleep)
            {
                return;
            }
            _hammockSleep = false;
            if (_player == null)
            {
                return;
            }
            // The pause is removed before the checks below, so it is cleared even when the player
            // is not restored.
            _player.RemovePauseObject(HammockSleepPause);
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            DayCycle day = SingletonBehaviour<DayCycle>.Instance;
            // The player is left alone when they changed, the world, character or scene changed, a
            // day change is under way, or they are dying or passed out. Moving them then would
            // fight the game's own handling.
            if (_player != Player.Instance || save == null || !ReferenceEquals(_world, save.CurrentWorld) ||
                !ReferenceEquals(_character, GameSave.CurrentCharacter) || _own == null || _own.Bed.Scene != ScenePortalManager.ActiveSceneIndex ||
                day == null || day.TransitioningDays || day.DayEnding || _player.Dying || _player.PassedOut)
            {
                return;
            }
            // Clears the sleeping state, marks them as out of bed, and puts back the saved facing
            // and the position held in _requestedAt.
            _player.Sleeping = false;
            _player.LeftBed = true;
            _player.facingDirection = _hammockFacing;
            _player.transform.position = _requestedAt;
        }

        /// <summary>
        /// Invokes the callback for each player currently seated in a hammock in the active scene,
        /// passing the player, their rebuilt seat anchor and their reservation spot.
        /// </summary>
        internal void VisitHammocks(Action<Player, AutomationAnchor, Vector3> visit)
        {
            if (_disposed || _failed)
            {
                return;
            }
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            if (save == null || !ReferenceEquals(_world, save.CurrentWorld) || !ReferenceEquals(_character, GameSave.CurrentCharacter))
            {
                return;
            }
            // The local player is included only while their own hammock reservation is in the
            // active scene and they are AFK or sleeping.
            if (_own != null && _own.Bed.Item == 50436 && _own.Bed.Scene == ScenePortalManager.ActiveSceneIndex && _player == Player.Instance && (_own.Afk || _player.Sleeping))
            {
                visit(_player, HammockSeat(_own.Bed, _own.Geometry), _own.Spot);
            }
            if (!GameManager.Multiplayer)
            {
                return;
            }
            foreach (BedReservation reservation in _visible)
            {
                // Remote reservations are found through NetworkClient.spawned by the reservation's
                // player id. Entries whose network object is not spawned locally are skipped.
                if (reservation.Bed.Item != 50436 || reservation.Bed.Scene != ScenePortalManager.ActiveSceneIndex ||
                    !NetworkClient.spawned.TryGetValue(reservation.Player, out NetworkIdentity identity) || identity == null)
                {
                    continue;
                }
                NetworkGamePlayer link = identity.GetComponent<NetworkGamePlayer>();
                Player other = link == null ? null : link.player;
                // Each remote player must be non-owner, sleeping or AFK, and within 0.5 units of
                // the reservation spot, because sqrMagnitude is under 0.25. At 0.4 units away
                // (0.16) they are shown; at 0.6 (0.36) they are not.
                if (other != null && !other.IsOwner && (other.Sleeping || reservation.Afk) &&
                    (other.transform.position - reservation.Spot).sqrMagnitude < 0.25f)
                {
                    visit(other, HammockSeat(reservation.Bed, reservation.Geometry), reservation.Spot);
                }
            }
        }
    }

    public sealed partial class BedRuntime
    {
        private bool _pendingRest;
        /// <summary>
        /// Eye and left-bed flags saved by StartRest, which StopRest puts back.
        /// </summary>
        private bool _beforeEyes;
        private bool _beforeLeft;
        /// <summary>
        /// Unscaled time before which HideRestPrompts stays false. StartRest sets it 2 seconds
        /// ahead and StopRest clears it.
        /// </summary>
        private float _restPromptUntil;
        /// <summary>
        /// While set, RestShouldEnd does not end rest when the player is sleeping or the day is
        /// transitioning. BeforePassOut and DayEnded also keep the rest alive.
        /// </summary>
        private bool _restSleepVote;
        /// <summary>
        /// While set, RestShouldEnd ignores ReadyToSleep being false and lets no input end the
        /// rest.
        /// </summary>
        private bool _restNativeNight;
        private bool _restMidnight;
        private float _nextRestVote;
        private float _restContinueAt;
        private UIHandler _restSummary;
        /// <summary>
        /// Static handle used by the static Harmony patch methods to reach the runtime. While it is
        /// null, each patch leaves the game's behaviour unchanged.
        /// </summary>
        internal static BedRuntime Instance;
        internal Action<int, BedPacket> SittingServer;
        internal Action<BedPacket> SittingClient;
        internal Action<string> SittingTick;
        internal Func<List<SittingClaim>> SittingReservations;
        private static int _clients;
        private bool _hooked;
        private SettingsState _settings;
        private Func<bool> _blocked;
        private Action<Exception> _report;
        private BedWire _wire;
        private WorldData _world;
        private CharacterData _character;
        private string _session;
        private string _pending;
        private Decoration _bed;
        private Player _player;
        private Vector3 _requestedAt;
        private float _pendingUntil;
        private float _nextState;
        private float _nextPulse;
        private bool _bypass;
        private bool _disposed;
        private bool _failed;
        private int _flags;
        private BedReservation _own;
        private BirthdayParty _birthdayHost;
        private BirthdayTrip _birthdayTrip;
        private BedPacket? _birthdayOffer;
        private BedPacket? _birthdayTravelPending;
        private GoodnightPrompt _birthdayPrompt;
        private string _birthdayId;
        private string _birthdayRegistry;
        private bool _birthdayOwner;
        private bool _birthdayIntro;
        private bool _birthdaySeen;
        private bool _birthdayDisabled;
        private int _birthdaySequence;
        private int _birthdayReceived;
        private int _birthdayCinemaSequence;
        private int _birthdayCinemaReceived;
        private int _eventPolicy;
        private bool _eventPolicyKnown;
        private Action _birthdayContinue;
        private float _nextBirthdayCinema;
        private float _birthdayEntryUntil;
        private float _birthdayTravelUntil;
        private float _nextBirthdayHeartbeat;
        private float _birthdayUntil;
        private float _nextBirthdayFrame;
        private float _nextBirthdayPulse;
        private string _giftWorld;
        private string _giftBookSaved;
        private GiftParcel _giftDraft;
        private GoodnightPrompt _giftPrompt;
        private uint _giftOpen;
        private bool _giftDisabled;
        private bool _giftAdapterFailed;
        private bool _giftPicking;
        private bool _giftChoice;
        private bool _giftWaiting;
        private bool _giftRecover;
        private float _nextGift;
        private float _nextSocial;
        private float _giftErrorUntil;
        private PlayerInteractions _socialInteractions;
        private GoldGiftPanel _goldPanel;
        private string _goldPanelGift;
        private bool _goldAdapterFailed;
        private bool _goldDisabled;
        private uint _goldOpen;
        private uint _goldTarget;
        private PreviewHost _previewHost;
        private string _previewId;
        private string _previewDescription;
        private uint _previewPartner;
        private GoodnightScene _previewScene;
        private GoodnightScene _previewRequestLayout;
        private GoodnightPose _previewPose;
        private GoodnightStage _previewStage;
        private GoodnightPrompt _previewPrompt;
        private bool _offerShown;
        private Action _bedOptionAction;
        private bool _lifeBedOption;
        private float _promptUntil;
        private bool _previewAccepted;
        private bool _previewAck;
        private double _previewUntil;
        private bool _pendingLife;
        private bool _ownLife;
        private string _pendingLifeKind;
        private LifePair _lifePair;
        private LifePair _lifeOffer;
        private string _lifeConsent;
        private string _lifeRequest;
        private string _lifeStatus;
        private string _lifeError;
        private GoodnightPrompt _lifePrompt;
        private float _lifeUntil;
        private bool _lifeLoaded;
        private byte[] _lifeProfileCache;
        private byte[] _lifeRosterCache;
        private LifePair _lifeCachedPair;
        private string _lifeCachedConsent;
        private string _lifeEndingSession;
        private bool _npcMarriageReady;
        private bool _lynnUnavailable;
        private bool _lynnAdapterUnavailable;
        private float _npcMarriageNext;
        private string _npcMarriageSent;
        private string _marriageBookSaved;
        private bool _marriageError;
        private Engagement _marriageOffer;
        private GoodnightPrompt _marriagePrompt;
        private float _nextMarriage;
        private float _marriageOfferUntil;
        private string _indoorWorld;
        private int _indoorRevision;
        private double _indoorOwnerPulse;
        private double _indoorRequest;
        private bool _indoorDisabled;
        private string _returnWorld;
        private bool _npcPolicyKnown;
        private bool _npcPolicyEnabled;
        private bool _npcWasActive;
        private NpcWeddingHost _npcWeddingHost;
        private NpcWeddingTrip _npcWeddingTrip;
        private NpcWeddingPlan _npcWeddingOffer;
        private NpcWeddingPlan _npcWeddingRegistry;
        private NpcWeddingStage _npcWeddingStage;
        private GoodnightPrompt _npcWeddingPrompt;
        private bool _npcWeddingDisabled;
        private string _npcWeddingReported;
        private string _npcWeddingRequested;
        private float _npcWeddingProfileAt;
        private float _npcWeddingOfferUntil;
        private float _npcWeddingFrameAt;
        private float _npcWeddingRetryAt;
        private float _npcWeddingRequestUntil;
        private int _npcWeddingSequence;
        private int _npcWeddingReceived;
        private string _housingError;
        private string _housingAdapterError;
        private string _housingLastProfile;
        private string _housingVisualKey;
        private string _housingLookupScene;
        private string _housingLookupSpouse;
        private float _housingNextProfile;
        private float _housingNextVisual;
        private float _housingLookupUntil;
        private bool _housingVisualControlled;
        private bool _housingStopped;
        private PropertyDoor _propertyDoor;
        private ScenePortalSpot _propertyBypass;
        private string _propertyRequest;
        private string _propertyStatus;
        private string _propertyError;
        private float _propertyUntil;
        private float _nextPropertySweep;
        private bool _propertyEnterReady;
        private bool _propertyApprovalReady;
        private BedPacket? _propertyOffer;
        private GoodnightPrompt _propertyPrompt;
        private SpouseGoodnightStage _spouseStage;
        private string _spouseName;
        private GoodnightScene _spouseLayout;
        private SpouseBedStay _spouseStay;
        internal SpouseTimeOffNative TimeOffNative;
        private string _timeOffError;
        private string _timeOffAdapterError;
        private float _timeOffNext;
        private float _timeOffRequestAt;
        private float _timeOffSyncAt;
        private bool _timeOffReady;
        private bool _timeOffLastReady;
        private WeddingExitPrompt _weddingExit;
        private string _weddingExitId;
        private bool _weddingExitNpc;
        private GoodnightPrompt _weddingGuestPrompt;
        private Action<bool> _weddingGuestAction;
        private Func<bool> _weddingGuestValid;
        private float _weddingGuestUntil;
        private WeddingPlan _weddingTravelPending;
        private NpcWeddingPlan _npcTravelPending;
        private float _weddingTravelUntil;
        private float _npcTravelUntil;
        private WeddingHost _weddingHost;
        private WeddingTrip _weddingTrip;
        private WeddingPlan _weddingOffer;
        private WeddingPlan _weddingRegistry;
        private GoodnightPrompt _weddingPrompt;
        private WeddingStage _weddingStage;
        private WeddingBernard _weddingBernard;
        private BedPacket? _weddingReward;
        private float _weddingOfferUntil;
        private float _weddingRetryAt;
        private bool _weddingDisabled;

        /// <summary>
        /// True only from 2 seconds after StartRest, while the local player's own reservation is
        /// AFK in the active scene of the loaded world and character.
        /// </summary>
        internal bool HideRestPrompts
        {
            get
            {
                if (_disposed || _failed || _own == null || !_own.Afk || _player == null || _player != Player.Instance ||
                    Time.unscaledTime < _restPromptUntil)
                {
                    return false;
                }
                GameSave save = SingletonBehaviour<GameSave>.Instance;
                return save != null && ReferenceEquals(_world, save.CurrentWorld) && ReferenceEquals(_character, GameSave.CurrentCharacter) &&
                    _own.Bed.Scene == ScenePortalManager.ActiveSceneIndex;
            }
        }

        private static void InstallRestHooks()
        {
            // The members are looked up by reflection. If any is missing, or Pauses is null, it
            // throws instead of patching part of the set.
            PropertyInfo point = typeof(Bed).GetProperty("InteractionPoint", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
            MethodInfo interact = typeof(Bed).GetMethod("Interact", new[] { typeof(int) });
            MethodInfo passOut = typeof(Player).GetMethod("PassOut", Type.EmptyTypes);
            if (point == null || interact == null || passOut == null || Pauses == null)
            {
                throw new MissingMethodException("Native bed-rest interactions are unavailable.");
            }
            // HarmonyMethod finds the patch methods by name, so renaming RestPrompt, RestInteract
            // or BeforePassOut breaks the install.
            Hooks.Patch(point.GetGetMethod(), postfix: new HarmonyMethod(typeof(BedRuntime), "RestPrompt"));
            Hooks.Patch(interact, prefix: new HarmonyMethod(typeof(BedRuntime), "RestInteract"));
            Hooks.Patch(passOut, prefix: new HarmonyMethod(typeof(BedRuntime), "BeforePassOut"));
        }

        /// <summary>
        /// Postfix on Bed.InteractionPoint. It adds RestLabel only when the game offers exactly one
        /// option, so the rest entry is always index 1.
        /// </summary>
        private static void RestPrompt(Bed __instance, InteractionInfo __result)
        {
            BedRuntime runtime = Instance;
            if (runtime == null || runtime._disposed || runtime._failed || runtime._settings == null ||
                !runtime._settings.AfkBedRestEnabled || !BedNative.Supported(__instance) || __result == null ||
                __result.interactionText == null || __result.interactionText.Count != 1)
            {
                return;
            }
            // Replaces the list with a copy plus the label instead of adding to the returned list.
            __result.interactionText = new List<string>(__result.interactionText) { RestLabel };
        }

        /// <summary>
        /// Prefix on Bed.Interact. Returning true lets the game's own Interact run, and false skips
        /// it after starting an AFK rest request.
        /// </summary>
        private static bool RestInteract(Bed __instance, int __0)
        {
            BedRuntime runtime = Instance;
            if (runtime == null || runtime._disposed || runtime._failed || runtime._settings == null ||
                !runtime._settings.AfkBedRestEnabled || __0 != 1 || !BedNative.Supported(__instance))
            {
                return true;
            }
            InteractionInfo info = __instance.InteractionPoint;
            // The prompt is read again, which runs RestPrompt. Option 1 is taken as rest only if
            // its text is RestLabel, so any other second option still goes to the game.
            if (info == null || info.interactionText == null || info.interactionText.Count < 2 || info.interactionText[1] != RestLabel)
            {
                return true;
            }
            runtime.Request(Player.Instance, __instance, true, false, null, null, -1);
            return false;
        }

        /// <summary>
        /// True only for a present, unpaused player with focus and input allowed, and no game UI or
        /// text entry open.
        /// </summary>
        private static bool CanStartRest(Player player)
        {
            return player != null && !player.pause && Application.isFocused && PlayerInput.AllowInput &&
                !GameplayGate.GameUiOpen && !GameplayGate.TextInput;
        }

        private bool RestShouldEnd(Player player)
        {
            DayCycle day = SingletonBehaviour<DayCycle>.Instance;
            // Forced end, whatever the input: rest disabled (unless the player holds a life
            // pairing other than "LifeAFK"), sleeping without a sleep vote, dying, passed out, not
            // ready to sleep outside native night, no day cycle, a day change without a vote, or
            // the bed's space count now different from the reservation's.
            if ((!RestEnabled() && (!_ownLife || _pendingLifeKind == "LifeAFK")) || player.Sleeping && !_restSleepVote || player.Dying ||
                player.PassedOut || !player.ReadyToSleep && !_restNativeNight || day == null ||
                (day.TransitioningDays && !_restSleepVote) || _bed != null &&
                _own.Geometry.Spaces != BedNative.Geometry(_bed, _ownLife || (_flags & 1) != 0).Spaces)
            {
                return true;
            }
            // During native night or a day change, only the forced conditions above can end rest;
            // input is ignored.
            if (_restNativeNight || day.TransitioningDays)
            {
                return false;
            }
            // Blocked or unfocused states keep the rest going instead of treating stray keys as
            // leaving.
            if (_blocked != null && _blocked() || !Application.isFocused || GameplayGate.GameUiOpen || GameplayGate.TextInput || !PlayerInput.AllowInput)
            {
                return false;
            }
            // Escape or a movement axis past 0.1 ends rest, the same test TickHammock uses.
            return Input.GetKeyDown(KeyCode.Escape) || Math.Abs(PlayerInput.GetAxis("Horizontal", false)) > 0.1f ||
                Math.Abs(PlayerInput.GetAxis("Vertical", false)) > 0.1f;
        }

        private void StartRest(Player player)
        {
            // The old flags are captured before being overwritten so StopRest can restore them
            // exactly.
            _beforeEyes = player.EyesClosed;
            _beforeLeft = player.LeftBed;
            player.AddPauseObject(RestPause);
            player.EyesClosed = true;
            player.LeftBed = false;
            player.facingDirection = Direction.Down;
            // Holds HideRestPrompts off for the first 2 seconds of rest.
            _restPromptUntil = Time.unscaledTime + 2f;
        }

        private void StopRest(Player player, BedReservation reservation)
        {
            _restPromptUntil = 0f;
            // Overnight state is reset even when player is null, so a later rest starts clean.
            ResetRestOvernight();
            if (player == null)
            {
                return;
            }
            player.RemovePauseObject(RestPause);
            player.EyesClosed = _beforeEyes;
            player.LeftBed = _beforeLeft;
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            // The player is moved back to _requestedAt only when they are still the local player
            // in the same world, character and scene, and are not sleeping, passed out or dying.
            // Otherwise the game's own placement is kept.
            if (player == Player.Instance && save != null &&
                ReferenceEquals(_world, save.CurrentWorld) && ReferenceEquals(_character, GameSave.CurrentCharacter) &&
                reservation.Bed.Scene == ScenePortalManager.ActiveSceneIndex && !player.Sleeping && !player.PassedOut && !player.Dying)
            {
                player.transform.position = _requestedAt;
            }
        }

        private void DayEnded()
        {
            try
            {
                // Goodnight and preview are always cancelled at day end. AFK rest is ended only
                // when it is not carried past midnight and no sleep vote holds it.
                CancelGoodnight();
                StopPreviewHost("Day ended.", false);
                GameSave save = SingletonBehaviour<GameSave>.Instance;
                if (_own != null && _own.Afk && save != null && ReferenceEquals(save.CurrentWorld, _world) &&
                    !CarryRestAtMidnight() && !_restSleepVote)
                {
                    End();
                }
            }
            catch (Exception error)
            {
                // Any error goes to Fail. If Fail itself throws, that error is only logged, so the
                // day-end handler never throws.
                try { Fail(error); }
                catch (Exception cleanup) { Debug.LogWarning("AFK midnight cleanup: " + cleanup.Message); }
            }
        }

        /// <summary>
        /// Prefix with no return value, so the game's PassOut always runs afterwards.
        /// </summary>
        private static void BeforePassOut(Player __instance)
        {
            BedRuntime runtime = Instance;
            if (runtime == null)
            {
                return;
            }
            try
            {
                // Goodnight is cancelled only when the local player passes out, not when a remote
                // player does.
                if (__instance == Player.Instance)
                {
                    runtime.CancelGoodnight();
                }
                // Ends this runtime's AFK rest for that same player, unless they are asleep with a
                // sleep vote.
                if (runtime._own != null && runtime._own.Afk && runtime._player == __instance && (!runtime._restSleepVote || !__instance.Sleeping))
                {
                    runtime.End();
                }
            }
            catch (Exception error)
            {
                runtime.Fail(error);
            }
        }

        private void ShowRemoteRest(Player player)
        {
            // The eye state is recorded only the first time, so repeated calls never overwrite the
            // original with true.
            if (!_remoteEyes.ContainsKey(player))
            {
                _remoteEyes.Add(player, player.EyesClosed);
            }
            player.EyesClosed = true;
        }

        /// <summary>
        /// Restores the saved eye state of every remote player not in keep and forgets them. With
        /// keep null, every entry is restored.
        /// </summary>
        private void RestoreRemoteRest(HashSet<Player> keep = null)
        {
            if (_remoteEyes.Count == 0)
            {
                return;
            }
            // The keys are copied first because removing from the dictionary while enumerating it
            // would throw.
            foreach (Player player in new List<Player>(_remoteEyes.Keys))
            {
                if (keep == null || !keep.Contains(player))
                {
                    // A destroyed Player compares equal to null under Unity's ==, so its entry is
                    // dropped without restoring.
                    if (player != null)
                    {
                        player.EyesClosed = _remoteEyes[player];
                    }
                    _remoteEyes.Remove(player);
                }
            }
        }
    }
}
