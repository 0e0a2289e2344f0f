/*
 * Keeps per-save records of ownable houses and sheds, and writes them to versioned, size-capped
 * binary blobs. Each record holds an owner, a lock flag, permitted players and single-day guest
 * passes, and reading rejects malformed or duplicate entries. A second book maps each player id to
 * an NPC spouse name and a chosen home. Harmony patches in PropertyHousingNative ask the
 * BedRuntime instance whether housing is active, then hide non-resident romanceable NPCs, answer
 * married-walk-path flags, pick married schedules and reroute paths to the chosen house scene.
 * RefreshSchedules and RefreshRooms push those effects onto live NPCs and rooms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mirror;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using TMPro;
using UI = UnityEngine.UI;
using Wish;

namespace MelveLin {
    /// <summary>
    /// Owner "" means unowned. Read accepts only Kind 1 or 2, with Number 0–7 for Kind 1 and 0–11
    /// for Kind 2; Label calls Kind 1 a house and anything else a shed.
    /// </summary>
    internal sealed class PropertyRecord {
        internal string Id, Owner = "", OwnerName = "", Name = "";
        internal AutomationAnchor Source;
        internal byte Kind; internal int Number; internal ulong Placer;
        internal bool Locked = true;
        internal readonly List<PropertyPerson> Allowed = new List<PropertyPerson>();
        /// <summary>
        /// A custom Name wins. Otherwise, with OwnerName "X" and Kind 2 this gives "X's Shed", and
        /// with no owner name and Kind 1 it gives "Unowned House".
        /// </summary>
        internal string Label => !string.IsNullOrEmpty(Name) ? Name :
            (string.IsNullOrEmpty(OwnerName) ? "Unowned" : OwnerName + "'s") + (Kind == 1 ? " House" : " Shed");
        /// <summary>
        /// An empty actor never counts as owner, even though unowned records also hold Owner "".
        /// </summary>
        internal bool Owns(string actor) => !string.IsNullOrEmpty(actor) && Owner == actor;
        /// <summary>
        /// Day passes are not checked here; PropertyBook.CanEnter adds them on top of this owner,
        /// unlocked or allowed-list test.
        /// </summary>
        internal bool Permits(string actor) => Owns(actor) || !Locked || Allowed.Exists(p => p.Owner == actor);
        /// <summary>
        /// Angle brackets and line breaks become spaces, then the result is trimmed and cut to 40
        /// characters. That is the same 40-character cap that Read enforces on names.
        /// </summary>
        internal static string Clean(string value) {
            value = (value ?? "").Replace('<', ' ').Replace('>', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            return value.Length <= 40 ? value : value.Substring(0, 40);
        }
        /// <summary>
        /// Field order here must match Read exactly. The allowed-list count is written as an Int32
        /// before the owner/name pairs.
        /// </summary>
        internal void Write(BinaryWriter w) {
            w.Write(Id); Source.Write(w); w.Write(Kind); w.Write(Number); w.Write(Placer);
            w.Write(Owner); w.Write(OwnerName); w.Write(Name); w.Write(Locked); w.Write(Allowed.Count);
            foreach (PropertyPerson person in Allowed) {
                w.Write(person.Owner);
                w.Write(person.Name);
            }
        }
        /// <summary>
        /// Every field is checked after it is read, and any bad value throws InvalidDataException,
        /// so one corrupt record fails the whole PropertyBook.Decode.
        /// </summary>
        internal static PropertyRecord Read(BinaryReader r) {
            PropertyRecord p = new PropertyRecord { Id = r.ReadString(), Source = AutomationAnchor.Read(r),
                Kind = r.ReadByte(), Number = r.ReadInt32(), Placer = r.ReadUInt64(), Owner = r.ReadString(),
                OwnerName = r.ReadString(), Name = r.ReadString(), Locked = r.ReadBoolean() };
            // The id must pass GuidId and the anchor needs a scene in 0..short.MaxValue and a
            // positive item. The owner must be empty or pass GuidId, and both names may be at most
            // 40 characters.
            if (!LifePair.GuidId(p.Id) || (p.Kind != 1 && p.Kind != 2) ||
                p.Number < 0 || p.Number >= (p.Kind == 1 ? 8 : 12) || p.Source.Scene < 0 || p.Source.Scene > short.MaxValue ||
                p.Source.Item <= 0 || (p.Owner != "" && !LifePair.GuidId(p.Owner)) || p.OwnerName.Length > 40 || p.Name.Length > 40) throw new InvalidDataException("Invalid property record.");
            int count = r.ReadInt32();
            // Caps each record's permission list at 32 entries.
            if (count < 0 || count > 32) throw new InvalidDataException("Too many property permissions.");
            HashSet<string> ids = new HashSet<string>();
            while (count-- > 0) {
                PropertyPerson person = new PropertyPerson { Owner = r.ReadString(), Name = r.ReadString() };
                // A permitted player must pass GuidId, cannot be the record's own owner and may
                // appear only once; the ids set catches repeats.
                if (!LifePair.GuidId(person.Owner) || person.Owner == p.Owner || person.Name.Length > 40 || !ids.Add(person.Owner)) throw new InvalidDataException("Invalid property permission.");
                p.Allowed.Add(person);
            }
            return p;
        }
    }
    /// <summary>
    /// Lets Guest into the record whose Id is Home, but only on the given Day.
    /// </summary>
    internal sealed class PropertyPass {
        internal string Home, Guest; internal long Day;
    }
    internal sealed class PropertyBook {
        internal readonly List<PropertyRecord> Homes = new List<PropertyRecord>();
        internal readonly List<PropertyPass> Passes = new List<PropertyPass>();
        internal bool Enabled;
        /// <summary>
        /// At matches by anchor equality and Find by Id. Both scan linearly and return null when
        /// nothing matches.
        /// </summary>
        internal PropertyRecord At(AutomationAnchor source) => Homes.Find(p => p.Source.Equals(source));
        internal PropertyRecord Find(string id) => Homes.Find(p => p.Id == id);
        /// <summary>
        /// A null home is always refused. Otherwise the guest gets in through Permits or through a
        /// pass for this exact home, guest and day.
        /// </summary>
        internal bool CanEnter(PropertyRecord home, string guest, long day) {
            return home != null && (home.Permits(guest) || Passes.Exists(p => p.Home == home.Id && p.Guest == guest && p.Day == day));
        }
        /// <summary>
        /// Succeeds only for an unowned home and an actor id that passes GuidId. Locked and Allowed
        /// are left as they were.
        /// </summary>
        internal bool Claim(PropertyRecord home, string actor, string name) {
            if (home == null || !LifePair.GuidId(actor) || home.Owner != "") return false;
            home.Owner = actor;
            home.OwnerName = PropertyRecord.Clean(name);
            return true;
        }
        internal void DayPass(PropertyRecord home, string guest, long day) {
            // Any earlier pass for the same guest and home is removed first, so granting again
            // moves the day instead of adding a second entry.
            Passes.RemoveAll(p => p.Home == home.Id && p.Guest == guest);
            // Limits of 256 passes in total and 32 per home match what Decode accepts. Past either
            // limit this throws instead of adding.
            if (Passes.Count >= 256 || Passes.FindAll(p => p.Home == home.Id).Count >= 32) throw new InvalidOperationException("Too many active day passes.");
            Passes.Add(new PropertyPass { Home = home.Id, Guest = guest, Day = day });
        }
        internal bool Expire(long day) {
            // Drops every pass for a day other than the given one, and every pass whose home no
            // longer exists. Returns true when anything was removed.
            return Passes.RemoveAll(p => p.Day != day || Find(p.Home) == null) > 0;
        }
        internal byte[] Encode() {
            using (MemoryStream stream = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8)) {
                // Format version 2 writes the Enabled byte right after the version; Decode still
                // reads version 1 data without it.
                w.Write((byte)2); w.Write(Enabled); w.Write(Homes.Count);
                foreach (PropertyRecord home in Homes) home.Write(w);
                w.Write(Passes.Count);
                foreach (PropertyPass pass in Passes) {
                    w.Write(pass.Home);
                    w.Write(pass.Guest);
                    w.Write(pass.Day);
                }
                return stream.ToArray();
            }
        }
        internal static PropertyBook Decode(byte[] bytes) {
            PropertyBook book = new PropertyBook();
            // Null or empty input yields an empty book with Enabled false, not an error.
            if (bytes == null || bytes.Length == 0) return book;
            if (bytes.Length > 1048576) throw new InvalidDataException("Property data is too large.");
            using (MemoryStream stream = new MemoryStream(bytes)) using (BinaryReader r = new BinaryReader(stream, Encoding.UTF8)) {
                int version = r.ReadByte();
                if (version != 1 && version != 2) throw new InvalidDataException("Unsupported property data.");
                // The && short-circuits, so version 1 data consumes no byte here and loads as
                // disabled.
                book.Enabled = version == 2 && r.ReadBoolean();
                int count = r.ReadInt32();
                if (count < 0 || count > 128) throw new InvalidDataException("Too many properties.");
                while (count-- > 0) {
                    PropertyRecord home = PropertyRecord.Read(r);
                    // Two records may not share an Id or a source anchor.
                    if (book.Find(home.Id) != null || book.At(home.Source) != null) throw new InvalidDataException("Duplicate property.");
                    book.Homes.Add(home);
                }
                count = r.ReadInt32();
                if (count < 0 || count > 256) throw new InvalidDataException("Too many day passes.");
                HashSet<string> seenPasses = new HashSet<string>();
                while (count-- > 0) {
                    PropertyPass pass = new PropertyPass { Home = r.ReadString(), Guest = r.ReadString(), Day = r.ReadInt64() };
                    // A pass must name a home already read, since homes precede passes in the
                    // blob. The Home:Guest key enforces one pass per guest per home, the same rule
                    // DayPass keeps.
                    if (book.Find(pass.Home) == null || !LifePair.GuidId(pass.Guest) || pass.Day < 0 || !seenPasses.Add(pass.Home + ":" + pass.Guest)) throw new InvalidDataException("Invalid day pass.");
                    book.Passes.Add(pass);
                }
                // Trailing bytes after the passes make the whole blob invalid.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected property data.");
                return book;
            }
        }
    }
    /// <summary>
    /// Plain state bag for the property screen, starting with empty arrays and a "Load a
    /// character." housing status.
    /// </summary>
    internal sealed class PropertyUi {
        internal string Status;
        internal bool Ready, Enabled, IsHost, HousingReady;
        internal PropertyRecord[] Homes = new PropertyRecord[0];
        internal PropertyPerson[] Players = new PropertyPerson[0];
        internal PropertyRecord[] NpcHomes = new PropertyRecord[0];
        internal string NpcHome = "", NpcSpouse = "", HousingStatus = "Load a character.";
    }

    internal sealed class PropertyHousingEntry {
        /// <summary>
        /// Spouse "" means no spouse and Home "" means no home chosen; Decode requires Home to be
        /// empty or pass GuidId.
        /// </summary>
        internal string Owner, Spouse = "", Home = "";
    }
    internal sealed class PropertyHousingBook {
        internal readonly List<PropertyHousingEntry> Entries = new List<PropertyHousingEntry>();
        internal PropertyHousingEntry For(string owner) {
            return Entries.Find(e => e.Owner == owner);
        }
        /// <summary>
        /// Returns the existing entry or appends a new one. It throws for an owner failing GuidId
        /// or once 128 entries exist, the same limit Decode accepts.
        /// </summary>
        internal PropertyHousingEntry Get(string owner) {
            PropertyHousingEntry e = For(owner);
            if (e != null) return e;
            if (!LifePair.GuidId(owner) || Entries.Count >= 128) throw new InvalidDataException("NPC housing record limit reached.");
            e = new PropertyHousingEntry { Owner = owner };
            Entries.Add(e);
            return e;
        }
        /// <summary>
        /// Accepts only ASCII letters, up to 40 of them. An empty string passes because the loop
        /// never runs, so "" stays valid as "no spouse"; null fails.
        /// </summary>
        internal static bool SpouseName(string name) {
            if (name == null || name.Length > 40) return false;
            foreach (char c in name) {
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z')) return false;
            }
            return true;
        }
        internal byte[] Encode() {
            using (MemoryStream stream = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8)) {
                w.Write((byte)1);
                w.Write(Entries.Count);
                foreach (PropertyHousingEntry e in Entries) {
                    w.Write(e.Owner);
                    w.Write(e.Spouse);
                    w.Write(e.Home);
                }
                return stream.ToArray();
            }
        }
        internal static PropertyHousingBook Decode(byte[] bytes) {
            PropertyHousingBook book = new PropertyHousingBook();
            if (bytes == null || bytes.Length == 0) return book;
            // Housing blobs are capped at 32 KiB, well below the 1 MiB property limit.
            if (bytes.Length > 32768) throw new InvalidDataException("NPC housing data is too large.");
            using (MemoryStream stream = new MemoryStream(bytes))
            using (BinaryReader r = new BinaryReader(stream, Encoding.UTF8)) {
                if (r.ReadByte() != 1) throw new InvalidDataException("Unknown NPC housing data.");
                int count = r.ReadInt32();
                if (count < 0 || count > 128) throw new InvalidDataException("Invalid NPC housing count.");
                while (count-- > 0) {
                    PropertyHousingEntry e = new PropertyHousingEntry {
                        Owner = r.ReadString(), Spouse = r.ReadString(), Home = r.ReadString()
                    };
                    // Owner ids must be unique, and each entry must pass the id, spouse-name and
                    // home checks or the whole decode fails.
                    if (!LifePair.GuidId(e.Owner) || !SpouseName(e.Spouse) || (e.Home != "" && !LifePair.GuidId(e.Home)) || book.For(e.Owner) != null)
                        throw new InvalidDataException("Invalid NPC housing record.");
                    book.Entries.Add(e);
                }
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected NPC housing data.");
                return book;
            }
        }
        /// <summary>
        /// "Tier3House" is 10 characters, so the length-11 check allows exactly one trailing digit
        /// below 8. "Tier3House5" gives 5, while "Tier3House9" and "Tier3House12" give -1.
        /// </summary>
        internal static int HouseNumber(string scene) {
            int value;
            return scene != null && scene.Length == 11 && scene.StartsWith("Tier3House", StringComparison.Ordinal) &&
                int.TryParse(scene.Substring(10), out value) && value >= 0 && value < 8 ? value : -1;
        }
    }
    /// <summary>
    /// Resolves private game methods by reflection when the class is first used. Need throws
    /// MissingMethodException, so a missing method surfaces as a type-initialization failure
    /// instead of a patch that silently does nothing.
    /// </summary>
    internal static class PropertyHousingMethods {
        /// <summary>
        /// DeclaredOnly means only methods declared on the named type itself are matched, not
        /// inherited ones.
        /// </summary>
        const System.Reflection.BindingFlags Instance = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly;
        const System.Reflection.BindingFlags Static = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;
        static System.Reflection.MethodInfo Need(Type type, string name, System.Reflection.BindingFlags flags, Type[] args) {
            System.Reflection.MethodInfo method = type.GetMethod(name, flags, null, args, null);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            return method;
        }
        internal static readonly System.Reflection.MethodInfo HouseSpouse = Need(typeof(PlayerHouse), "SetSpouse", Instance, Type.EmptyTypes);
        internal static readonly System.Reflection.MethodInfo Resident = Need(typeof(HouseRomanceRooms), "GetMarriedNPCFromHouse", Static, Type.EmptyTypes);
        internal static readonly System.Reflection.MethodInfo RoomDisable = Need(typeof(HouseRomanceRooms), "OnDisable", Instance, Type.EmptyTypes);
        internal static readonly System.Reflection.MethodInfo Graphics = Need(typeof(NPCManager), "ManageGraphicsForNPC", Instance, new[] { typeof(NPCAI), typeof(string), typeof(string) });
        internal static readonly System.Reflection.MethodInfo Schedule = Need(typeof(NPCWalkCycle), "GetQualifyingNPCPath", Instance, Type.EmptyTypes);
        internal static readonly System.Reflection.MethodInfo WorldFlag = Need(typeof(GameSave), "GetProgressBoolWorld", Instance, new[] { typeof(string) });
        internal static readonly System.Reflection.MethodInfo FullPath = Need(typeof(NPCAI), "SetFullPath", Instance, new[] { typeof(List<PathDescription>), typeof(UnityEngine.Events.UnityAction), typeof(float), typeof(bool) });
    }
    internal static class PropertyHousingNative {
        /// <summary>
        /// Counts GetQualifyingNPCPath calls in progress on this thread, so ScheduleFlag rewrites
        /// world flags only while a schedule is being chosen.
        /// </summary>
        [ThreadStatic]
        static int _scheduleDepth;
        /// <summary>
        /// Remembers the home scene last pushed into each NPC's schedule, so RefreshSchedules
        /// regenerates only NPCs whose home changed.
        /// </summary>
        static readonly Dictionary<NPCAI, string> Applied = new Dictionary<NPCAI, string>();
        internal static void Install(HarmonyLib.Harmony hooks) {
            hooks.Patch(PropertyHousingMethods.HouseSpouse, new HarmonyMethod(typeof(PropertyHousingNative), "KeepNativeHouse"));
            hooks.Patch(PropertyHousingMethods.Resident, new HarmonyMethod(typeof(PropertyHousingNative), "Resident"));
            hooks.Patch(PropertyHousingMethods.Graphics, new HarmonyMethod(typeof(PropertyHousingNative), "NpcGraphics"));
            // The schedule method gets BeforeSchedule as prefix, OwnerSchedule as postfix and
            // AfterSchedule as finalizer. The finalizer runs even if the original throws, which
            // keeps _scheduleDepth balanced.
            hooks.Patch(PropertyHousingMethods.Schedule, new HarmonyMethod(typeof(PropertyHousingNative), "BeforeSchedule"),
                new HarmonyMethod(typeof(PropertyHousingNative), "OwnerSchedule"), null,
                new HarmonyMethod(typeof(PropertyHousingNative), "AfterSchedule"), null);
            hooks.Patch(PropertyHousingMethods.WorldFlag, new HarmonyMethod(typeof(PropertyHousingNative), "ScheduleFlag"));
            hooks.Patch(PropertyHousingMethods.FullPath, new HarmonyMethod(typeof(PropertyHousingNative), "RouteHome"));
        }
        /// <summary>
        /// Returns "" when there is no save, the character is not married, or the stored spouse
        /// name fails SpouseName.
        /// </summary>
        internal static string LocalSpouse() {
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            if (save == null || !save.GetProgressBoolCharacter("Married")) return "";
            string spouse = save.GetProgressStringCharacter("MarriedWith");
            return PropertyHousingBook.SpouseName(spouse) ? spouse : "";
        }
        /// <summary>
        /// Returning false makes Harmony skip the native SetSpouse while property housing is
        /// active.
        /// </summary>
        static bool KeepNativeHouse() {
            BedRuntime runtime = BedRuntime.Instance;
            return runtime == null || !runtime.PropertyHousingActive;
        }
        /// <summary>
        /// When the runtime names a resident for the active scene, that name replaces the native
        /// married-NPC result and the original is skipped.
        /// </summary>
        static bool Resident(ref string __result) {
            BedRuntime runtime = BedRuntime.Instance;
            string spouse;
            if (runtime == null || !runtime.TryPropertyResident(ScenePortalManager.ActiveSceneName, out spouse)) return true;
            __result = spouse;
            return false;
        }
        /// <summary>
        /// In a house scene with a runtime-named resident, another romanceable NPC whose Scene is a
        /// Tier3House scene has its graphics hidden and the native handling skipped. Every other
        /// NPC goes through the original method.
        /// </summary>
        static bool NpcGraphics(NPCAI npc, string activeSceneName) {
            BedRuntime runtime = BedRuntime.Instance;
            string resident;
            if (runtime == null || !runtime.TryPropertyResident(activeSceneName, out resident) || !npc.Romanceable ||
                PropertyHousingBook.HouseNumber(npc.Scene) < 0 || npc.OriginalName == resident) return true;
            if (npc.Graphics != null) npc.Graphics.gameObject.SetActive(false);
            return false;
        }
        static void BeforeSchedule() { _scheduleDepth++; }
        /// <summary>
        /// Math.Max stops the depth from going below zero. Returning __exception unchanged lets any
        /// original exception keep propagating.
        /// </summary>
        static Exception AfterSchedule(Exception __exception) {
            _scheduleDepth = Math.Max(0, _scheduleDepth - 1);
            return __exception;
        }
        /// <summary>
        /// The postfix still runs inside the depth window, so
        /// GetProgressBoolWorld("KarishMarriedWalkPath") below is answered by ScheduleFlag, meaning
        /// "Karish has a home". Because the priority check is strictly less-than, a later
        /// qualifying path of equal priority replaces an earlier one.
        /// </summary>
        static void OwnerSchedule(NPCWalkCycle __instance, ref NPCPath __result) {
            BedRuntime runtime = BedRuntime.Instance;
            if (runtime == null || !runtime.PropertyHousingActive || runtime.PropertyHomeForNpc("Karish") == "" || __instance.npcPaths == null) return;
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            foreach (NPCPath path in __instance.npcPaths) {
                if (path == null || (__result != null && path.priority < __result.priority)) continue;
                if (path.worldProgressTokens == null || !path.worldProgressTokens.Exists(p => p != null && p.progressID == "KarishMarriedWalkPath")) continue;
                bool qualifies = true;
                if (path.characterProgressTokens != null) {
                    foreach (Progress progress in path.characterProgressTokens) {
                        // The "BrinestoneDeepsSaved" character token is ignored, so a path
                        // carrying it can qualify without that progress.
                        if (progress != null && progress.progressID != "BrinestoneDeepsSaved" && !save.GetProgressBoolCharacter(progress.progressID))
                            qualifies = false;
                    }
                }
                foreach (Progress progress in path.worldProgressTokens) {
                    if (progress != null && !save.GetProgressBoolWorld(progress.progressID)) qualifies = false;
                }
                if (qualifies) __result = path;
            }
        }
        static bool ScheduleFlag(string progressID, ref bool __result) {
            BedRuntime runtime = BedRuntime.Instance;
            if (_scheduleDepth == 0 || runtime == null || !runtime.PropertyHousingActive || progressID == null ||
                !progressID.EndsWith("MarriedWalkPath", StringComparison.Ordinal)) return true;
            // Strips the suffix to get the NPC name, so "KarishMarriedWalkPath" asks about
            // "Karish". The flag is true exactly when that NPC has a non-empty home.
            __result = runtime.PropertyHomeForNpc(progressID.Substring(0, progressID.Length - "MarriedWalkPath".Length)) != "";
            return false;
        }
        /// <summary>
        /// Prefix on SetFullPath. It points every step aimed at a Tier3House scene other than the
        /// NPC's home to the home scene, and skips temporary NPCs and cutscenes.
        /// </summary>
        static void RouteHome(NPCAI __instance, ref List<PathDescription> path) {
            BedRuntime runtime = BedRuntime.Instance;
            if (runtime == null || !runtime.PropertyHousingActive || __instance.temporary || !__instance.Romanceable ||
                Cutscene.Active || Cutscene.WithinMultipartCutscene || path == null) return;
            string home = runtime.PropertyHomeForNpc(__instance.OriginalName);
            if (home == "") return;
            List<PathDescription> replacement = null;
            for (int index = 0; index < path.Count; index++) {
                PathDescription description = path[index];
                if (description == null || PropertyHousingBook.HouseNumber(description.sceneToLoadString) < 0 ||
                    description.sceneToLoadString == home) continue;
                // The list is copied on the first change only, so the caller's list is never
                // mutated. An unchanged path keeps its original reference.
                if (replacement == null) replacement = new List<PathDescription>(path);
                // Only location, teleport and action are carried over, and any other
                // PathDescription field stays at its default.
                replacement[index] = new PathDescription {
                    location = description.location,
                    teleport = description.teleport,
                    action = description.action,
                    sceneToLoadString = home
                };
            }
            if (replacement != null) path = replacement;
        }
        /// <summary>
        /// Does nothing without an NPCManager or during cutscenes and scene transitions. A later
        /// call catches up because Applied still holds the previous state.
        /// </summary>
        internal static void RefreshSchedules() {
            BedRuntime runtime = BedRuntime.Instance;
            NPCManager manager = SingletonBehaviour<NPCManager>.Instance;
            if (manager == null) return;
            if (Cutscene.Active || Cutscene.WithinMultipartCutscene || GameManager.SceneTransitioning) return;
            bool active = runtime != null && runtime.PropertyHousingActive;
            // The keys are copied first because removing entries while enumerating the dictionary
            // would throw.
            foreach (NPCAI npc in new List<NPCAI>(Applied.Keys)) {
                if (npc == null || !manager._npcs.ContainsValue(npc)) Applied.Remove(npc);
            }
            foreach (NPCAI npc in manager._npcs.Values) {
                if (npc == null || npc.temporary || !npc.Romanceable || npc._talking) continue;
                string home = active ? runtime.PropertyHomeForNpc(npc.OriginalName) : null;
                string applied;
                // A tracked NPC is skipped when its stored home equals the current one, and an
                // untracked NPC is skipped only while housing is inactive. So after activation
                // every eligible NPC regenerates once, even with home "". After deactivation each
                // tracked NPC regenerates once and is dropped.
                if (Applied.TryGetValue(npc, out applied) ? applied == home : !active) continue;
                npc.GeneratePath();
                manager.StartNPCPath(npc);
                if (active) Applied[npc] = home;
                else Applied.Remove(npc);
            }
        }
        internal static void ForgetSchedules() {
            // Clearing makes the next active refresh regenerate every eligible NPC.
            Applied.Clear();
        }
        /// <summary>
        /// Only rooms in the active scene are rebuilt, by calling the private OnDisable and then
        /// Initialize. Graphics for all NPCs are then re-evaluated so NpcGraphics takes effect.
        /// </summary>
        internal static void RefreshRooms() {
            foreach (HouseRomanceRooms rooms in UnityEngine.Object.FindObjectsOfType<HouseRomanceRooms>()) {
                if (rooms != null && rooms.gameObject.scene == SceneManager.GetActiveScene()) {
                    PropertyHousingMethods.RoomDisable.Invoke(rooms, null);
                    rooms.Initialize();
                }
            }
            NPCManager manager = SingletonBehaviour<NPCManager>.Instance;
            if (manager != null) manager.ManageGraphicsForAllNormalNPC();
        }
    }
    internal static class PropertyHousingUi {
        /// <summary>
        /// Checks run in order (loaded, enabled, available, owns homes, home chosen), so only the
        /// first unmet step is shown. For example, enabled with zero homes gives the spouse line
        /// plus "Own a Tier 3 house.".
        /// </summary>
        internal static string Status(bool ready, bool enabled, bool unavailable, string spouse, int homes, string chosen) {
            if (!ready) return "Load a character.";
            string lead = string.IsNullOrEmpty(spouse) ? "No NPC spouse." : "Spouse: " + spouse;
            if (!enabled) return lead + "\nEnable privacy mode.";
            if (unavailable) return lead + "\nHousing unavailable.";
            if (homes == 0) return lead + "\nOwn a Tier 3 house.";
            if (string.IsNullOrEmpty(chosen)) return lead + "\nChoose a home.";
            return lead;
        }
        internal static string EmptyHome(int count) { return count == 0 ? "No Tier 3 homes" : "None"; }
    }
    /// <summary>
    /// Input field that brackets typing with NativeTypingGuard and forwards input only once TMP
    /// layout data is consistent.
    /// </summary>
    public class PropertyNameField : TMP_InputField {
        NativeTypingGuard _typing;
        void BeginTyping() {
            if (_typing == null) _typing = new NativeTypingGuard();
            _typing.Begin();
        }
        void EndTyping() {
            if (_typing != null) _typing.End();
        }
        bool _bound;
        protected override void OnEnable() {
            base.OnEnable();
            // _bound stops the end-edit listener being added again each time the field is
            // re-enabled.
            if (!_bound) {
                onEndEdit.AddListener(value => EndTyping());
                _bound = true;
            }
            PrepareText();
        }
        internal bool PrepareText() {
            // Returns false with no text component, no font or an inactive object. ForceMeshUpdate
            // then fills textInfo before it is checked.
            if (textComponent == null || textComponent.font == null || !textComponent.gameObject.activeInHierarchy) return false;
            textComponent.ForceMeshUpdate();
            return TextReady();
        }
        bool TextReady() {
            if (textComponent == null) return false;
            TMP_TextInfo info = textComponent.textInfo;
            // Needs at least one character and line, arrays at least as long as their counts, and
            // every character's lineNumber inside lineCount. Empty text therefore counts as not
            // ready.
            if (info == null || info.characterCount < 1 || info.lineCount < 1 ||
                info.characterInfo == null || info.lineInfo == null ||
                info.characterInfo.Length < info.characterCount || info.lineInfo.Length < info.lineCount) return false;
            for (int index = 0; index < info.characterCount; index++) {
                if (info.characterInfo[index].lineNumber >= info.lineCount) return false;
            }
            return true;
        }
        /// <summary>
        /// The typing guard begins even when the layout is not ready, but the base handler runs
        /// only after PrepareText succeeds.
        /// </summary>
        public override void OnSelect(BaseEventData eventData) {
            if (!IsActive() || !IsInteractable()) return;
            BeginTyping();
            if (PrepareText()) base.OnSelect(eventData);
        }
        public override void OnPointerDown(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            BeginTyping();
            if (PrepareText()) base.OnPointerDown(eventData);
        }
        public override void OnPointerClick(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            BeginTyping();
            if (PrepareText()) base.OnPointerClick(eventData);
        }
        public override void OnDeselect(BaseEventData eventData) {
            // The finally makes sure the typing guard ends even if the base deselect throws.
            try { base.OnDeselect(eventData); }
            finally { EndTyping(); }
        }
        public override void Rebuild(UI.CanvasUpdate update) {
            // Only the LatePreRender pass is held back while the layout is invalid; other rebuild
            // passes always run.
            if (update != UI.CanvasUpdate.LatePreRender || TextReady()) base.Rebuild(update);
        }
        protected override void LateUpdate() {
            // Text is re-prepared before the base update whenever properties changed or the layout
            // went invalid.
            if (textComponent != null && (textComponent.havePropertiesChanged || !TextReady())) {
                PrepareText();
            }
            base.LateUpdate();
        }
        protected override void OnDisable() {
            // The guard is disposed and nulled so the next selection creates a fresh one.
            try { base.OnDisable(); }
            finally { if (_typing != null) _typing.Dispose(); _typing = null; }
        }
    }
    /// <summary>
    /// Links a property record to the scene portal leading into it and the world position At.
    /// </summary>
    internal sealed class PropertyDoor {
        internal PropertyRecord Record;
        internal ScenePortalSpot Portal;
        internal Vector3 At;
    }
}
