/*
 * Keeps a stash's tabs, each with a name, colour, affinity categories, crafting and sort
 * preferences, expansion and per-slot items, and converts them to and from one string record
 * stored under a chest anchor key. Encode checks every tab and sets header flags only for features
 * in use. It then writes each tab's fields and a length-prefixed item page, and Base64s the result
 * behind a '1' or '0' item-presence prefix. Decode reverses this, rebuilding tabs through Add and
 * Edit so the same name, colour and affinity rules apply, and throws InvalidDataException on
 * anything out of range. AffinityIndex routes an item to the first tab that matches, checking
 * categories in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Wish;
using ZeroFormatter;

namespace MelveLin
{
    /// <summary>
    /// Per-tab state. Items is keyed by slot index, and AllowsCrafting, Capacity and Encode read
    /// these fields directly.
    /// </summary>
    internal sealed class StashTab
    {
        internal string Name;
        /// <summary>
        /// Edit keeps this in 0 to ColorCount-1 and stores WhiteColor as 0, so both encode
        /// identically.
        /// </summary>
        internal int Color;
        internal StashAffinity Affinities;
        /// <summary>
        /// Null means no explicit choice and falls back to AllowsCrafting's default. Encode stores
        /// null, false and true as 0, 1 and 2.
        /// </summary>
        internal bool? Crafting;
        internal bool Expanded;
        internal StashSort Sort;
        internal bool AutoSort;
        internal StashAddedOrder AddedOrder;
        internal Dictionary<short, InventoryItemData> Items = new Dictionary<short, InventoryItemData>();
    }

    internal sealed class StashTabsData
    {
        /// <summary>
        /// The header byte keeps the tab count in its low four bits, so MaxCount must stay below
        /// 16. FindAffinity also uses one bit per tab in its exclusion mask.
        /// </summary>
        internal const int DefaultCount = 4, MaxCount = 8, MaxName = 24, ColorCount = 11, WhiteColor = 8;
        internal const int ExpandedColumns = 12;
        /// <summary>
        /// 12 × 15 = 180 slots, against the legacy 16 × 15 = 240.
        /// </summary>
        internal const int ExpandedRows = 15, ExpandedCapacity = ExpandedColumns * ExpandedRows;
        internal const int LegacyExpandedColumns = 16;
        internal const int LegacyExpandedRows = 15, LegacyExpandedCapacity = LegacyExpandedColumns * LegacyExpandedRows;
        private const int MaxPageBytes = 262144;
        internal const int MaxRecordChars = 2820778;
        /// <summary>
        /// The first four are flags in the record's header byte. AutoSortFlag shares the top bit
        /// but lives in each tab's sort byte, which leaves the low seven bits for the StashSort
        /// value.
        /// </summary>
        private const byte CraftingFormat = 0b10000000, ExpansionFormat = 0b01000000, AffinityFormat = 0b00100000, SortFormat = 0b00010000, AutoSortFlag = 0b10000000;
        /// <summary>
        /// Edit and Decode reject any affinity with a bit inside UnknownMask.
        /// </summary>
        private const StashAffinity WildPlantMask = (StashAffinity)4223393531u, UnknownMask = (StashAffinity)4160749568u;
        /// <summary>
        /// For example, scene 3 at (10, -2, 0) with item 5 gives
        /// "MelveLin.StashTabs.v1.3.10.-2.0.5".
        /// </summary>
        internal static string Key(AutomationAnchor at) { return string.Format(CultureInfo.InvariantCulture, "MelveLin.StashTabs.v1.{0}.{1}.{2}.{3}.{4}", at.Scene, at.X, at.Y, at.Z, at.Item); }
        /// <summary>
        /// True for the empty default record and for any record whose prefix says it holds no
        /// items, so this is answered without decoding.
        /// </summary>
        internal static bool CanMove(string record) { return string.IsNullOrEmpty(record) || record[0] == '0'; }
        /// <summary>
        /// The inverse of Key: the key must be the one Key writes for the anchor read from it.
        /// </summary>
        internal static bool TryAnchor(string key, out AutomationAnchor at)
        {
            at = default(AutomationAnchor);
            // 22 is the length of the "MelveLin.StashTabs.v1." prefix.
            string[] parts = key != null && key.StartsWith("MelveLin.StashTabs.v1.", StringComparison.Ordinal) ? key.Substring(22).Split('.') : null;
            if (parts == null || parts.Length != 5) return false;
            int[] values = new int[5];
            for (int n = 0; n < 5; n++) if (!int.TryParse(parts[n], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out values[n])) return false;
            at = new AutomationAnchor { Scene = values[0], X = values[1], Y = values[2], Z = values[3], Item = values[4] };
            // The round trip rejects forms such as "03" or "+3", which parse but which Key never
            // produces.
            return Key(at) == key;
        }
        /// <summary>
        /// The shapes Encode writes: "" for an all-default stash, or '0'/'1' and Base64 of at least
        /// the header, within MaxRecordChars. The contents are left to Decode.
        /// </summary>
        internal static bool LooksLikeRecord(string record)
        {
            if (record == null || record.Length > MaxRecordChars) return false;
            if (record.Length == 0) return true;
            // Needs the prefix plus at least one payload character.
            if (record.Length < 2 || record[0] != '0' && record[0] != '1') return false;
            // A valid record always decodes to at least the header byte, so an empty payload is
            // rejected.
            try { return Convert.FromBase64String(record.Substring(1)).Length > 0; } catch (FormatException) { return false; }
        }
        internal static string DefaultName(int index) { return "Tab " + (index + 1).ToString(CultureInfo.InvariantCulture); }
        internal bool Add()
        {
            if (Tabs.Count >= MaxCount) return false;
            string name = DefaultName(Tabs.Count);
            // This tries the next ordinal name first, then "Tab 1", "Tab 2" and so on until a free
            // one turns up. With at most MaxCount - 1 existing tabs, the loop ends within MaxCount
            // candidates.
            for (int n = 0; Tabs.Exists(tab => tab.Name == name); n++) name = DefaultName(n);
            Tabs.Add(new StashTab { Name = name });
            return true;
        }
        internal bool DeleteEmpty(int index)
        {
            // Tab 0 is never deleted, and other tabs only while they hold no items.
            if (index <= 0 || index >= Tabs.Count || Tabs[index].Items.Count != 0) return false;
            Tabs.RemoveAt(index);
            return true;
        }
        /// <summary>
        /// An explicit Crafting value wins. Otherwise only tab 0 allows crafting, and only when
        /// legacyExcluded is false.
        /// </summary>
        internal bool AllowsCrafting(int index, bool legacyExcluded) { return Tabs[index].Crafting ?? index == 0 && !legacyExcluded; }
        internal int Capacity(int index, int normal) { return Tabs[index].Expanded ? ExpandedSize(normal, Tabs[index].Items) : normal; }
        internal static int ExpandedSize(int normal, Dictionary<short, InventoryItemData> items)
        {
            // With normal = 36 and every slot below 180, this gives 180. If normal is at least
            // 180, or any item sits in slot 180 or later, the 240-slot legacy grid is used
            // instead.
            return normal < ExpandedCapacity && CanCompact(items, ExpandedCapacity) ? ExpandedCapacity : LegacyExpandedCapacity;
        }
        internal static bool CanCompact(Dictionary<short, InventoryItemData> items, int capacity)
        {
            foreach (short slot in items.Keys) if (slot >= capacity) return false;
            return true;
        }
        internal bool HasAffinities { get { return Tabs.Exists(tab => tab.Affinities != StashAffinity.None); } }
        internal int AffinityIndex(StashAffinity item, int excludedTabs = 0)
        {
            // Category groups are tried in priority order: flowers, the wild-plant mask,
            // forageables, then food, fruits and elixirs, then museum. The first group with any
            // matching tab wins, even if a later group matches a lower tab index.
            int found = FindAffinity(item & StashAffinity.Flowers, excludedTabs);
            if (found >= 0) return found;
            found = FindAffinity(item & WildPlantMask, excludedTabs);
            if (found >= 0) return found;
            found = FindAffinity(item & StashAffinity.Forageables, excludedTabs);
            if (found >= 0) return found;
            found = FindAffinity(item & (StashAffinity.Food | StashAffinity.Fruits | StashAffinity.Elixirs), excludedTabs);
            return found >= 0 ? found : FindAffinity(item & StashAffinity.Museum, excludedTabs);
        }
        private int FindAffinity(StashAffinity categories, int excludedTabs)
        {
            if (categories == StashAffinity.None) return -1;
            for (int n = 0; n < Tabs.Count; n++)
                if ((excludedTabs & 1 << n) == 0 && (Tabs[n].Affinities & categories) != 0) return n;
            return -1;
        }
        internal void Edit(int index, string name, int color, StashAffinity affinities)
        {
            // All checks run before any field is written, so a throw leaves the tab unchanged.
            if (color < 0 || color >= ColorCount) throw new ArgumentOutOfRangeException("color");
            if ((affinities & UnknownMask) != 0) throw new ArgumentOutOfRangeException("affinities");
            name = (name ?? "").Trim();
            if (name.Length > MaxName || HasControl(name)) throw new ArgumentException("Use a single-line tab name.");
            var tab = Tabs[index];
            // A blank name reverts to the tab's default name.
            tab.Name = name.Length == 0 ? DefaultName(index) : name;
            tab.Color = color == WhiteColor ? 0 : color;
            tab.Affinities = affinities;
        }
        private static bool HasControl(string text) { foreach (char c in text) if (char.IsControl(c)) return true; return false; }
        internal string Encode(int capacity)
        {
            // A tab count other than DefaultCount alone makes the record non-empty.
            bool anyItems = false, anyExpansion = false, anyAffinities = false, anySort = false, settings = Tabs.Count != DefaultCount;
            for (int n = 0; n < Tabs.Count; n++)
            {
                var tab = Tabs[n];
                if (tab.Expanded)
                {
                    // Expansion is only valid for chests whose normal capacity is below the legacy
                    // 240.
                    if (capacity >= LegacyExpandedCapacity) throw new InvalidDataException("Invalid stash expansion.");
                }
                // For tab 0, slots below capacity are off limits, so when unexpanded it must be
                // empty and when expanded it may only use slots from capacity up to its expanded
                // size.
                ValidateItems(tab.Items, n == 0 ? capacity : 0, Capacity(n, capacity));
                anyItems |= tab.Items.Count > 0;
                // The wide affinity format is needed only when some tab has a bit other than Ores.
                // Otherwise each tab stores one bool, which Decode turns back into the raw value
                // 1.
                anyExpansion |= tab.Expanded; anyAffinities |= (tab.Affinities & ~StashAffinity.Ores) != 0; anySort |= tab.Sort != default(StashSort) || tab.AddedOrder != null || tab.AutoSort;
                settings |= tab.Name != DefaultName(n) || tab.Color != 0 || tab.Affinities != StashAffinity.None || tab.Crafting.HasValue;
            }
            // An all-default stash encodes as "", which Decode turns back into DefaultCount fresh
            // tabs.
            if (!anyItems && !settings && !anyExpansion && !anySort) return "";
            using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream))
            {
                // Five tabs using only expansion give 0x80 | 0x40 | 5 = 0xC5. CraftingFormat is
                // always set.
                writer.Write((byte)(CraftingFormat | (anyExpansion ? ExpansionFormat : 0) | (anyAffinities ? AffinityFormat : 0) | (anySort ? SortFormat : 0) | Tabs.Count));
                foreach (var tab in Tabs)
                {
                    writer.Write(tab.Name);
                    writer.Write((byte)tab.Color);
                    if (anyAffinities) writer.Write((uint)tab.Affinities);
                    else writer.Write(tab.Affinities == StashAffinity.Ores);
                    writer.Write((byte)(tab.Crafting.HasValue ? tab.Crafting.Value ? 2 : 1 : 0));
                    if (anyExpansion) writer.Write(tab.Expanded);
                    if (anySort)
                    {
                        writer.Write((byte)((byte)tab.Sort | (tab.AutoSort ? AutoSortFlag : 0)));
                        // -1 marks "no added order", and StashAddedOrder.Read returns null for it.
                        if (tab.AddedOrder == null) writer.Write((short)-1); else tab.AddedOrder.Write(writer);
                    }
                    // An empty tab writes length 0 and no page bytes.
                    byte[] page = tab.Items.Count == 0 ? new byte[0] : ZeroFormatterSerializer.Serialize(new ChestData { items = tab.Items, name = "" });
                    if (page.Length > MaxPageBytes) throw new InvalidDataException("There is too much item data in this stash tab.");
                    writer.Write(page.Length);
                    writer.Write(page);
                }
                return (anyItems ? "1" : "0") + Convert.ToBase64String(stream.ToArray());
            }
        }
        internal static StashTabsData Decode(string record, int capacity)
        {
            StashTabsData data = new StashTabsData();
            // Add supplies the default names "Tab 1" to "Tab 4".
            if (string.IsNullOrEmpty(record)) { for (int n = 0; n < DefaultCount; n++) data.Add(); return data; }
            if (record.Length > MaxRecordChars || record[0] != '0' && record[0] != '1') throw new InvalidDataException("The saved stash data could not be opened.");
            bool anyItems = false;
            using (var stream = new MemoryStream(Convert.FromBase64String(record.Substring(1))))
            using (var reader = new BinaryReader(stream))
            {
                byte header = reader.ReadByte();
                bool crafting = (header & CraftingFormat) != 0, expandable = (header & ExpansionFormat) != 0, affinities = (header & AffinityFormat) != 0, sortable = (header & SortFormat) != 0;
                // Clears the four flag bits, leaving the tab count.
                int count = header & ~(CraftingFormat | ExpansionFormat | AffinityFormat | SortFormat);
                // Encode always sets the crafting flag, so any other flag without it is rejected.
                if (count < 1 || count > MaxCount || (expandable || affinities || sortable) && !crafting) throw new InvalidDataException("Invalid stash tab count.");
                for (int n = 0; n < count; n++)
                {
                    // Each tab is added, then filled through Edit. Bad names, colours or
                    // affinities therefore raise Edit's ArgumentException types rather than
                    // InvalidDataException.
                    data.Add();
                    string name = reader.ReadString(); int color = reader.ReadByte();
                    StashAffinity affinityData = (StashAffinity)(affinities ? reader.ReadUInt32() : reader.ReadBoolean() ? 1u : 0);
                    if ((affinityData & UnknownMask) != 0) throw new InvalidDataException("Invalid stash affinity.");
                    data.Edit(n, name, color, affinityData);
                    if (crafting)
                    {
                        byte value = reader.ReadByte();
                        if (value > 2) throw new InvalidDataException("Invalid stash crafting preference.");
                        if (value != 0) data.Tabs[n].Crafting = value == 2;
                    }
                    if (expandable)
                    {
                        byte value = reader.ReadByte();
                        // The expansion byte must be 0 or 1, and 1 is refused when capacity is
                        // already 240 or more.
                        if (value > 1 || value == 1 && capacity >= LegacyExpandedCapacity) throw new InvalidDataException("Invalid stash expansion.");
                        data.Tabs[n].Expanded = value == 1;
                    }
                    if (sortable)
                    {
                        var tab = data.Tabs[n];
                        byte value = reader.ReadByte();
                        tab.AutoSort = (value & AutoSortFlag) != 0;
                        tab.Sort = (StashSort)(value & ~AutoSortFlag);
                        // Expanded is read before this point, so expanded tabs bound the order's
                        // length by the legacy capacity.
                        tab.AddedOrder = StashAddedOrder.Read(reader, tab.Expanded ? LegacyExpandedCapacity : capacity);
                        if (tab.Sort > StashSort.Newest || StashTabSort.UsesAddedOrder(tab.Sort) && tab.AddedOrder == null) throw new InvalidDataException("Invalid stash sort preference.");
                    }
                    int length = reader.ReadInt32();
                    // Checking the length against the remaining bytes stops ReadBytes from
                    // returning a short page.
                    if (length < 0 || length > MaxPageBytes || length > stream.Length - stream.Position) throw new InvalidDataException("Invalid stash tab contents.");
                    if (length == 0) continue;
                    ChestData page = AutomationStorage.Read(reader.ReadBytes(length));
                    // Decode bounds expanded tabs by the legacy 240 slots, while Encode checks
                    // them against the possibly smaller Capacity.
                    ValidateItems(page.items, n == 0 ? capacity : 0, data.Tabs[n].Expanded ? LegacyExpandedCapacity : capacity);
                    anyItems |= page.items.Count > 0;
                    foreach (var pair in page.items)
                    {
                        Item item = GameSaveConverter.ConvertItem(pair.Value.Item);
                        // The converted item must keep its ID.
                        if (item == null || item.ID() != pair.Value.Item.ID()) throw new InvalidDataException("An item in this stash is unavailable.");
                        data.Tabs[n].Items.Add(pair.Key, new InventoryItemData { Item = item, Amount = pair.Value.Amount });
                    }
                }
                // Trailing bytes are rejected, as is a prefix that disagrees with the contents,
                // such as '1' with no items or '0' with items.
                if (stream.Position != stream.Length || anyItems == CanMove(record)) throw new InvalidDataException("Invalid stash data.");
            }
            return data;
        }
        private static void ValidateItems(Dictionary<short, InventoryItemData> items, int firstSlot, int capacity)
        {
            // For example, firstSlot 36 and capacity 180 allow up to 144 items, in slots 36 to
            // 179.
            if (items == null || items.Count > capacity - firstSlot) throw new InvalidDataException("The stash no longer matches this chest's capacity.");
            foreach (var pair in items) if (pair.Key < firstSlot || pair.Key >= capacity || pair.Value == null || pair.Value.Item == null || pair.Value.Item.ID() <= 0 || pair.Value.Amount <= 0 || StoragePickupData.Reserved(pair.Value.Item.ID())) throw new InvalidDataException("Invalid item in the stash.");
        }
        /// <summary>
        /// List order is the tab index used everywhere, and Add and DeleteEmpty never remove tab 0.
        /// </summary>
        internal readonly List<StashTab> Tabs = new List<StashTab>();
    }
}
