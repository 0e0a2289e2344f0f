/*
 * Lets a player-to-player wedding run by BedRuntime reuse the game's own marriage cutscene,
 * Bernard NPC, dialogue helpers, player visibility and quest tracker. WeddingNative resolves scene
 * build indices and private MarriageCutscene fields by reflection and caches both. Its Install
 * checks fields and scenes before patching, and throws when one is missing. Travel, Arrival,
 * Location and Avatar give BedRuntime destinations, positions and players. CreateBernard spawns a
 * temporary Bernard in Town10 alongside a WeddingDoor, and WeddingBernard registers that door with
 * the player's interactions only while the player stands near the town spot. WeddingQuestNative
 * clones a quest-tracking entry to show the wedding task, refreshing it from Tick and re-laying it
 * out after the game's own panel resize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mirror;
using Wish;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelveLin
{
    internal static class WeddingNative
    {
        internal const string Room = "EventCenter";
        internal const string Town = "Town10";
        internal const string Hall = "Townhall";
        /// <summary>
        /// Both the point the temporary Bernard and its door are spawned at and the centre NearTown
        /// measures distance from.
        /// </summary>
        internal static readonly Vector3 TownAt = new Vector3(267.5417f, 299.76f, 0f);
        internal static readonly Vector3 HallAt = new Vector3(51.041668f, 50.440285f, 0f);
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Only successful lookups are stored, so a missing scene returns -1 and is rescanned on
        /// the next request.
        /// </summary>
        private static readonly Dictionary<string, int> Scenes = new Dictionary<string, int>();
        /// <summary>
        /// A null result is cached too, so a missing field is reflected on only once.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> Bindings = new Dictionary<string, FieldInfo>();
        private static MarriageCutscene _template;
        private static float _searchAt;
        /// <summary>
        /// Set only while BernardInteract replays a native conversation, so the Interact prefix
        /// lets that one call through instead of intercepting it again.
        /// </summary>
        private static NPCAI _conversation;
        internal static int Scene { get { return SceneIndex(Room); } }
        internal static int TownScene { get { return SceneIndex(Town); } }
        internal static int HallScene { get { return SceneIndex(Hall); } }

        internal static FieldInfo Field(string name)
        {
            FieldInfo field;
            if (!Bindings.TryGetValue(name, out field))
                Bindings[name] = field = typeof(MarriageCutscene).GetField(name, Fields);
            return field;
        }
        /// <summary>
        /// Matches the bare file name of each build scene path, so "Scenes/EventCenter.unity"
        /// matches room "EventCenter".
        /// </summary>
        private static int SceneIndex(string room)
        {
            int index;
            if (Scenes.TryGetValue(room, out index)) return index;
            for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
                if (Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i)) == room)
                    return Scenes[room] = i;
            return -1;
        }
        internal static bool Here { get { return ScenePortalManager.ActiveSceneName == Room; } }
        internal static bool InTown { get { return ScenePortalManager.ActiveSceneName == Town; } }
        /// <summary>
        /// 6.25 is a squared radius of 2.5 units: a player 2 right and 1.5 up of TownAt gives 4 +
        /// 2.25 = 6.25 and still counts as near.
        /// </summary>
        internal static bool NearTown(Player player)
        {
            return InTown && player != null && (player.transform.position - TownAt).sqrMagnitude <= 6.25f;
        }
        internal static bool NearHall(Player player)
        {
            return ScenePortalManager.ActiveSceneName == Hall && player != null && (player.transform.position - HallAt).sqrMagnitude <= 6.25f;
        }
        /// <summary>
        /// The cache is dropped whenever the player leaves EventCenter. A stale or missing template
        /// triggers a rescan at most every 0.5 s of unscaled time, and null is returned in between.
        /// </summary>
        internal static MarriageCutscene Template
        {
            get
            {
                if (!Here) { _template = null; _searchAt = 0f; return null; }
                if (_template != null && _template.gameObject.scene.IsValid() && _template.gameObject.scene.name == Room) return _template;
                if (Time.unscaledTime < _searchAt) return null;
                _searchAt = Time.unscaledTime + 0.5f;
                // FindObjectsOfTypeAll also returns inactive objects and assets, so the scene
                // validity and name test keeps only instances loaded in EventCenter.
                foreach (MarriageCutscene candidate in Resources.FindObjectsOfTypeAll<MarriageCutscene>())
                    if (candidate != null && candidate.gameObject.scene.IsValid() && candidate.gameObject.scene.name == Room)
                        return _template = candidate;
                return null;
            }
        }
        internal static bool Ready { get { return Template != null; } }
        /// <summary>
        /// Both partners' net ids must resolve to spawned client avatars with animation layers, on
        /// top of the cutscene template being present.
        /// </summary>
        internal static bool CanStage(WeddingPlan plan)
        {
            Player wife = Avatar(plan.For(plan.Engagement.Pair.Wife).Player), husband = Avatar(plan.For(plan.Engagement.Pair.Husband).Player);
            return Ready && wife != null && husband != null && wife.AnimationLayers != null && husband.AnimationLayers != null;
        }
        internal static void Install(Harmony hooks)
        {
            // Every reflected cutscene field is checked before any hook is added, and a missing
            // one aborts with an exception naming it.
            foreach (string name in new string[] { "weddingObjects", "cinCam01", "cinCam02", "playerLocation", "marriedNPCLocation", "bernard" })
                if (Field(name) == null) throw new MissingFieldException("Native wedding field: " + name);
            if (Scene < 0 || TownScene < 0 || HallScene < 0)
                throw new InvalidOperationException("The native wedding scenes are unavailable.");
            // Postfix on the interaction prompt getter, so the extra option appears only on the
            // prompt the game already built.
            hooks.Patch(typeof(NPCAI).GetProperty("InteractionPoint").GetGetMethod(), postfix: new HarmonyMethod(typeof(WeddingNative), "BernardOptions"));
            hooks.Patch(typeof(NPCAI).GetMethod("Interact", new Type[] { typeof(int) }), prefix: new HarmonyMethod(typeof(WeddingNative), "BernardInteract"));
            // This prefix and the Begin prefix below both route through NativeInitialize, so the
            // stock marriage cutscene is suppressed while the runtime guards a player wedding.
            hooks.Patch(typeof(MarriageCutscene).GetMethod("Initialize"), prefix: new HarmonyMethod(typeof(WeddingNative), "NativeInitialize"));
            hooks.Patch(typeof(Cutscene).GetMethod("Begin"), prefix: new HarmonyMethod(typeof(WeddingNative), "NativeBegin"));
            // Only the single-string overloads of Replace and ReplaceParent are patched.
            foreach (string method in new string[] { "Replace", "ReplaceParent" })
                hooks.Patch(typeof(DialogueHelper).GetMethod(method, new Type[] { typeof(string) }), prefix: new HarmonyMethod(typeof(WeddingNative), "LiteralNames"));
            // SameScene is a non-public instance property, so its getter is fetched with
            // GetGetMethod(true).
            PropertyInfo vision = typeof(NetworkGamePlayer).GetProperty("SameScene", Fields);
            if (vision == null) throw new MissingMemberException("Native wedding visibility is unavailable.");
            hooks.Patch(vision.GetGetMethod(true), postfix: new HarmonyMethod(typeof(WeddingNative), "Visibility"));
        }
        /// <summary>
        /// Returning false skips the original method. The native cutscene runs only when there is
        /// no runtime or its guard is off.
        /// </summary>
        private static bool NativeInitialize() { return BedRuntime.Instance == null || !BedRuntime.Instance.GuardPlayerWedding; }
        /// <summary>
        /// Accepts only the non-temporary Bernard standing within 2 units (squared 4) of HallAt in
        /// the Townhall, while the local player is within 2.5 units of the same point and a
        /// ceremony is available. The spawned town Bernard is temporary and never qualifies.
        /// </summary>
        private static bool RepeatBernard(NPCAI npc)
        {
            BedRuntime runtime = BedRuntime.Instance;
            return npc != null && npc.OriginalName == "Bernard" && !npc.temporary && runtime != null &&
                runtime.CeremonyAvailable && NearHall(Player.Instance) && npc.Scene == Hall &&
                (npc.transform.position - HallAt).sqrMagnitude < 4f;
        }
        private static void BernardOptions(NPCAI __instance, InteractionInfo __result)
        {
            if (__result != null && __result.canInteract && RepeatBernard(__instance))
                __result.interactionText.Add("Request Wedding Ceremony");
        }
        /// <summary>
        /// Intercepts interact types 0 and 1 on the qualifying Bernard and hands control to
        /// MeetCeremonyBernard, returning false so the native interaction is skipped. Type 1 passes
        /// no callback. Type 0 passes one that can later replay the native conversation.
        /// </summary>
        private static bool BernardInteract(NPCAI __instance, int interactType)
        {
            if (__instance == _conversation || (interactType != 0 && interactType != 1) || !RepeatBernard(__instance)) return true;
            NPCAI npc = __instance;
            BedRuntime.Instance.MeetCeremonyBernard(interactType == 1 ? null : delegate
            {
                // The callback re-checks that the NPC object still exists and the player is still
                // near the hall before replaying.
                if (npc == null || !NearHall(Player.Instance)) return;
                // Marking the NPC lets the nested Interact(0) pass through this prefix. The
                // finally block clears the mark even if the native interaction throws.
                try { _conversation = npc; npc.Interact(0); }
                finally { _conversation = null; }
            });
            return false;
        }

        /// <summary>
        /// Non-marriage cutscenes always begin normally, and marriage cutscenes follow the same
        /// guard as Initialize.
        /// </summary>
        private static bool NativeBegin(Cutscene __instance) { return !(__instance is MarriageCutscene) || NativeInitialize(); }
        /// <summary>
        /// While the runtime asks for literal wedding dialogue, the input string is returned
        /// unchanged (null becomes empty) and the native replacement is skipped.
        /// </summary>
        private static bool LiteralNames(string __0, ref string __result)
        {
            BedRuntime runtime = BedRuntime.Instance;
            if (runtime == null || !runtime.LiteralWeddingDialogue) return true;
            __result = __0 ?? ""; return false;
        }
        /// <summary>
        /// The runtime may override the native SameScene answer per net id. When WeddingVisibility
        /// returns false, the original result stands.
        /// </summary>
        private static void Visibility(NetworkGamePlayer __instance, ref bool __result)
        {
            BedRuntime runtime = BedRuntime.Instance; bool visible;
            if (runtime != null && runtime.WeddingVisibility(__instance.netId, out visible)) __result = visible;
        }
        /// <summary>
        /// Throws instead of queueing when the portal manager is missing, the room cannot be loaded
        /// or a transition is already running. Only x and y of the target are passed to
        /// ChangeScene.
        /// </summary>
        internal static void Travel(string room, Vector3 at, Action done)
        {
            ScenePortalManager portals = SingletonBehaviour<ScenePortalManager>.Instance;
            if (portals == null || string.IsNullOrEmpty(room) || !Application.CanStreamedLevelBeLoaded(room) || GameManager.SceneTransitioning)
                throw new InvalidOperationException("Wedding travel is not ready.");
            portals.ChangeScene(new Vector2(at.x, at.y), room, delegate { done(); }, null, null, SceneFadeType.Default, 1f);
        }
        /// <summary>
        /// Roles 1 and 2 get fixed spots. Every other member's audience slot is its index in
        /// Members minus 2, so the member at index 4 gets WeddingAudience.At(2).
        /// </summary>
        internal static Vector3 Arrival(WeddingPlan plan, string owner)
        {
            int role = plan.Role(owner);
            if (role == 1) return new Vector3(102.3333f, 105.71246f, 0f);
            if (role == 2) return new Vector3(100.7f, 105.71245f, 0f);
            int number = plan.Members.FindIndex(delegate(WeddingMember m) { return m.Owner == owner; }) - 2;
            return WeddingAudience.At(number);
        }
        /// <summary>
        /// Reads a private PathDescription from the cutscene and accepts it only if it targets
        /// EventCenter. The z value is reset to 0.
        /// </summary>
        internal static Vector3 Location(MarriageCutscene source, string field)
        {
            PathDescription path = Field(field).GetValue(source) as PathDescription;
            if (path == null || path.sceneToLoadString != Room) throw new InvalidOperationException("Native wedding positions are unavailable.");
            return new Vector3(path.location.x, path.location.y, 0f);
        }
        /// <summary>
        /// Returns null when the net id is not spawned on this client, its identity is gone, or it
        /// carries no NetworkGamePlayer.
        /// </summary>
        internal static Player Avatar(uint id)
        {
            NetworkIdentity identity;
            if (!NetworkClient.spawned.TryGetValue(id, out identity) || identity == null) return null;
            NetworkGamePlayer player = identity.GetComponent<NetworkGamePlayer>();
            return player == null ? null : player.player;
        }
        /// <summary>
        /// Packs a single unit of item 6116 into bytes through AutomationNative.Items.
        /// </summary>
        internal static byte[] RingItems()
        {
            List<ItemAmount> output = new List<ItemAmount>();
            output.Add(new ItemAmount { item = new NormalItem(6116), amount = 1 });
            return AutomationNative.Items(output);
        }
        /// <summary>
        /// Finds the Bernard prefab in NPCManager's private catalog by OriginalName or object name,
        /// and returns null if none is found.
        /// </summary>
        internal static WeddingBernard CreateBernard(BedRuntime runtime)
        {
            NPCManager manager = SingletonBehaviour<NPCManager>.Instance;
            FieldInfo catalogField = typeof(NPCManager).GetField("_npcPrefabs", Fields);
            IEnumerable catalog = manager == null || catalogField == null ? null : catalogField.GetValue(manager) as IEnumerable;
            NPCAI prefab = null;
            if (catalog != null)
                foreach (object value in catalog)
                {
                    NPCAI candidate = value as NPCAI;
                    if (candidate != null && (candidate.OriginalName == "Bernard" || candidate.name == "Bernard")) { prefab = candidate; break; }
                }
            if (prefab == null) return null;
            NPCAI npc = null; WeddingDoor door = null;
            try
            {
                npc = UnityEngine.Object.Instantiate(prefab, TownAt, Quaternion.identity);
                npc.name = "MelveLin Wedding Bernard";
                // The clone is marked temporary, cannot interact and does not watch the player.
                // Interaction goes through the separate WeddingDoor placed at the same point.
                npc.Scene = Town; npc.temporary = true; npc.CanTurnInQuests = false;
                npc.watchingPlayer = false; npc.canInteract = false; npc.FacingDirection = Direction.South;
                npc.GetSeasonalControllers(); npc.LoadSeasonAnimators();
                GameObject marker = new GameObject("MelveLin Wedding invitation");
                marker.transform.position = TownAt;
                door = marker.AddComponent<WeddingDoor>(); door.Runtime = runtime;
                WeddingBernard output = new WeddingBernard(npc, door, Player.Instance.Interactions);
                // Ticking once registers the door at once if the player is already near the town
                // spot.
                output.Tick();
                return output;
            }
            catch
            {
                // Any failure destroys whatever was created so far and rethrows the original
                // exception.
                if (npc != null) UnityEngine.Object.Destroy(npc.gameObject);
                if (door != null) UnityEngine.Object.Destroy(door.gameObject);
                throw;
            }
        }
    }

    /// <summary>
    /// Owns the temporary Bernard and its door. _registered records whether the door is currently
    /// in the player's interaction list, so Tick adds or removes it only on a change of proximity.
    /// </summary>
    internal sealed class WeddingBernard : IDisposable
    {
        private NPCAI _npc;
        private WeddingDoor _door;
        private PlayerInteractions _interactions;
        private bool _registered;
        internal WeddingBernard(NPCAI npc, WeddingDoor door, PlayerInteractions interactions)
        {
            _npc = npc; _door = door; _interactions = interactions;
        }
        internal bool Available { get { return _npc != null && _door != null; } }
        internal void Tick()
        {
            if (!Available || _interactions == null) return;
            bool near = WeddingNative.NearTown(Player.Instance);
            if (near && !_registered) { _interactions.AddInteractable(_door); _registered = true; }
            else if (!near && _registered) { _interactions.RemoveInteractable(_door); _registered = false; }
        }
        public void Dispose()
        {
            // ReferenceEquals skips Unity's overloaded null check, so removal is still attempted
            // when the door's object has already been destroyed.
            if (!ReferenceEquals(_door, null) && _registered && _interactions != null) _interactions.RemoveInteractable(_door);
            if (_door != null) UnityEngine.Object.Destroy(_door.gameObject);
            if (_npc != null) UnityEngine.Object.Destroy(_npc.gameObject);
            // Clearing every reference makes Available false, so later Tick calls do nothing.
            _npc = null; _door = null; _interactions = null; _registered = false;
        }
    }

    internal sealed class WeddingDoor : MonoBehaviour, IInteractable
    {
        internal BedRuntime Runtime;
        public InteractionInfo InteractionPoint
        {
            get
            {
                // The prompt point sits offset from the door's own position. It can be used only
                // while the runtime reports a wedding available and the player is within the town
                // radius.
                return new InteractionInfo { transform = transform, interactionPoint = transform.position + new Vector3(0.5f, 0.7f, -0.7f),
                    interactionText = new List<string> { "Bernard: Our wedding" },
                    canInteract = Runtime != null && Runtime.WeddingAvailable && WeddingNative.NearTown(Player.Instance) };
            }
        }
        /// <summary>
        /// Only interaction kind 0 starts the meeting.
        /// </summary>
        public void Interact(int kind) { if (Runtime != null && kind == 0) Runtime.MeetWeddingBernard(); }
        public void EndInteract(int kind) { }
        public void Target() { } public void UnTarget() { }
    }

    internal static class WeddingQuestNative
    {
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// These private QuestList fields are resolved once at type load. Install refuses to patch
        /// if any is null.
        /// </summary>
        private static readonly FieldInfo Prefab = typeof(QuestList).GetField("questTrackingDescriptionPrefab", Hidden);
        private static readonly FieldInfo Panel = typeof(QuestList).GetField("questTrackingPanel", Hidden);
        private static readonly FieldInfo Y = typeof(QuestList).GetField("yPosition", Hidden);
        private static QuestList _list;
        private static QuestTrackingDescription _note;
        private static string _title;
        private static string _text;
        /// <summary>
        /// Set after the first exception, after which Tick does nothing for the rest of the
        /// session.
        /// </summary>
        private static bool _failed;

        internal static void Install(Harmony hooks)
        {
            if (Prefab == null || Panel == null || Y == null)
                throw new MissingMemberException("Native quest tracker fields are unavailable.");
            hooks.Patch(typeof(QuestList).GetMethod("ResizeQuestTrackingPanel", Hidden), postfix: new HarmonyMethod(typeof(WeddingQuestNative), "Layout"));
            hooks.Patch(typeof(QuestTracker).GetMethod("Update", Hidden), postfix: new HarmonyMethod(typeof(WeddingQuestNative), "Tracker"));
        }
        /// <summary>
        /// Each tick asks the runtime for the wedding task. With no task the note is removed, and
        /// otherwise a note is cloned from the list's tracking prefab if needed and laid out again
        /// only when the title or text changed.
        /// </summary>
        internal static void Tick(BedRuntime runtime)
        {
            if (_failed) return;
            try
            {
                string title = null, text = null; bool active = runtime != null && runtime.WeddingTask(out title, out text);
                if (!active) { Clear(); return; }
                Player player = Player.Instance; QuestList list = player == null ? null : player.QuestList;
                if (list == null) return;
                // A different QuestList (for example a new player instance) discards the note
                // built for the old one.
                if (_list != list) Clear();
                if (_note == null)
                {
                    QuestTrackingDescription template = Prefab.GetValue(list) as QuestTrackingDescription;
                    Transform panel = Panel.GetValue(list) as Transform;
                    if (template == null || panel == null) return;
                    _list = list; _note = UnityEngine.Object.Instantiate(template, panel); _note.name = "MelveLin Wedding Task";
                    // Disabling the cloned description component leaves its text to be set only by
                    // Layout.
                    _note.enabled = false;
                    // Turning off raycast targets keeps the note from catching pointer clicks.
                    foreach (UnityEngine.UI.Graphic graphic in _note.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) graphic.raycastTarget = false;
                    // Uses the first sprite in questSprites as the note's icon, if there is one.
                    foreach (Sprite sprite in list.questSprites.Values) { _note.questImage.sprite = sprite; _note.questImage.SetNativeSize(); break; }
                }
                if (_title == title && _text == text) return;
                _title = title; _text = text; Layout(list);
            }
            catch (Exception error)
            {
                Clear();
                _failed = true;
                UnityEngine.Debug.LogWarning("Wedding task tracker unavailable: " + error);
            }
        }
        /// <summary>
        /// Runs as a postfix to the game's panel resize and from Tick. It places the note at the
        /// list's current yPosition and grows the panel to fit. For text rendering 40 high: height
        /// 60, the note is centred at y + 30, and the panel becomes y + 66 tall.
        /// </summary>
        private static void Layout(QuestList __instance)
        {
            if (_note == null || _list != __instance) return;
            RectTransform panel = Panel.GetValue(__instance) as RectTransform;
            if (panel == null) return;
            _note.questName.text = _title; _note.questDescription.text = _text;
            _note.questDescription.ForceMeshUpdate();
            RectTransform note = (RectTransform)_note.transform;
            float height = _note.questDescription.GetRenderedValues().y + 20f;
            // yPosition is read after the native resize, so the note sits below the entries the
            // game has already placed.
            float y = (float)Y.GetValue(__instance);
            note.sizeDelta = new Vector2(130f, height);
            note.anchoredPosition = new Vector2(67f, y + height / 2f);
            RectTransform descriptionFrame = _note.questDescription.transform.parent as RectTransform;
            if (descriptionFrame != null)
            {
                descriptionFrame.offsetMax = new Vector2(descriptionFrame.offsetMax.x, -20f);
                descriptionFrame.offsetMin = new Vector2(descriptionFrame.offsetMax.x, 0f);
            }
            panel.sizeDelta = new Vector2(panel.sizeDelta.x, y + height + 6f);
        }
        /// <summary>
        /// Postfix on the tracker's Update that forces the tracker temporarily visible. This
        /// happens only when the note exists for the current player, there are no real quests, the
        /// tracker is hidden, the camera is not bounded right, the UI is not hidden, and the save's
        /// QuestTrackerVisible flag is set.
        /// </summary>
        private static void Tracker(QuestTracker __instance)
        {
            if (_note == null || Player.Instance == null || Player.Instance.QuestList != _list || _list.questLog.Count > 0 || __instance.Visible || CameraBounds.BoundedRight || (UIHandler.Instance != null && UIHandler.Instance.IsUIHidden)) return;
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            if (save != null && save.GetProgressBoolCharacter("QuestTrackerVisible")) __instance.SetTempVisible(true);
        }
        /// <summary>
        /// Removes the note and shrinks the panel back to yPosition. If no real quests remain, it
        /// drops the temporary tracker visibility, and then it resets the cached title and text so
        /// the next note is laid out afresh.
        /// </summary>
        internal static void Clear()
        {
            if (_note != null) UnityEngine.Object.Destroy(_note.gameObject);
            _note = null;
            if (_list != null)
            {
                RectTransform panel = Panel.GetValue(_list) as RectTransform;
                if (panel != null) panel.sizeDelta = new Vector2(panel.sizeDelta.x, (float)Y.GetValue(_list));
                QuestTracker tracker = SingletonBehaviour<QuestTracker>.Instance;
                if (tracker != null && _list.questLog.Count == 0) tracker.SetTempVisible(false);
            }
            _list = null; _text = null; _title = null;
        }
    }
}
