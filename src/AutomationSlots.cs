/*
 * Captures a chest's per-slot acceptance rules into versioned bytes, so transfers can run later
 * without the live chest. Capture writes one record per slot, Read parses and validates those
 * records into Rule entries, and Capacity answers how many of an item a given slot will hold.
 */
using System;
using System.IO;
using Wish;

namespace MelveLin
{
    internal sealed class AutomationSlots
    {
        private Rule[] _rules;
        internal int Count { get { return _rules.Length; } }

        internal static byte[] Capture(Chest chest, int slots)
        {
            // The slot count must equal the smaller of maxSlots and the item list length, so
            // stored rules never describe a resized chest.
            if (!AutomationNative.Supported(chest) || chest.sellingInventory == null
                || slots != Math.Min(chest.sellingInventory.maxSlots, chest.sellingInventory.Items.Count))
                throw new AutomationWaitException("Storage capacity changed. Link it again.");
            using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream))
            {
                // Layout: version 1, slot count, then 9 bytes per slot made of a flag byte, an
                // item id and a count.
                writer.Write(1); writer.Write(slots);
                for (int index = 0; index < slots; index++)
                {
                    var native = chest.sellingInventory.Items[index].slot;
                    byte flags = 0;
                    int item = 0, count = 0;
                    // Flag 1 marks a slot that accepts nothing: it is null, is a Slot subclass,
                    // removes quality or requires armour.
                    if (native == null || native.GetType() != typeof(Slot) || native.removeQuality || native.requireArmorType)
                    {
                        flags = 1;
                    }
                    else
                    {
                        if (native.onlyAcceptSingleItem) flags |= 2;
                        if (native.onlyAcceptSpecificItem)
                        {
                            // Bit 4 stores the one item id the slot accepts and a count that is
                            // never negative.
                            flags |= 4; item = native.serializedItemToAccept.id; count = Math.Max(0, native.numberOfItemToAccept);
                        }
                        if (native.requireFood) flags |= 8;
                        if (native.requireEquipment) flags |= 16;
                    }
                    writer.Write(flags); writer.Write(item); writer.Write(count);
                }
                return stream.ToArray();
            }
        }

        internal static AutomationSlots Read(byte[] bytes, int slots)
        {
            if (bytes == null || bytes.Length == 0) throw new AutomationWaitException("Visit the linked room once to enable background transfers.");
            // 512 slots take 8 + 512 × 9 = 4616 bytes, so anything over 8192 cannot be a valid
            // record.
            if (bytes.Length > 8192) throw new InvalidDataException("Invalid background storage rules.");
            using (var stream = new MemoryStream(bytes)) using (var reader = new BinaryReader(stream))
            {
                if (reader.ReadInt32() != 1 || slots < 1 || slots > 512 || reader.ReadInt32() != slots) throw new InvalidDataException("Invalid background storage capacity.");
                var set = new AutomationSlots { _rules = new Rule[slots] };
                for (int index = 0; index < slots; index++)
                {
                    var rule = new Rule { Flags = reader.ReadByte(), Item = reader.ReadInt32(), Count = reader.ReadInt32() };
                    // Only bits 1 to 16 may be set, meaning values up to 31.
                    if ((rule.Flags & ~31) != 0 || rule.Count < 0) throw new InvalidDataException("Invalid background slot restriction.");
                    set._rules[index] = rule;
                }
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected background storage rules.");
                return set;
            }
        }

        /// <summary>
        /// An id-locked slot with item 10 and count 5 gives min(99, 5) = 5 for item 10 with a stack
        /// limit of 99, and 0 for any other item. A single-item slot gives at most 1 even when
        /// id-locked. The index is not range-checked here.
        /// </summary>
        internal int Capacity(int index, Item item)
        {
            var rule = _rules[index];
            if ((rule.Flags & 1) != 0) return 0;
            if ((rule.Flags & 4) != 0 && rule.Item != item.ID()) return 0;
            if (((rule.Flags & 8) != 0 && item.Type != ItemType.Food) || ((rule.Flags & 16) != 0 && item.Type != ItemType.Equipment)) return 0;
            int stackLimit = AutomationNative.StackLimit(item);
            if ((rule.Flags & 2) != 0) return Math.Min(1, stackLimit);
            return (rule.Flags & 4) == 0 ? stackLimit : Math.Min(stackLimit, rule.Count);
        }

        private sealed class Rule { internal byte Flags; internal int Item; internal int Count; }
    }
}
