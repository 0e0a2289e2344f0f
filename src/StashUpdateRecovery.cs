/*
 * Keeps a recovery copy of the chest tab records, the packed-chest transactions and the settlement
 * tokens for each save, and restores from it on load. AfterLoad runs Initialize once per
 * WorldData, which replays the file named by the saved receipt and then seeds the tracked chest
 * set; AfterProgress keeps that set current as tab records are written or cleared. BeforeWrite
 * captures the state, stages a new file and stamps its receipt into both the world and character
 * progress. AfterWrite then commits that staged file and deletes older files so that two committed
 * copies remain. All runtime bookkeeping sits in a per-world WorldState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Wish;

namespace MelveLin
{
    // Keeps a recovery copy of chest tab records for each save. Hashed
    // receipts prevent a wrong file from being replayed.
    internal static class StashUpdateRecovery
    {
        /// <summary>
        /// The receipt is stored under the stable hash of this key in both the world and the
        /// character progress, and it names the recovery file as receipt + ".stash".
        /// </summary>
        internal const string ReceiptKey = "MelveLin.ChestTabsRecovery.v1";
        private const string OwnerKey = "MelveLin.StoragePickup.Owner";
        /// <summary>
        /// Bookkeeping for one world: Previous is what Same compares against; StagedFile and
        /// StagedReceipt are set by PrepareSave and consumed by Saved; LatestCommitted and
        /// PreviousCommitted are the two file paths kept on disk; Chests holds the anchors whose
        /// tab records are captured.
        /// </summary>
        private sealed class WorldState
        {
            internal StashRecoveryCopy Previous;
            internal string StagedFile;
            internal string StagedReceipt;
            internal string LatestCommitted;
            internal string PreviousCommitted;
            internal StashRecoveryCopy RestoredCheckpoint;
            internal readonly HashSet<AutomationAnchor> Chests = new HashSet<AutomationAnchor>();
        }
        /// <summary>
        /// Keyed by WorldData reference, so a state lives only as long as its world object, and a
        /// freshly loaded WorldData object starts over through Initialize.
        /// </summary>
        private static readonly ConditionalWeakTable<WorldData, WorldState> Worlds =
            new ConditionalWeakTable<WorldData, WorldState>();
        private static ManualLogSource _logger;
        private static string _directory;

        /// <summary>
        /// Any failure while patching removes every patch made by this Harmony instance before
        /// rethrowing, so the save lifecycle is never left half bound.
        /// </summary>
        internal static void Install(ManualLogSource logger, string directory)
        {
            _logger = logger; _directory = directory;
            Harmony harmony = new Harmony("local.welmebex.sunhaven.croppeek.updateRecovery");
            Type declaring = typeof(StashUpdateRecovery);
            try
            {
                MethodInfo[] targets = NativeMethods();
                // AfterLoad runs after LoadCharacter and before LoadGame; Initialize returns early
                // for a world it has already seen, so running it twice is harmless.
                harmony.Patch(targets[0], postfix: new HarmonyMethod(declaring, nameof(AfterLoad)));
                harmony.Patch(targets[1], prefix: new HarmonyMethod(declaring, nameof(AfterLoad)));
                harmony.Patch(targets[2], postfix: new HarmonyMethod(declaring, nameof(AfterProgress)));
                // BeforeWrite is given first priority so the receipt is stamped into the progress
                // data before other prefixes run.
                harmony.Patch(targets[3], prefix: new HarmonyMethod(declaring, nameof(BeforeWrite)) { priority = Priority.First },
                    postfix: new HarmonyMethod(declaring, nameof(AfterWrite)));
            }
            catch (Exception caught)
            {
                harmony.UnpatchSelf();
                throw new InvalidOperationException("Chest Tabs recovery could not bind the native save lifecycle.", caught);
            }
        }

        /// <summary>
        /// Install indexes this array by position, so the order here (load character, load game,
        /// progress write, file write) must match the patches there.
        /// </summary>
        internal static MethodInfo[] NativeMethods()
        {
            return new[] {
                typeof(GameSave).GetMethod("LoadCharacter", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, null,
                    new[] { typeof(int) }, null),
                typeof(GameSave).GetMethod("LoadGame", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, null,
                    Type.EmptyTypes, null),
                typeof(GameSave).GetMethod("SetProgressStringWorld", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, null,
                    new[] { typeof(string), typeof(string), typeof(bool) }, null),
                typeof(SaveLoadingSystem).GetMethod("WriteCharacterToFile", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly, null,
                    new[] { typeof(GameSaveData), typeof(bool) }, null) };
        }

        private static void AfterLoad(GameSave __instance)
        {
            GameSaveData save = __instance.CurrentSave;
            // Only full saves with world data are tracked; partial saves are ignored.
            if (save == null || save.worldData == null || !save.isFullSave)
                return;
            try { Initialize(save, _directory, Report); }
            catch (Exception caught) { Report(caught.GetBaseException().Message); }
        }

        private static void AfterProgress(GameSave __instance, string __0, string __1)
        {
            // __0 is the progress key and __1 its value; only tab-record keys with this prefix
            // affect the tracked chest set.
            if (!__0.StartsWith("MelveLin.StashTabs.v1.", StringComparison.Ordinal))
                return;
            WorldData world = __instance.CurrentSave == null ? null : __instance.CurrentSave.worldData;
            WorldState state;
            AutomationAnchor chest;
            // Writes to a world other than the current one, to an untracked world or with a key
            // that does not parse to an anchor are ignored.
            if (world == null || !ReferenceEquals(world, __instance.CurrentWorld)
                || !Worlds.TryGetValue(world, out state) || !StashTabsData.TryAnchor(__0, out chest))
            {
                return;
            }
            // An empty value means the record was cleared, so the chest stops being captured; any
            // other value starts or keeps tracking it.
            if (string.IsNullOrEmpty(__1)) state.Chests.Remove(chest);
            else state.Chests.Add(chest);
        }

        private static void BeforeWrite(GameSaveData __0, bool __1)
        {
            // Nothing is staged when __1 is true or when the save lacks full world and character
            // data.
            if (__1 || __0 == null || !__0.isFullSave || __0.worldData == null || __0.characterData == null)
                return;
            try { PrepareSave(__0, _directory); }
            catch (Exception caught)
            {
                // On failure both receipts are removed, so the save never points at a copy that
                // was not staged, and the staged state is cleared so Saved commits nothing.
                // Because Previous is cleared, the next PrepareSave stages a fresh file.
                __0.worldData.Progress.Remove(Utilities.GetStableHashCode(ReceiptKey));
                __0.characterData.Progress.Remove(Utilities.GetStableHashCode(ReceiptKey));
                WorldState state;
                if (Worlds.TryGetValue(__0.worldData, out state)) { state.Previous = null; state.StagedFile = null; state.StagedReceipt = null; }
                Report("Could not refresh the Chest Tabs recovery copy. " + caught.GetBaseException().Message);
            }
        }

        private static void AfterWrite(GameSaveData __0, bool __runOriginal)
        {
            // __runOriginal is false when a prefix skipped the native write; in that case the
            // staged file stays uncommitted.
            if (__runOriginal) Saved(__0);
        }

        internal static void Saved(GameSaveData save)
        {
            WorldState state;
            // Without a staged file (nothing changed, or staging failed) the committed files stay
            // as they are.
            if (save == null || save.worldData == null || !Worlds.TryGetValue(save.worldData, out state) || state.StagedFile == null) return;
            string staged = state.StagedFile;
            string removable = state.PreviousCommitted;
            // Rotates the paths and deletes only the file that falls out. For example, with
            // previous a, latest b and staged c, the result is previous b and latest c, and a is
            // deleted.
            state.StagedFile = null; state.PreviousCommitted = state.LatestCommitted; state.LatestCommitted = staged;
            try { if (removable != null && removable != staged && removable != state.PreviousCommitted) File.Delete(removable); }
            catch (Exception caught) { Report("Could not prune older Chest Tabs recovery copies. " + caught.GetBaseException().Message); }
        }

        internal static int Initialize(GameSaveData save, string directory, Action<string> report)
        {
            WorldState state;
            // A world is restored and scanned only once per WorldData object; later calls return
            // 0.
            if (Worlds.TryGetValue(save.worldData, out state)) return 0;
            state = new WorldState(); Worlds.Add(save.worldData, state);
            int restored = 0;
            // A restore failure is reported but does not stop the scan below, so tracking still
            // starts.
            try { restored = Restore(save, directory, report, state); }
            catch (Exception caught) { report("Chest Tabs recovery copy was retained. " + caught.GetBaseException().Message); }

            // Add existing tab chests to this runtime's observed set.
            foreach (KeyValuePair<short, Dictionary<DecorationKey, DecorationPositionData>> scene in save.worldData.Decorations)
            {
                if (scene.Value == null) continue;
                foreach (KeyValuePair<DecorationKey, DecorationPositionData> item in scene.Value)
                {
                    // Entries with id 0 or below are treated as empty and skipped.
                    if (item.Value == null || item.Value.id <= 0) continue;
                    AutomationAnchor chest = new AutomationAnchor { Scene = scene.Key, X = item.Key.X, Y = item.Key.Y, Z = item.Key.Z, Item = item.Value.id };
                    byte[] progress;
                    if (save.worldData.Progress.TryGetValue(Utilities.GetStableHashCode(StashTabsData.Key(chest)), out progress)
                        && progress != null && progress.Length != 0 && (progress[0] == '0' || progress[0] == '1'))
                    {
                        state.Chests.Add(chest);
                    }
                }
            }
            return restored;
        }

        internal static bool PrepareSave(GameSaveData save, string directory)
        {
            string saveDirectory = Folder(save, directory);
            // Returns false with no effect when the save has no usable file name.
            if (saveDirectory == null) return false;
            WorldState state;
            // Covers a save reached without a load hook; if Initialize still leaves no state,
            // nothing is staged.
            if (!Worlds.TryGetValue(save.worldData, out state))
            {
                Initialize(save, directory, Report);
                if (!Worlds.TryGetValue(save.worldData, out state)) return false;
            }
            StashRecoveryCopy current = Capture(save, state);
            // With nothing to keep and no earlier copy, no file is created at all.
            if (current.Chests.Count == 0 && current.Packed.Length == 0 && current.SettlementTokens.Count == 0 && state.Previous == null)
                return false;
            if (Same(current, state.Previous))
            {
                // An unchanged capture writes no new file but re-stamps the last staged receipt,
                // because the progress being written may have lost it.
                if (state.StagedReceipt != null) Stamp(save, state.StagedReceipt);
                return false;
            }
            byte[] encoded = current.Encode();
            string receipt = StashRecoveryCopy.Fingerprint(encoded);
            // The file name is derived from the encoded bytes, so identical content always maps to
            // the same file.
            string file = Path.Combine(saveDirectory, receipt + ".stash");
            StashRecoveryCopy.Stage(file, encoded);
            state.Previous = current; state.StagedFile = file; state.StagedReceipt = receipt;
            Stamp(save, receipt);
            return true;
        }

        private static StashRecoveryCopy Capture(GameSaveData save, WorldState state)
        {
            StashRecoveryCopy copy = new StashRecoveryCopy();
            foreach (AutomationAnchor chest in state.Chests)
            {
                DecorationPositionData current = Decoration(save.worldData, chest);
                // A chest that was removed or replaced by a different item since tracking began is
                // dropped from the copy.
                if (current == null || current.id != chest.Item) continue;
                string record = Read(save.worldData.Progress, StashTabsData.Key(chest));
                if (!StashTabsData.LooksLikeRecord(record)) continue;
                copy.Chests.Add(new StashRecoveryEntry { Chest = chest, Variation = current.variation, Record = record, DecorationHash = StashRecoveryCopy.Hash(current.meta) });
            }
            // Sorting gives a stable order, so Same can compare the entries pairwise.
            copy.Chests.Sort((a, b) => CompareChests(a.Chest, b.Chest));
            string packed = Read(save.worldData.Progress, StoragePickupData.Key);
            if (packed.Length != 0)
            {
                StoragePickupData transactions = StoragePickupData.Decode(Convert.FromBase64String(packed));
                // The packed transactions are kept only while some parcel still has tabs and has
                // not been placed; the owner is saved alongside them.
                if (transactions.Parcels.Exists(parcel => parcel.Tabs.Length != 0 && parcel.Phase != StoragePhase.Placed))
                {
                    copy.Packed = packed;
                    copy.Owner = Read(save.characterData.Progress, OwnerKey);
                }
            }
            // Tokens are gathered only when there is something else to keep or an earlier copy
            // exists, which keeps an empty world from producing files.
            if (copy.Chests.Count != 0 || copy.Packed.Length != 0 || state.Previous != null)
            {
                Dictionary<int, byte[]> progress = save.worldData.Progress;
                if (state.RestoredCheckpoint != null)
                {
                    // Tokens from the restored checkpoint whose keys are not in live progress are
                    // carried forward; the live values found below take precedence.
                    foreach (KeyValuePair<int, string> token in state.RestoredCheckpoint.SettlementTokens)
                        if (!progress.ContainsKey(token.Key)) copy.SettlementTokens.Add(token.Key, token.Value);
                }
                foreach (KeyValuePair<int, byte[]> pair in progress)
                {
                    // A value counts as a token only if it is exactly 32 ASCII bytes that parse as
                    // a GUID in "N" form, which is 32 hex digits with no dashes.
                    if (pair.Value == null || pair.Value.Length != 32) continue;
                    string token = Encoding.ASCII.GetString(pair.Value);
                    Guid parsed;
                    if (Guid.TryParseExact(token, "N", out parsed)) copy.SettlementTokens[pair.Key] = token;
                }
            }
            return copy;
        }

        private static bool Same(StashRecoveryCopy current, StashRecoveryCopy previous)
        {
            // A null previous copy is never equal, which forces a new file; the cheap count and
            // string checks run before the per-entry loops.
            if (previous == null || current.Chests.Count != previous.Chests.Count
                || current.Packed != previous.Packed || current.Owner != previous.Owner
                || current.SettlementTokens.Count != previous.SettlementTokens.Count) return false;
            foreach (KeyValuePair<int, string> token in current.SettlementTokens)
            {
                string other;
                if (!previous.SettlementTokens.TryGetValue(token.Key, out other) || token.Value != other) return false;
            }
            for (int i = 0; i < current.Chests.Count; i++)
            {
                // The pairwise comparison relies on both lists having been sorted with
                // CompareChests.
                StashRecoveryEntry left = current.Chests[i], right = previous.Chests[i];
                if (!left.Chest.Equals(right.Chest) || left.Variation != right.Variation || left.Record != right.Record
                    || !AutomationNative.Equal(left.DecorationHash, right.DecorationHash)) return false;
            }
            return true;
        }

        private static int Restore(GameSaveData save, string directory, Action<string> report, WorldState state)
        {
            string saveDirectory = Folder(save, directory);
            if (saveDirectory == null) return 0;
            string worldReceipt = Read(save.worldData.Progress, ReceiptKey);
            string characterReceipt = Read(save.characterData.Progress, ReceiptKey);
            // The world receipt takes precedence; the character receipt is used only when the
            // world one is missing.
            string receipt = worldReceipt.Length == 0 ? characterReceipt : worldReceipt;
            if (receipt.Length == 0)
            {
                // With no receipt, existing files are left untouched, and the message is given
                // only if files for this save exist.
                if (Directory.Exists(saveDirectory)) report("This save has no matching Chest Tabs recovery receipt. Its recovery copies were retained.");
                return 0;
            }
            // The receipt must be 64 uppercase hex characters, and a non-empty character receipt
            // must equal the world one; otherwise nothing is replayed.
            if (!IsReceipt(receipt) || (characterReceipt.Length != 0 && characterReceipt != receipt))
            {
                report("Chest Tabs recovery receipts disagree. Existing recovery copies were retained."); return 0;
            }
            string file = Path.Combine(saveDirectory, receipt + ".stash");
            byte[] encoded = StashRecoveryCopy.Read(file, receipt);
            if (encoded == null) { report("The Chest Tabs recovery copy for this save is unavailable."); return 0; }
            StashRecoveryCopy copy = StashRecoveryCopy.Decode(encoded);
            copy.Chests.Sort((a, b) => CompareChests(a.Chest, b.Chest));
            // Setting Previous means an unchanged next save writes no new file, and
            // RestoredCheckpoint lets settlement tokens missing from live progress be carried
            // forward.
            state.Previous = copy; state.RestoredCheckpoint = copy;
            state.LatestCommitted = file;
            Dictionary<int, byte[]> changes = new Dictionary<int, byte[]>();
            int conflicts = 0;
            foreach (StashRecoveryEntry entry in copy.Chests)
            {
                int hash = Utilities.GetStableHashCode(StashTabsData.Key(entry.Chest));
                byte[] current;
                // A record already present is never overwritten; it counts as a conflict only when
                // its text differs from the copy.
                if (save.worldData.Progress.TryGetValue(hash, out current))
                {
                    if (current == null || Encoding.ASCII.GetString(current) != entry.Record) conflicts++;
                    continue;
                }
                string reason;
                if (MatchesChest(save.worldData, entry, out reason)) changes.Add(hash, Encoding.ASCII.GetBytes(entry.Record));
                else { if (conflicts < 5) report("Chest Tabs could not restore " + StashTabsData.Key(entry.Chest) + ". " + reason); conflicts++; }
            }
            bool addPackedOwner = TryRestorePacked(save, copy, changes, ref conflicts);
            // Any conflict sets the file aside as .hold, unless a .hold already exists, so later
            // loads do not replay it again.
            if (conflicts != 0 && File.Exists(file) && !File.Exists(file + ".hold")) File.Move(file, file + ".hold");
            // Changes are collected first and applied only here, so a failure while checking
            // leaves progress unchanged. Add cannot collide, because every key in changes was
            // checked to be absent.
            foreach (KeyValuePair<int, byte[]> pair in changes) save.worldData.Progress.Add(pair.Key, pair.Value);
            // The owner is added only when the packed data was restored or already matched, and
            // never over an existing owner.
            if (addPackedOwner && copy.Owner.Length != 0 && !save.characterData.Progress.ContainsKey(Utilities.GetStableHashCode(OwnerKey)))
                Write(save.characterData.Progress, OwnerKey, copy.Owner);
            // When there are no conflicts, a receipt missing from one side is re-stamped so both
            // sides agree again.
            if (conflicts == 0 && (worldReceipt.Length == 0 || characterReceipt.Length == 0)) Stamp(save, receipt);
            if (conflicts != 0) report("Chest Tabs kept " + conflicts + " conflicting recovery record(s) at " + file + ".hold.");
            if (changes.Count != 0) report("Chest Tabs restored " + changes.Count + " missing recovery record(s) from this save's checkpoint.");
            return changes.Count;
        }

        private static bool MatchesChest(WorldData world, StashRecoveryEntry entry, out string reason)
        {
            reason = "The saved chest or its native inventory changed.";
            DecorationPositionData current = Decoration(world, entry.Chest);
            // The chest must still be at its anchor with the same item id, the same variation and
            // the same hash of its meta bytes.
            if (current == null || current.id != entry.Chest.Item || current.variation != entry.Variation
                || !AutomationNative.Equal(entry.DecorationHash, StashRecoveryCopy.Hash(current.meta))) return false;
            try
            {
                ChestData inventory = AutomationStorage.Read(current.meta);
                inventory.inUse = false;
                int capacity = StashCollectorOverflow.CountBaseSlots(inventory);
                // A capacity of 0 means the slot list could not be counted, so the record cannot
                // be validated.
                if (capacity == 0) { reason = "The native chest inventory has no complete slot list."; return false; }
                // Decoding against the current capacity validates the record; any exception
                // becomes the reason and the entry is not restored.
                StashTabsData.Decode(entry.Record, capacity);
                return true;
            }
            catch (Exception caught) { reason = caught.GetBaseException().Message; return false; }
        }

        /// <summary>
        /// Returns true when the packed data is restored or already present and identical, which
        /// allows the owner to be restored. Each rejection adds one conflict.
        /// </summary>
        private static bool TryRestorePacked(GameSaveData save, StashRecoveryCopy copy, Dictionary<int, byte[]> changes, ref int conflicts)
        {
            if (copy.Packed.Length == 0) return false;
            int hash = Utilities.GetStableHashCode(StoragePickupData.Key);
            string currentOwner = Read(save.characterData.Progress, OwnerKey);
            // Owners conflict only when both are non-empty and differ; an empty owner on either
            // side is accepted.
            if (copy.Owner.Length != 0 && currentOwner.Length != 0 && currentOwner != copy.Owner) { conflicts++; return false; }
            if (save.worldData.Progress.ContainsKey(hash))
            {
                if (Read(save.worldData.Progress, StoragePickupData.Key) != copy.Packed) { conflicts++; return false; }
                return true;
            }
            try
            {
                StoragePickupData packed = StoragePickupData.Decode(Convert.FromBase64String(copy.Packed));
                foreach (StorageParcel parcel in packed.Parcels)
                {
                    if (parcel.Phase == StoragePhase.Placed) continue;
                    // Each unplaced parcel must be Packed and its source position must be empty;
                    // otherwise the chest would exist twice.
                    if (parcel.Phase != StoragePhase.Packed || Decoration(save.worldData, parcel.Source) != null)
                        throw new InvalidDataException("A packed chest has a conflicting placement.");
                    ChestData inventory = AutomationStorage.Read(parcel.Contents);
                    inventory.inUse = false;
                    int capacity = StashCollectorOverflow.CountBaseSlots(inventory);
                    if (capacity == 0) throw new InvalidDataException("The packed chest inventory capacity is unavailable.");
                    // Validates the parcel tabs against the capacity of the packed contents; any
                    // exception below rejects the whole packed set.
                    StashTabsData.Decode(parcel.Tabs, capacity);
                }
                changes.Add(hash, Encoding.ASCII.GetBytes(copy.Packed));
                return true;
            }
            catch (Exception) { conflicts++; return false; }
        }

        private static DecorationPositionData Decoration(WorldData world, AutomationAnchor at)
        {
            Dictionary<DecorationKey, DecorationPositionData> scene;
            DecorationPositionData data;
            // Coordinates outside the key types return null instead of wrapping. For example, X =
            // 70000 exceeds ushort.MaxValue, so null is returned rather than a lookup at 4464.
            if (at.Scene < 0 || at.Scene > short.MaxValue || at.X < 0 || at.X > ushort.MaxValue
                || at.Y < 0 || at.Y > ushort.MaxValue || at.Z < sbyte.MinValue || at.Z > sbyte.MaxValue
                || !world.Decorations.TryGetValue((short)at.Scene, out scene) || scene == null
                || !scene.TryGetValue(new DecorationKey((ushort)at.X, (ushort)at.Y, (sbyte)at.Z), out data)) return null;
            return data;
        }
        private static int CompareChests(AutomationAnchor a, AutomationAnchor b)
        {
            // Orders by scene, then X, Y and Z, then item id, all ascending.
            int order = a.Scene.CompareTo(b.Scene); if (order == 0) order = a.X.CompareTo(b.X);
            if (order == 0) order = a.Y.CompareTo(b.Y); if (order == 0) order = a.Z.CompareTo(b.Z);
            return order != 0 ? order : a.Item.CompareTo(b.Item);
        }
        private static string Folder(GameSaveData save, string directory)
        {
            string file = save.fileName;
            // The file name must be a bare name with no directory parts and must end in ".save".
            // Otherwise null is returned and recovery is skipped.
            if (save.worldData == null || save.characterData == null || string.IsNullOrEmpty(file) || file != Path.GetFileName(file)
                || !file.EndsWith(".save", StringComparison.OrdinalIgnoreCase))
                return null;
            // For example, "slot1.save" with seed 42 gives directory/slot1.save/42, so each world
            // seed in a save file gets its own folder.
            return Path.Combine(directory, file, save.worldData.seed.ToString(CultureInfo.InvariantCulture));
        }
        private static bool IsReceipt(string receipt)
        {
            if (receipt.Length != 64) return false;
            // Lowercase hex is rejected, so "ab…" fails even at length 64.
            foreach (char chr in receipt) { if (!((chr >= '0' && chr <= '9') || (chr >= 'A' && chr <= 'F'))) return false; }
            return true;
        }
        /// <summary>
        /// Writes the receipt to both the world and the character progress so that Restore can
        /// cross-check them.
        /// </summary>
        private static void Stamp(GameSaveData save, string receipt) { Write(save.worldData.Progress, ReceiptKey, receipt); Write(save.characterData.Progress, ReceiptKey, receipt); }
        internal static string SettlementReceipt(GameSave save, string key) { return SettlementReceipt(save.CurrentWorld, key); }
        /// <summary>
        /// Live progress wins, with a stored null read as ""; otherwise the token from the restored
        /// checkpoint is returned, and "" when neither has one.
        /// </summary>
        internal static string SettlementReceipt(WorldData world, string key)
        {
            int hashCode = Utilities.GetStableHashCode(key);
            byte[] value;
            if (world.Progress.TryGetValue(hashCode, out value)) return value == null ? "" : Encoding.ASCII.GetString(value);
            WorldState state;
            string checkpoint;
            return Worlds.TryGetValue(world, out state) && state.RestoredCheckpoint != null
                && state.RestoredCheckpoint.SettlementTokens.TryGetValue(hashCode, out checkpoint) ? checkpoint : "";
        }
        private static string Read(Dictionary<int, byte[]> progress, string key)
        {
            // A missing key and a null value both read as "".
            byte[] value; return progress.TryGetValue(Utilities.GetStableHashCode(key), out value) && value != null ? Encoding.ASCII.GetString(value) : "";
        }
        /// <summary>
        /// Overwrites any existing value.
        /// </summary>
        private static void Write(Dictionary<int, byte[]> progress, string key, string value) { progress[Utilities.GetStableHashCode(key)] = Encoding.ASCII.GetBytes(value); }
        /// <summary>
        /// Does nothing until Install has set the logger.
        /// </summary>
        private static void Report(string message) { if (_logger != null) _logger.LogWarning(message); }
    }
}
