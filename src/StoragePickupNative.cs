/*
 * Hooks the game's item, inventory, placement and decoration methods with Harmony prefixes so that
 * reserved carrier ids behave as packed chests. Initialize creates the catalog and installs the
 * patches once, keeping an error message if any target is missing. Most hooks return false to skip
 * the game method: packed items cannot be moved between slots, dropped, accepted by inventories or
 * removed, and they sell for nothing; chests and tiles the runtime reports as locked cannot be
 * opened, deleted or built over. The module's own removals set the shared Mutating flag so their
 * calls get through these hooks. Helpers capture and check chest contents, load carrier item data
 * and recreate a carrier in the hotbar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal static class StoragePickupNative
    {
        /// <summary>
        /// Once Catalog or Error is non-null, Initialize returns early, so patching is attempted at
        /// most once.
        /// </summary>
        internal static StoragePickupCatalog Catalog;
        internal static string Error;
        /// <summary>
        /// While this is true, RemoveAt, RemoveItem, Delete, NetworkDelete and PlaceWorld change
        /// their behaviour. RemoveCarrier saves and restores the previous value, so nested uses
        /// keep the flag set.
        /// </summary>
        internal static bool Mutating;
        static readonly Harmony Hooks = new Harmony("local.welmebex.sunhaven.melvelin.storage-pickup");
        /// <summary>
        /// Private game fields read by reflection. Initialize throws if any of them is missing.
        /// </summary>
        static readonly FieldInfo DatabaseTypes = typeof(PSS.Database).GetField("types", BindingFlags.Static | BindingFlags.NonPublic);
        static readonly FieldInfo Spot = typeof(Placeable).GetField("roundedMousePos", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo VariationField = typeof(Placeable).GetField("variation", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo CanPlace = typeof(Placeable).GetField("canBePlaced", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Carrier ids whose item data load is still in flight, so EnsureCarrier does not request
        /// the same id twice.
        /// </summary>
        static readonly HashSet<int> Loading = new HashSet<int>();
        /// <summary>
        /// Parcel whose source decoration DeleteParcel is removing right now. AllowsTabRemoval
        /// checks against it during that call.
        /// </summary>
        static StorageParcel _removing;
        static StoragePickupAssets _assets;

        internal static void Initialize(string path)
        {
            if (Catalog != null || Error != null) return;
            try
            {
                // ValidId writes into this private id-to-type map, so it must exist with exactly
                // this type.
                if (DatabaseTypes == null || DatabaseTypes.FieldType != typeof(Dictionary<int, Type>))
                    throw new MissingFieldException("Native item database types.");
                Catalog = new StoragePickupCatalog(path);
                Patch(typeof(PSS.Database).GetMethod("ValidID"), "ValidId");
                Patch(typeof(Player).GetMethod("SetUseItem", new Type[] { typeof(ushort), typeof(int), typeof(bool) }), "Equip");
                Patch(typeof(Placeable).GetMethod("PlaceDecoration", BindingFlags.Instance | BindingFlags.NonPublic), "Place");
                Patch(typeof(ItemIcon).GetMethod("ClickIcon", BindingFlags.Instance | BindingFlags.NonPublic), "IconClick");
                Patch(typeof(ItemIcon).GetMethod("PickupIcon"), "IconMove");
                Patch(typeof(ItemIcon).GetMethod("PickupCopyOfIcon"), "IconMove");
                Patch(typeof(ItemIcon).GetMethod("SwapItemIcons"), "SwapIcons");
                Patch(typeof(ItemIcon).GetMethod("MoveBetweenActionBar", BindingFlags.NonPublic | BindingFlags.Instance), "IconMove");
                Patch(typeof(Inventory).GetMethod("CanAcceptItem"), "Accept");
                Patch(typeof(Inventory).GetMethod("RemoveItemAt", new Type[] { typeof(int) }), "RemoveAt");
                Patch(typeof(Inventory).GetMethod("RemoveItemAt", new Type[] { typeof(int), typeof(int) }), "RemoveAt");
                Patch(typeof(Inventory).GetMethod("RemoveItem", new Type[] { typeof(Item), typeof(int), typeof(int) }), "RemoveItem");
                Patch(AutomationMethods.SpawnPickup, "Drop");
                Patch(AutomationMethods.StorageInteract, "Interact");
                Patch(AutomationMethods.DeleteDecoration, "Delete");
                Patch(typeof(NetworkWorld).GetMethod("DeleteDecoration", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(Vector3Int), typeof(Vector2Int), typeof(short) }, null), "NetworkDelete");
                Patch(typeof(GameManager).GetMethod("SetDecorationSubTile", new Type[] { typeof(Vector3Int), typeof(Decoration), typeof(byte), typeof(int).MakeByRefType(), typeof(bool), typeof(bool), typeof(bool), typeof(bool) }), "PlaceWorld");
                foreach (string name in new string[] { "SellPrice", "OrbSellPrice", "TicketSellPrice" }) Patch(typeof(NormalItem).GetMethod(name), "Price");
                if (Spot == null || VariationField == null || CanPlace == null) throw new MissingFieldException("Native placement fields.");
            }
            catch (Exception ex) { Error = "Currently unsupported storage pickup: " + ex.Message; throw; }
        }
        /// <summary>
        /// Installs the named static method of this class as a prefix. A target that reflection did
        /// not find throws MissingMethodException carrying the hook name.
        /// </summary>
        static void Patch(MethodInfo target, string method)
        {
            if (target == null) throw new MissingMethodException(method);
            Hooks.Patch(target, new HarmonyMethod(typeof(StoragePickupNative), method));
        }
        static bool Packed(Item item) { return item != null && StoragePickupData.Reserved(item.ID()); }

        /// <summary>
        /// For ids in the catalog, installs assets on first use, maps the id to ItemData in the
        /// database's type table, adds sell info, and reports the id as valid while skipping the
        /// game's check. Other ids fall through to the game.
        /// </summary>
        static bool ValidId(int __0, ref bool __result)
        {
            StorageCatalogEntry e;
            if (Catalog == null || !Catalog.Entries.TryGetValue(__0, out e)) return true;
            if (_assets == null) _assets = StoragePickupAssets.Install(Catalog);
            PSS.Database db = PSS.Database.Instance;
            if (db != null) ((Dictionary<int, Type>)DatabaseTypes.GetValue(db))[e.Id] = typeof(ItemData);
            EnsureInfo(e); __result = true; return false;
        }
        /// <summary>
        /// Adds a sell-info entry only if the id has none yet, named after the catalog entry and
        /// with a stack size of 1.
        /// </summary>
        static void EnsureInfo(StorageCatalogEntry e)
        {
            ItemInfoDatabase infos = SingletonBehaviour<ItemInfoDatabase>.Instance;
            if (infos != null && infos.allItemSellInfos != null && !infos.allItemSellInfos.ContainsKey(e.Id))
                infos.allItemSellInfos.Add(e.Id, new ItemSellInfo { name = "Packed " + e.Name, keyName = "", stackSize = 1, isMeal = false, itemType = ItemType.Normal });
        }
        /// <summary>
        /// Acts only for the local owning player and an in-range slot. If that slot holds a
        /// reserved id, the id passed to SetUseItem becomes the entry's BaseId, or 0 when the
        /// catalog has no entry for it.
        /// </summary>
        static void Equip(Player __instance, ref ushort __0, int __1)
        {
            if (__instance != Player.Instance || !__instance.IsOwner || __instance.Inventory == null || __1 < 0 || __1 >= __instance.Inventory.Items.Count) return;
            int id = __instance.Inventory.Items[__1].id; StorageCatalogEntry e;
            if (StoragePickupData.Reserved(id)) __0 = Catalog != null && Catalog.Entries.TryGetValue(id, out e) ? (ushort)e.BaseId : (ushort)0;
        }
        /// <summary>
        /// While a reserved id is selected, placement never runs the game's own logic. Without a
        /// runtime the player is told to wait. Otherwise the private cursor tile, placement flag
        /// and variation are read, and the runtime places at z 0 only when the flag allows it.
        /// </summary>
        static bool Place(Placeable __instance)
        {
            Player p = Player.Instance;
            if (p == null || __instance.Player != p || p.Inventory == null || p.ItemIndex < 0 || p.ItemIndex >= p.Inventory.Items.Count) return true;
            int id = p.Inventory.Items[p.ItemIndex].id; if (!StoragePickupData.Reserved(id)) return true;
            StoragePickupRuntime r = StoragePickupRuntime.Instance;
            if (r == null) { Tell("Packed storage is waiting for its original world."); return false; }
            Vector2Int spot = (Vector2Int)Spot.GetValue(__instance);
            if ((bool)CanPlace.GetValue(__instance)) r.Place(id, __instance, new Vector3Int(spot.x, spot.y, 0), (byte)VariationField.GetValue(__instance));
            return false;
        }
        static bool IconMove(ItemIcon __instance) { if (!Packed(__instance.item)) return true; Tell("Select the packed storage's hotbar slot and place it first."); return false; }
        /// <summary>
        /// Clicking a packed icon never picks it up. If nothing is held and the icon is in one of
        /// the player's first ten slots, the click selects that hotbar index instead. Clicking a
        /// normal icon is blocked only while a packed item is held.
        /// </summary>
        static bool IconClick(ItemIcon __instance)
        {
            if (!Packed(__instance.item)) return Inventory.CurrentItemIcon == null || !Packed(Inventory.CurrentItemIcon.item);
            if (Inventory.CurrentItemIcon == null && Player.Instance != null && __instance.slot != null && __instance.slot.inventory == Player.Instance.Inventory && __instance.slotIndex < 10)
            { var inv = Player.Instance.Inventory as PlayerInventory; if (inv != null) inv.SetIndex(__instance.slotIndex); }
            return false;
        }
        static bool SwapIcons(ItemIcon __0, ItemIcon __1) { return !Packed(__0.item) && !Packed(__1.item); }
        /// <summary>
        /// Reports that the inventory cannot accept a packed item, and sets the amount argument to
        /// 0.
        /// </summary>
        static bool Accept(Item __0, ref int __2, ref bool __result) { if (!Packed(__0)) return true; __2 = 0; __result = false; return false; }
        /// <summary>
        /// Blocks removing a packed item from the local player's own inventory. Mutating, a scene
        /// transition, the main-menu player, another inventory or an out-of-range index all fall
        /// through to the game.
        /// </summary>
        static bool RemoveAt(Inventory __instance, int __0) { return Mutating || GameManager.SceneTransitioning || Player.Instance == null || Player.Instance.IsMainMenuPlayer || __instance != Player.Instance.Inventory || __0 < 0 || __0 >= __instance.Items.Count || !Packed(__instance.Items[__0].item); }
        /// <summary>
        /// A packed item removed this way yields an empty list and stays in place unless Mutating
        /// is set.
        /// </summary>
        static bool RemoveItem(Item __0, ref List<ItemAmount> __result) { if (Mutating || !Packed(__0)) return true; __result = new List<ItemAmount>(); return false; }
        static bool Drop(Item __3) { return !Packed(__3); }
        static bool NetworkDelete() { return !Mutating; }
        static bool Price(NormalItem __instance, ref int __result) { if (!Packed(__instance)) return true; __result = 0; return false; }
        static bool Interact(Chest __instance) { return StoragePickupRuntime.Instance == null || !StoragePickupRuntime.Instance.Locked(AutomationNative.Anchor(__instance), __instance.Size.x, __instance.Size.y); }
        /// <summary>
        /// Builds an anchor from the tile and scene arguments and blocks deleting anything inside a
        /// locked area unless Mutating is set.
        /// </summary>
        static bool Delete(Vector3Int __0, Vector2Int __1, int __2)
        { if (!Mutating && StoragePickupRuntime.Instance != null) { var a = new AutomationAnchor { Scene = __2, X = __0.x, Y = __0.y, Z = __0.z }; return !StoragePickupRuntime.Instance.Locked(a, __1.x, __1.y); } return true; }
        /// <summary>
        /// Refuses to set a decoration over a locked area of the active scene. It returns null and
        /// passes the requested z back through the ref argument.
        /// </summary>
        static bool PlaceWorld(Vector3Int __0, Decoration __1, byte __2, ref int __3, ref Decoration __result)
        {
            Vector2Int size = __1.VariationSize(__2);
            if (Mutating || StoragePickupRuntime.Instance == null || !StoragePickupRuntime.Instance.Locked(new AutomationAnchor { Scene = ScenePortalManager.ActiveSceneIndex, X = __0.x, Y = __0.y, Z = __0.z }, size.x, size.y)) return true;
            __3 = __0.z; __result = null; return false;
        }
        internal static void Tell(string text) { if (StoragePickupRuntime.Instance != null) StoragePickupRuntime.Instance.Tell(text); }
        /// <summary>
        /// Only an exact Chest that is placed, not pre-placed, has a selling inventory and has a
        /// saved automation entry can be packed. The captured bytes are checked before they are
        /// returned.
        /// </summary>
        internal static byte[] Snapshot(Chest chest)
        {
            if (chest == null || chest.GetType() != typeof(Chest) || !chest.Placed || chest.IsPrePlaced || chest.sellingInventory == null || AutomationNative.Saved(AutomationNative.Anchor(chest)) == null) throw new InvalidOperationException("Currently unsupported storage type.");
            byte[] bytes = StoragePickupContents.Capture(AutomationNative.Storage(chest), chest.sellingInventory.Items);
            ValidateContents(bytes); return bytes;
        }
        /// <summary>
        /// Parses the bytes back into chest data. The data must not be in use and may hold at most
        /// 512 stacks with slot keys 0..511, non-negative amounts and ids, and no reserved id, so a
        /// packed chest cannot contain another packed chest.
        /// </summary>
        internal static void ValidateContents(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > StoragePickupData.MaxContents) throw new InvalidOperationException("Currently unsupported storage data size.");
            ChestData data = AutomationStorage.Read(bytes);
            if (data == null || data.items == null || data.inUse || data.items.Count > 512) throw new InvalidOperationException("Close storage before moving it.");
            foreach (KeyValuePair<short, InventoryItemData> stack in data.items)
            {
                InventoryItemData d = stack.Value;
                if (stack.Key < 0 || stack.Key >= 512 || d == null || d.Item == null || d.Amount < 0 || d.Item.ID() < 0 || StoragePickupData.Reserved(d.Item.ID()))
                    throw new InvalidOperationException("Currently unsupported storage contents.");
            }
        }

        /// <summary>
        /// An empty record is accepted without parsing. Otherwise Decode's result is discarded, so
        /// only an exception from it rejects the record.
        /// </summary>
        internal static void ValidateTabs(string record, byte[] contents)
        {
            if (record.Length != 0) StashTabsData.Decode(record, AutomationStorage.Read(contents).items.Count);
        }

        /// <summary>
        /// True only during DeleteParcel for the parcel at this exact source whose tab record
        /// matches.
        /// </summary>
        internal static bool AllowsTabRemoval(AutomationAnchor source, string record)
        {
            return _removing != null && _removing.Source.Equals(source) && _removing.Tabs == record;
        }

        /// <summary>
        /// Through the database callback, accepts only an exact Chest whose placeable is Placeable
        /// or a type named RotatablePlaceable and that cannot destroy decorations or be placed as a
        /// rug, on tables, on walls or in water. Anything else calls failed.
        /// </summary>
        internal static void Preload(int id, Action<Chest, Placeable> done, Action failed)
        {
            PSS.Database.GetData<ItemData>(id, delegate(ItemData item)
            {
                Placeable placeable = item.useItem as Placeable;
                Chest chest = placeable == null ? null : placeable.Decoration as Chest;
                if (chest == null || chest.GetType() != typeof(Chest) || (placeable.GetType() != typeof(Placeable) && placeable.GetType().Name != "RotatablePlaceable") ||
                    placeable._canDestroyDecorations || chest.placeableAsRug || chest.placeableOnTables || chest.placeableOnWalls || chest.placeableInWater) failed();
                else done(chest, placeable);
            }, failed);
        }

        internal static bool Near(AutomationAnchor a, Vector3 position)
        {
            // Tile units become world units by dividing by 6, and Y is also scaled and offset by
            // the position's z; for example, X 30 maps to 5. Distance is measured on the XY plane
            // only.
            Vector3 anchor = new Vector3(a.X / 6f, a.Y / 6f * 1.41421354f + position.z, position.z);
            return Vector2.Distance(anchor, position) < 5f;
        }

        /// <summary>
        /// Returns the first of the first ten slots with id 0 and amount 0, or -1 if there is none.
        /// </summary>
        internal static int EmptyHotbar()
        {
            Player p = Player.Instance; if (p == null || p.Inventory == null) return -1;
            for (int i = 0; i < Math.Min(10, p.Inventory.Items.Count); i++) if (p.Inventory.Items[i].id == 0 && p.Inventory.Items[i].amount == 0) return i;
            return -1;
        }
        /// <summary>
        /// Keeps exactly one carrier: the first matching slot stays with its amount clamped to 1,
        /// and later duplicates are removed. With none present, it needs an empty hotbar slot and
        /// the carrier's item data before it can add the item.
        /// </summary>
        internal static bool EnsureCarrier(StorageParcel parcel)
        {
            Catalog.Register(parcel);
            Inventory inv = Player.Instance.Inventory;
            int chosen = -1;
            for (int i = 0; i < inv.Items.Count; i++)
                if (inv.Items[i].id == parcel.Carrier)
                {
                    if (chosen < 0) { chosen = i; if (inv.Items[i].amount != 1) { inv.Items[i].amount = 1; inv.UpdateInventory(); } }
                    else RemoveCarrier(i);
                }
            if (chosen >= 0) return true;
            int slot = EmptyHotbar(); if (slot < 0) return false;
            // A load already in flight for this carrier returns false instead of requesting it
            // again.
            if (!Loading.Add(parcel.Carrier)) return false;
            StoragePickupRuntime runtime = StoragePickupRuntime.Instance;
            // synchronous is true only while GetData is running, and the finally clears it. Data
            // delivered inside the call lets the item be added at once, while a later callback
            // takes the reconcile path and this call returns false.
            bool synchronous = true, ready = false;
            try
            {
                PSS.Database.GetData<ItemData>(parcel.Carrier, delegate(ItemData data)
                {
                    Loading.Remove(parcel.Carrier);
                    // A late callback asks for a reconcile only if the runtime that started the
                    // load is still the current one.
                    if (synchronous) ready = data != null;
                    else if (data != null && runtime != null && StoragePickupRuntime.Instance == runtime) runtime.RequestReconcile();
                }, delegate() { Loading.Remove(parcel.Carrier); });
            }
            catch { Loading.Remove(parcel.Carrier); throw; }
            finally { synchronous = false; }
            if (!ready) return false;
            inv.AddItemToSpecificSlot(new NormalItem(parcel.Carrier), 1, slot);
            // Reports whether the slot really ended up holding the carrier.
            return inv.Items[slot].id == parcel.Carrier;
        }
        internal static string Owner(GameSave save)
        {
            // The catalog derives the owner from the save file name and the stored progress
            // string. The string is written back only when it differs.
            string name = save.CurrentSave == null ? null : Path.GetFileName(save.CurrentSave.fileName);
            string owner = Catalog.Owner(name, save.GetProgressStringCharacter("MelveLin.StoragePickup.Owner"));
            if (save.GetProgressStringCharacter("MelveLin.StoragePickup.Owner") != owner) save.SetProgressStringCharacter("MelveLin.StoragePickup.Owner", owner);
            return owner;
        }
        internal static void RemoveCarrier(int slot) { bool was = Mutating; Mutating = true; try { Player.Instance.Inventory.RemoveItemAt(slot); } finally { Mutating = was; } }
        /// <summary>
        /// Uses the source footprint for world moves and the parcel size otherwise. _removing is
        /// set for the duration of the delete and restored even if it throws, and the deleted event
        /// is raised afterwards by this method.
        /// </summary>
        internal static void DeleteParcel(StorageParcel p)
        {
            Vector3Int position = AutomationNative.Position(p.Source);
            Vector2Int size = new Vector2Int(p.WorldMove ? p.SourceWidth : p.Width, p.WorldMove ? p.SourceHeight : p.Height);
            StorageParcel was = _removing;
            _removing = p;
            try { SingletonBehaviour<GameManager>.Instance.DeleteDecorationFromRPC(position, size, p.Source.Scene); }
            finally { _removing = was; }
            if (GameManager.onDecorationDeleted != null) GameManager.onDecorationDeleted(position, size, (short)p.Source.Scene);
        }
    }
}
