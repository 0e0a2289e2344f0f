/*
 * Checks for and consumes one Ring item in the local player's inventory. Both members scan only
 * the first 50 slots, further bounded by the inventory's slot count and list length.
 */
using System;
using System.Collections.Generic;
using Wish;

namespace MelveLin
{
  // Vanilla's exact proposal consumable. Ring 6107 is harmless until the
  // explicit in-game proposal path consumes one unit.
  internal static class MarriageNative
  {
    internal const int Ring = 6107;

    internal static bool HasRing {
      get {
        PlayerInventory inv = Player.Instance == null ? null : Player.Instance.PlayerInventory;
        if (inv == null) return false;
        int limit = Math.Min(50, Math.Min(inv.maxSlots, inv.Items.Count));
        // Any slot holding at least one Ring makes this true.
        for (int i = 0; i < limit; i++) { SlotItemData d = inv.Items[i]; if (d != null && d.item != null && d.item.ID() == Ring && d.amount > 0) return true; }
        return false;
      }
    }

    /// <summary>
    /// Takes one ring from the first matching slot, removing the item when that slot held one, then
    /// runs persist. If any step throws, persist included, the slot's old item and amount are
    /// reloaded, the inventory is saved and the exception is rethrown. It throws when no ring is
    /// found.
    /// </summary>
    internal static void ConsumeRing(Action persist) {
      PlayerInventory inv = Player.Instance.PlayerInventory;
      int limit = Math.Min(50, Math.Min(inv.maxSlots, inv.Items.Count));
      for (short slot = 0; slot < limit; slot++) {
        SlotItemData data = inv.Items[slot];
        if (data == null || data.item == null || data.item.ID() != Ring || data.amount < 1) continue;
        InventoryItemData old = new InventoryItemData { Item = data.item, Amount = data.amount };
        InventoryItemData next = new InventoryItemData { Item = data.item, Amount = data.amount - 1 };
        try {
          if (next.Amount == 0) inv.RemoveItemAt(slot);
          else inv.LoadInventory(new Dictionary<short, InventoryItemData> { { slot, next } });
          inv.NeedToRecalculateAmounts(data.item.ID()); inv.UpdateInventory(); persist();
        } catch {
          inv.LoadInventory(new Dictionary<short, InventoryItemData> { { slot, old } });
          inv.NeedToRecalculateAmounts(data.item.ID()); inv.UpdateInventory(); inv.SavePlayerInventory();
          throw;
        }
        return;
      }
      throw new InvalidOperationException("Carry a vanilla Engagement Ring in your inventory to propose.");
    }
  }

}
