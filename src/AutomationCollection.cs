/*
 * Runs the game's own crafting-table collect coroutine one step at a time through a
 * caller-supplied scheduler, capturing the pickups it would spawn near the table as cloned item
 * stacks. Harmony prefixes act only while a Run is current on the calling thread. Every instance
 * shares one static patch set: the first instance installs it and the last one disposed removes
 * it. Collect creates a Run and schedules Advance, which calls Step until the routine ends;
 * Complete then restores the table's opening flag and reports. Ready, Selection and Prefetch hold
 * work back until the game's database has cached the item data it needs.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using PSS;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Executes the game's own CraftingTable.Collect routine against a
    /// detached table. Matching pickups are captured instead of spawned and the
    /// station metadata is restored afterwards, while metadata sends and visual
    /// refreshes for the collecting table are suppressed.
    /// </summary>
    internal sealed class AutomationCollection : IDisposable
    {
        /// <summary>
        /// Per-collection state shared by Step, Capture and Complete; Items and Entries grow
        /// together, each entry holding the step count at which its stack was captured.
        /// </summary>
        internal sealed class Run
        {
            /// <summary>
            /// Changed fires after each captured stack; Finished fires once, from Complete.
            /// </summary>
            internal Action Changed, Finished;
            /// <summary>
            /// Opening keeps the table's opening flag from the first step so Complete can put it
            /// back; Done makes Complete run only once.
            /// </summary>
            internal bool RoutineDone, Failed, Done, Opening, Started;
            internal int Steps;
            internal readonly List<ItemAmount> Items = new List<ItemAmount>();
            internal readonly List<int> Entries = new List<int>();
            /// <summary>
            /// Text describing a pickup of a required item that landed off the expected position;
            /// it is only traced.
            /// </summary>
            internal string MissedPickup;
            /// <summary>
            /// Recomputed on every step; once it returns false, the run fails.
            /// </summary>
            internal Func<bool> OwnerValid;
            internal CraftingTable Table;
            internal CraftingTableData Before;
            internal IList<ItemAmount> RequiredItems;
            internal IEnumerator Routine;
            /// <summary>
            /// Negative means the run is not currently waiting for data; otherwise the unscaled
            /// time the wait began.
            /// </summary>
            internal float LoadingSince = -1f;
        }

        /// <summary>
        /// The run whose native step is executing on this thread; the hook prefixes read it, and
        /// only Step sets it.
        /// </summary>
        [ThreadStatic] private static Run _current;
        internal string SelectionNotice { get; private set; }
        private static readonly Harmony Hooks = new Harmony("local.welmebex.sunhaven.melvelin.automation.collection");
        private static readonly FieldInfo DatabaseTypes = typeof(Database).GetField("types", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly FieldInfo DatabaseCache = typeof(Database).GetField("cache", BindingFlags.Static | BindingFlags.NonPublic);
        private readonly Action<IEnumerator> _schedule;
        private readonly Action<string> _trace;
        /// <summary>
        /// Count of live instances sharing Hooks; patches are applied at 0 to 1 and removed at 1 to
        /// 0.
        /// </summary>
        private static int _clients;
        private bool _disposed;
        private readonly HashSet<string> _preloading = new HashSet<string>();
        /// <summary>
        /// Item id mapped to the unscaled time before which Selection skips an item whose handling
        /// threw.
        /// </summary>
        private readonly Dictionary<int, float> _itemRetry = new Dictionary<int, float>();
        private GameObject _proxyRoot;
        private CraftingTable _proxy;
        private readonly List<Run> _active = new List<Run>();

        internal AutomationCollection(Action<IEnumerator> schedule, Action<string> trace = null)
        {
            if (schedule == null) throw new ArgumentNullException("schedule");
            _schedule = schedule; _trace = trace;
            // Later instances only increment the count; if patching fails, the count and every
            // patch are reset before rethrowing.
            if (_clients++ != 0) return;
            try
            {
                Hooks.Patch(AutomationMethods.SpawnPickup, prefix: new HarmonyMethod(typeof(AutomationCollection), "Capture"));
                Hooks.Patch(AutomationMethods.StationSendMeta,
                    prefix: new HarmonyMethod(typeof(AutomationCollection), "SendMeta"));
                Hooks.Patch(AutomationMethods.StationResetBubbles,
                    prefix: new HarmonyMethod(typeof(AutomationCollection), "KeepVisuals"));
                Hooks.Patch(AutomationMethods.StationQueueImages,
                    prefix: new HarmonyMethod(typeof(AutomationCollection), "KeepVisuals"));
            }
            catch { _clients = 0; Hooks.UnpatchSelf(); throw; }
        }

        /// <summary>
        /// Prefix on the pickup spawn with x, y, z, item and amount; returning true lets the game
        /// spawn as usual, false suppresses the world pickup.
        /// </summary>
        private static bool Capture(float __0, float __1, float __2, Item __3, int __4)
        {
            if (_current == null) return true;
            CraftingTable table = _current.Table;
            Vector3 p = table.transform.position;
            // Y and Z must match exactly, while X is compared with a tolerance because it is
            // computed from the table width.
            if (!PickupXMatches(__0, p.x, table.Size.x) || __1 != p.y || __2 != p.z)
            {
                // Pickups are spawned at (station X + width / 12) - 0.125; expose the
                // mismatch for diagnostics.
                if (__3 != null)
                    foreach (ItemAmount expected in _current.RequiredItems)
                        if (expected.item.ID() == __3.ID())
                        {
                            _current.MissedPickup = "station " + table.id + ", item " + __3.ID() +
                                ", spawn (" + __0 + ", " + __1 + ", " + __2 + "), origin (" +
                                p.x + ", " + p.y + ", " + p.z + "), width " + table.Size.x;
                            break;
                        }
                return true;
            }
            // Only reached for a matching position, so an empty or non-positive pickup there
            // aborts the native step.
            if (__3 == null || __4 <= 0) throw new InvalidOperationException("Invalid native collection output.");
            _current.Items.Add(new ItemAmount { item = __3.DeepCloneItem(), amount = __4 });
            // Recording Steps lets callers tell which routine step produced each stack.
            _current.Entries.Add(_current.Steps); _current.Changed();
            return false; // consume the world pickup after the object has been cloned/stored
        }

        /// <summary>
        /// Worked case: origin 10 and width 6 give shift 0.5 and expected 10.375; the tolerance is
        /// max(0.0001, 10.625 × float epsilon ≈ 1.3e-6) = 0.0001, so 10.3750005 matches and 10.38
        /// does not. Dividing by 12.0 avoids integer division.
        /// </summary>
        internal static bool PickupXMatches(float actual, float origin, int width)
        {
            double shift = width / 12.0, expected = origin + shift - 0.125;
            double tolerance = Math.Max(0.0001, (Math.Abs((double)origin) + Math.Abs(shift) + 0.125) * 1.1920928955078125E-07);
            return Math.Abs(actual - expected) <= tolerance;
        }
        internal static bool Owns(CraftingTable table) { return _current != null && ReferenceEquals(_current.Table, table); }
        /// <summary>
        /// Returning false skips the game's metadata send, but only for the current run's table.
        /// </summary>
        private static bool SendMeta(CraftingTable __instance)
        {
            return _current == null || !ReferenceEquals(_current.Table, __instance);
        }
        /// <summary>
        /// Same rule as SendMeta: bubble resets and image queues are skipped only for the table
        /// being collected.
        /// </summary>
        private static bool KeepVisuals(CraftingTable __instance)
        {
            return _current == null || !ReferenceEquals(_current.Table, __instance);
        }
        /// <summary>
        /// Exceptions thrown by the trace callback are swallowed so diagnostics cannot break a
        /// step.
        /// </summary>
        private void Trace(string text) { try { if (_trace != null) _trace(text); } catch { } }

        /// <summary>
        /// Reads the database's non-public cache as a type-to-(id-to-value) map; this is true only
        /// if an entry for this id exists under type t.
        /// </summary>
        internal static bool Cached(int id, Type t)
        {
            IDictionary types = (IDictionary)DatabaseCache.GetValue(Database.Instance);
            if (!types.Contains(t)) return false;
            IDictionary values = (IDictionary)types[t];
            return values.Contains(id);
        }

        /// <summary>
        /// Returns null and queues a load when the data is not cached; otherwise it returns
        /// whatever the GetData callback assigned before the call returned.
        /// </summary>
        internal ItemData OutputData(int id)
        {
            if (!Cached(id, typeof(ItemData))) { Prefetch<ItemData>(id); return null; }
            ItemData data = null;
            Database.GetData<ItemData>(id, delegate(ItemData loaded) { data = loaded; }, null);
            return data;
        }

        /// <summary>
        /// Returns false at once for an id missing from the type map, without prefetching;
        /// otherwise it visits every entry and queues each missing ItemData, FoodData (food items
        /// only) and SeedData, so one call starts all pending loads.
        /// </summary>
        internal bool Ready(IList<ItemAmount> items)
        {
            Dictionary<int, Type> types = (Dictionary<int, Type>)DatabaseTypes.GetValue(Database.Instance);
            bool ready = true;
            foreach (ItemAmount entry in items)
            {
                Type wanted;
                if (!types.TryGetValue(entry.item.ID(), out wanted)) return false;
                if (!Cached(entry.item.ID(), typeof(ItemData)))
                { ready = false; Prefetch<ItemData>(entry.item.ID()); }
                if (entry.item is FoodItem && typeof(FoodData).IsAssignableFrom(wanted) &&
                    !Cached(entry.item.ID(), typeof(FoodData)))
                { ready = false; Prefetch<FoodData>(entry.item.ID()); }
                if (typeof(SeedData).IsAssignableFrom(wanted) && !Cached(entry.item.ID(), typeof(SeedData)))
                { ready = false; Prefetch<SeedData>(entry.item.ID()); }
            }
            return ready;
        }

        /// <summary>
        /// Returns the comma-separated indices (invariant culture) of the entries that can be
        /// collected now, stopping at MaxCollectionEntries, and sets SelectionNotice by priority:
        /// deferred, storage full, loading, placeable. Here fit returns 0 to accept, 1 for no room
        /// and 2 to defer. For [ready, loading, fit=1], the result is "0" and the notice reads
        /// storage full.
        /// </summary>
        internal string Selection(IList<ItemAmount> items, bool allowPlaceables, Func<ItemAmount, int> fit = null)
        {
            if (items == null || items.Count > AutomationData.MaxCompletedEntries)
                throw new AutomationWaitException("Completed backlog exceeds the automation safety limit. Collect some output manually.");
            SelectionNotice = null;
            List<string> result = new List<string>(); bool loading = false, placeable = false, storageFull = false;
            string deferred = null;
            Dictionary<int, Type> types = (Dictionary<int, Type>)DatabaseTypes.GetValue(Database.Instance);
            List<ItemAmount> probe = new List<ItemAmount>(1);
            for (int i = 0; i < items.Count; i++)
            {
                // Null entries or items are treated as id 0.
                ItemAmount entry = items[i]; int id = entry == null || entry.item == null ? 0 : entry.item.ID();
                string name = "Item " + id; float retry;
                // Ids with no database type, or still inside their retry window, are deferred;
                // only the first deferred name is kept for the notice.
                if (!types.ContainsKey(id) || (_itemRetry.TryGetValue(id, out retry) && UnityEngine.Time.unscaledTime < retry)) { if (deferred == null) deferred = name; continue; }
                try
                {
                    // Reuses one single-entry list so Ready checks and prefetches just this entry.
                    probe.Clear(); probe.Add(entry);
                    if (!Ready(probe)) { loading = true; continue; }
                    ItemData data = OutputData(id);
                    if (data == null) { loading = true; continue; }
                    if (!string.IsNullOrEmpty(data.UnformattedDisplayName))
                        name = data.UnformattedDisplayName.Replace('\n', ' ').Replace('\r', ' ');
                    // The name is capped at 80 characters for the notice text.
                    if (name.Length > 80) name = name.Substring(0, 80);
                    if (!allowPlaceables && data.useItem is Placeable) { placeable = true; continue; }
                    int placement = fit == null ? 0 : fit(entry);
                    if (placement == 2) { if (deferred == null) deferred = name; continue; }
                    if (placement == 1) { storageFull = true; continue; }
                    result.Add(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    if (result.Count == AutomationData.MaxCollectionEntries) break;
                }
                catch (Exception exception)
                {
                    if (deferred == null) deferred = name;
                    // The retry table is cleared at 4096 entries to bound its size; the item then
                    // gets a three-second backoff.
                    if (_itemRetry.Count >= 4096) _itemRetry.Clear();
                    _itemRetry[id] = UnityEngine.Time.unscaledTime + 3f;
                    Trace("Unsupported output " + id + ": " + exception);
                }
            }
            SelectionNotice = deferred != null
                ? "Currently unsupported transfer: " + deferred + ". Left at station; other items can continue."
                : storageFull ? "Storage full — output waiting for space."
                : loading ? "Loading native item data"
                : placeable ? "Placeable output: collect manually" : null;
            return string.Join(",", result.ToArray());
        }

        /// <summary>
        /// The type-and-id key stops duplicate requests; both the load and the failure callback
        /// drop the key, so a later call can request again, and a synchronous throw drops it before
        /// rethrowing.
        /// </summary>
        private void Prefetch<T>(int id) where T : ScriptableObject, IDatabaseData
        {
            string key = typeof(T).FullName + "|" + id;
            if (!_preloading.Add(key)) return;
            try { Database.GetData<T>(id, delegate(T data) { _preloading.Remove(key); }, delegate { _preloading.Remove(key); }); }
            catch { _preloading.Remove(key); throw; }
        }

        /// <summary>Reusable detached context: no NetworkIdentity and ownerless RPCs.</summary>
        internal CraftingTable Detached(int item)
        {
            // Only one proxy exists, so it cannot be handed out again until every active run has
            // completed.
            if (_active.Count != 0) throw new AutomationWaitException("A native collection is finishing.");
            if (_proxyRoot == null)
            {
                // The root is inactive and placed far from the play area, and the table gets empty
                // crafting data so it holds no items of its own.
                _proxyRoot = new GameObject("Brivaria QoL collection context");
                _proxyRoot.SetActive(false);
                // Persist the parent across scene loads and destroy it explicitly when
                // the owning session is disposed.
                UnityEngine.Object.DontDestroyOnLoad(_proxyRoot);
                _proxyRoot.transform.position = new Vector3(0, -4096, -4096);
                _proxy = _proxyRoot.AddComponent<CraftingTable>();
                _proxy.size = new Vector2Int(6, 6);
                AutomationNative.SetCraftingData(_proxy, new CraftingTableData { items = new List<ItemCraftInfo>(), completeItems = new List<ItemAmount>() });
            }
            // The id is reassigned on every call, so each caller must configure the proxy before
            // use.
            _proxy.id = item; return _proxy;
        }

        /// <summary>
        /// Needs 1 to MaxCollectionEntries completed items, all ready. The run captures the current
        /// player, character, save and world; OwnerValid later checks these by reference and
        /// requires the proxy root to still exist and stay inactive.
        /// </summary>
        internal Run Collect(CraftingTable table, CraftingTableData before, Action<Run> changed, Action<Run> finished)
        {
            if (_disposed) throw new ObjectDisposedException("AutomationCollection");
            if (before == null || before.completeItems == null || before.completeItems.Count < 1 || before.completeItems.Count > AutomationData.MaxCollectionEntries)
                throw new InvalidOperationException("Invalid automation collection batch.");
            if (!Ready(before.completeItems)) throw new InvalidOperationException("Native item data is still loading.");
            Run run = new Run { Table = table, Before = before, RequiredItems = new List<ItemAmount>(before.completeItems) };
            run.Changed = delegate { changed(run); }; run.Finished = delegate { finished(run); };
            Player owner = Player.Instance; CharacterData character = GameSave.CurrentCharacter;
            GameSave save = SingletonBehaviour<GameSave>.Instance; WorldData world = save.CurrentWorld;
            run.OwnerValid = delegate {
                return owner != null && owner.IsOwner && ReferenceEquals(Player.Instance, owner) &&
                    ReferenceEquals(GameSave.CurrentCharacter, character) &&
                    ReferenceEquals(SingletonBehaviour<GameSave>.Instance, save) &&
                    ReferenceEquals(save.CurrentWorld, world) && table != null &&
                    (ReferenceEquals(table, _proxy) ? _proxyRoot != null && !_proxyRoot.activeSelf : ObjectPicker.IsUsable(table));
            };
            _active.Add(run); Trace("Collection scheduled: station " + table.id + ", entries " + run.RequiredItems.Count);
            // If scheduling throws, the run is completed as failed so it leaves _active before the
            // exception propagates.
            try { _schedule(Advance(run)); }
            catch { run.Failed = true; Complete(run); throw; }
            return run;
        }

        /// <summary>
        /// Returns true with wait set to the value to yield, or false to end; any exception marks
        /// the run Failed and returns false instead of propagating.
        /// </summary>
        private bool Step(Run run, out object wait)
        {
            wait = null;
            try
            {
                if (_disposed || !run.OwnerValid()) throw new InvalidOperationException("Native collection context changed.");
                // Wait until the native item data has finished loading.
                if (!Ready(run.RequiredItems))
                {
                    // Waits up to ten unscaled seconds for data to load, yielding null each frame,
                    // then fails.
                    if (run.LoadingSince < 0) run.LoadingSince = UnityEngine.Time.unscaledTime;
                    if (UnityEngine.Time.unscaledTime - run.LoadingSince > 10) throw new InvalidOperationException("Native item data did not become ready.");
                    return true;
                }
                run.LoadingSince = -1;
                // Caps the native routine at 64 steps.
                if (run.Steps >= 64) throw new InvalidOperationException("Native collection step limit exceeded.");
                bool start = !run.Started;
                // The table's current data is kept so it can be put back after the first step.
                CraftingTableData staged = AutomationNative.Crafting(run.Table);
                // The previous current run is saved and restored, so nested steps on the same
                // thread keep their own context.
                Run previous = _current; _current = run;
                bool next;
                try
                {
                    // Only the first step swaps Before into the table, so the native collect sees
                    // those completed items, and then creates the routine.
                    if (start)
                    {
                        run.Opening = AutomationNative.IsOpening(run.Table);
                        run.Started = true;
                        AutomationNative.SetCraftingData(run.Table, run.Before);
                        run.Routine = (IEnumerator)AutomationMethods.StationCollect.Invoke(run.Table, null);
                    }
                    Trace("Collection step begin: station " + run.Table.id + ", step " + run.Steps); next = run.Routine.MoveNext(); run.Steps++; Trace("Collection step end: station " + run.Table.id + ", step " + run.Steps); if (next) wait = run.Routine.Current; return next;
                }
                finally
                {
                    // After the first step the staged data is restored and saved while _current
                    // still names this run, so the hooks still apply to this table during
                    // SaveMeta.
                    try { if (start) { Trace("Collection metadata restore begin: station " + run.Table.id); AutomationNative.SetCraftingData(run.Table, staged); run.Table.SaveMeta(); Trace("Collection metadata restore end: station " + run.Table.id); } }
                    finally { _current = previous; }
                }
            }
            catch (Exception exception) { run.Failed = true; Trace("Collection interrupted: " + exception.Message); return false; }
        }

        /// <summary>
        /// Removes the run from _active before cleanup so Detached works again, and calls Finished
        /// even if cleanup fails.
        /// </summary>
        private void Complete(Run run)
        {
            if (run.Done) return; run.Done = true; run.RoutineDone = true; _active.Remove(run);
            try
            {
                // Disposing the routine runs its pending finally blocks; the opening flag is
                // restored only if the routine was started.
                try { IDisposable disposable = run.Routine as IDisposable; if (disposable != null) disposable.Dispose(); if (run.Started && run.Table != null) AutomationNative.SetOpening(run.Table, run.Opening); }
                catch (Exception exception) { run.Failed = true; Trace("Collection cleanup: " + exception.Message); }
            }
            finally
            {
                if (run.MissedPickup != null) Trace("Collection pickup outside station rounding bounds: " + run.MissedPickup);
                Trace("Collection completed: captured stacks " + run.Items.Count + ", interrupted " + run.Failed);
                run.Finished();
            }
        }

        /// <summary>
        /// This is the iterator handed to the scheduler; its finally calls Complete whether the
        /// loop ends, Step fails, or the scheduler disposes it early.
        /// </summary>
        private IEnumerator Advance(Run run)
        {
            try
            {
                while (!run.Done)
                {
                    object wait;
                    if (!Step(run, out wait)) yield break;
                    yield return wait;
                }
            }
            finally { Complete(run); }
        }

        public void Dispose()
        {
            // Repeat calls do nothing; active runs are completed as failed over a copy, because
            // Complete removes entries from _active.
            if (_disposed) return; _disposed = true;
            try { foreach (Run run in _active.ToArray()) { run.Failed = true; Complete(run); } }
            finally
            {
                // Destroy is deferred by Unity, but the fields are cleared at once so OwnerValid
                // fails for the proxy.
                if (_proxyRoot != null) UnityEngine.Object.Destroy(_proxyRoot);
                _proxyRoot = null; _proxy = null;
                if (--_clients == 0) Hooks.UnpatchSelf();
            }
        }
    }
}
