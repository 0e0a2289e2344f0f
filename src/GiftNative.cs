/*
 * Lets a player give one stack of items to another player by reusing the game's own gifting
 * inventory mode and mailbox. OpenPicker puts the inventory into gifting mode. Selection and Take
 * read and remove whatever sits in slot 64. Deliver either places the received stack straight into
 * the backpack or files it as a letter when it will not fit. Harmony hooks installed by Install
 * supply a letter asset for gift mail names and move the attached items into the inventory when
 * the letter is opened. Every inventory or mail change is rolled back to a snapshot if a later
 * step throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Wish;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
namespace MelveLin
{
    internal static class GiftNative
    {
        private const BindingFlags Fields = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Gift mail names are this prefix, a 32-character id, a dot and the encoded sender;
        /// OwnMail relies on exactly that layout.
        /// </summary>
        private const string MailPrefix = "MelveLin.Gift.";
        /// <summary>
        /// Picker state shared by OpenPicker, BeforeGive and ReleasePicker; a non-null _picker
        /// means a gift picker is open, and _single holds the slot flag to restore.
        /// </summary>
        private static PlayerInventory _picker;
        private static Slot _slot;
        private static bool _single;
        private static Action _closed;
        /// <summary>
        /// Reflection handles to non-public game members; Install refuses to patch anything if any
        /// of them is missing.
        /// </summary>
        private static readonly MethodInfo Give = typeof(PlayerInventory).GetMethod("GiveGift", Fields);
        private static readonly FieldInfo CurrentMail = typeof(Mailbox).GetField("currentMail", Fields);
        private static readonly FieldInfo CurrentName = typeof(Mailbox).GetField("currentMailName", Fields);
        /// <summary>
        /// Letter assets built for gift mail, keyed by mail name, so repeated GetMail calls return
        /// the same object.
        /// </summary>
        private static readonly Dictionary<string, MailAsset> Letters = new Dictionary<string, MailAsset>();

        /// <summary>
        /// Patches four game methods: GiveGift is intercepted for the picker, GetMail gains gift
        /// letters, and OpenMail and FinishOpeningMail handle the mailbox side.
        /// </summary>
        internal static void Install(Harmony hooks)
        {
            if (Give == null || CurrentMail == null || CurrentName == null)
                throw new MissingMemberException("Native player gifting or mail is unavailable.");
            hooks.Patch(Give, new HarmonyMethod(typeof(GiftNative), nameof(BeforeGive)));
            hooks.Patch(typeof(MailManager).GetMethod(nameof(MailManager.GetMail)), postfix: new HarmonyMethod(typeof(GiftNative), nameof(Letter)));
            hooks.Patch(typeof(Mailbox).GetMethod("OpenMail", Fields), postfix: new HarmonyMethod(typeof(GiftNative), nameof(Opened)));
            hooks.Patch(typeof(Mailbox).GetMethod("FinishOpeningMail", Fields), prefix: new HarmonyMethod(typeof(GiftNative), nameof(Claim)));
        }

        /// <summary>
        /// Strips angle brackets, turns line breaks into spaces and keeps at most 48 characters;
        /// null becomes "Player", so "A&lt;b&gt;\nC" becomes "Ab C".
        /// </summary>
        internal static string Clean(string name)
        {
            string text = (name ?? "Player").Replace("<", "").Replace(">", "").Replace("\r", " ").Replace("\n", " ");
            return text.Substring(0, Math.Min(text.Length, 48));
        }
        internal static void Notice(string text, int item = 0)
        {
            NotificationStack n = SingletonBehaviour<NotificationStack>.Instance;
            if (n) n.SendNotification(text, item, 0, false, false);
        }
        /// <summary>
        /// Accepts only a payload that decodes to exactly one entry with an item ID of at least 1,
        /// outside 60000–60002, and an amount from 1 to 999999; anything else throws.
        /// </summary>
        internal static ItemAmount Read(byte[] bytes)
        {
            List<ItemAmount> list = AutomationNative.Items(bytes);
            if (list.Count != 1 || list[0] == null || list[0].item == null || list[0].item.ID() < 1 ||
                (list[0].item.ID() >= 60000 && list[0].item.ID() <= 60002) || list[0].amount < 1 || list[0].amount > 999999)
                throw new InvalidOperationException("Choose one item type and a valid quantity.");
            return list[0];
        }
        /// <summary>
        /// Serialises the stack in slot 64, or returns null when the slot is missing or empty. The
        /// size limit and Read validation run only when not returning, so an item already taken
        /// back is never rejected.
        /// </summary>
        internal static byte[] Selection(bool returning = false)
        {
            PlayerInventory inventory = Player.Instance.PlayerInventory;
            if (!inventory || inventory.Items == null || inventory.Items.Count <= 64) return null;
            SlotItemData data = inventory.Items[64];
            if (data == null || data.item == null || data.item.ID() == 0 || data.amount < 1) return null;
            byte[] bytes = AutomationNative.Items(new List<ItemAmount> { new ItemAmount { item = data.item, amount = data.amount } });
            if (!returning) { if (bytes.Length > 4096) throw new InvalidOperationException("This item's saved data is too large to send as a gift."); Read(bytes); }
            return bytes;
        }
        internal static bool CanReceive { get {
            return Player.Instance != null && !GameManager.SceneTransitioning && !GameplayGate.GameUiOpen &&
                !GameplayGate.TextInput && !Cutscene.Active && !Inventory.CurrentItemIcon; } }
        /// <summary>
        /// Picking is allowed only when no picker is open, gifting mode is off, and slot 64 exists,
        /// has a UI slot and is currently empty.
        /// </summary>
        internal static bool CanPick { get {
            PlayerInventory inventory = Player.Instance == null ? null : Player.Instance.PlayerInventory;
            return _picker == null && inventory != null && !inventory.GiftMode && inventory.Items != null && inventory.Items.Count > 64 && inventory.Items[64] != null &&
                inventory.Items[64].slot != null && (inventory.Items[64].item == null || inventory.Items[64].item.ID() == 0 || inventory.Items[64].amount < 1); } }
        /// <summary>
        /// Saves the slot's single-item flag before clearing it so a whole stack can be dropped in.
        /// If opening the inventory or entering gifting mode throws, ReleasePicker restores that
        /// state before the exception propagates.
        /// </summary>
        internal static void OpenPicker(Action closed)
        {
            PlayerInventory inventory = Player.Instance.PlayerInventory;
            if (!CanPick) throw new InvalidOperationException("Close the current inventory activity before choosing a gift.");
            _picker = inventory; _slot = inventory.Items[64].slot;
            _single = _slot.onlyAcceptSingleItem; _closed = closed;
            try { UIHandler.Instance.OpenInventory(0, true, false); _slot.onlyAcceptSingleItem = false;
                inventory.SetGiftingMode(true, null); }
            catch { ReleasePicker(); throw; }
        }
        /// <summary>
        /// Harmony prefix on GiveGift: for the inventory this picker opened it returns false so the
        /// native gift step is skipped, while any other inventory proceeds normally.
        /// </summary>
        private static bool BeforeGive(PlayerInventory __instance)
        {
            if (_picker != __instance) return true;
            // The callback is copied first because ReleasePicker clears _closed.
            Action a = _closed; ReleasePicker(); if (a != null) a(); return false;
        }
        internal static void ReleasePicker()
        {
            PlayerInventory inventory = _picker; _picker = null; _closed = null;
            if (_slot != null) _slot.onlyAcceptSingleItem = _single; _slot = null;
            // Removes the GiveGift handler bound to this inventory from OnInventoryClosed before
            // leaving gifting mode.
            if (inventory != null) { UIHandler.OnInventoryClosed -= (UnityEngine.Events.UnityAction)Delegate.CreateDelegate(typeof(UnityEngine.Events.UnityAction), inventory, Give); inventory.SetGiftingMode(false, null); }
        }
        internal static string Description(byte[] bytes)
        {
            ItemAmount v = Read(bytes); return "x" + v.amount + " " + ObjectNames.ItemLabel(v.item.ID());
        }
        /// <summary>
        /// Rechecks that slot 64 still holds the same serialised stack, removes it, then runs
        /// persist. If removal or persist throws, the saved item and amount are loaded back into
        /// slot 64 and saved before rethrowing.
        /// </summary>
        internal static void Take(byte[] expected, Action persist)
        {
            if (!AutomationNative.Equal(Selection(), expected)) throw new InvalidOperationException("Your selected gift changed. Choose it again.");
            PlayerInventory inventory = Player.Instance.PlayerInventory; SlotItemData old = inventory.Items[64];
            InventoryItemData backup = new InventoryItemData { Item = old.item, Amount = old.amount };
            try { inventory.RemoveItemAt(64); persist(); }
            catch { inventory.LoadInventory(new Dictionary<short, InventoryItemData> { { 64, backup } }); inventory.UpdateInventory(); inventory.SavePlayerInventory(); throw; }
        }
        /// <summary>
        /// Spreads the gift over the first at most 50 backpack slots, or returns null if it cannot
        /// all fit. With 30 items, a stack limit of 20, 15 already in slot 2 and empty slots 5 and
        /// 7, the result is {2:20, 5:20, 7:5}.
        /// </summary>
        private static Dictionary<short, InventoryItemData> Plan(ItemAmount gift)
        {
            Inventory inventory = Player.Instance.Inventory;
            int left = gift.amount; var plan = new Dictionary<short, InventoryItemData>();
            int top = Math.Min(Math.Min(inventory.maxSlots, inventory.Items.Count), 50); string id = AutomationNative.ItemKey(gift.item);
            for (int pass = 0; pass < 2 && left > 0; pass++) for (int i = 0; i < top && left > 0; i++)
            {
                SlotItemData s = inventory.Items[i]; if (s == null || !s.slot || s.slot.removeQuality || !s.slot.ValidateItem(gift.item.ID())) continue;
                // Pass 0 tops up existing stacks with the same item key; pass 1 fills empty slots
                // only.
                bool empty = s.item == null || s.item.ID() == 0; if (pass == 0 ? empty || AutomationNative.ItemKey(s.item) != id : !empty) continue;
                // The per-slot cap is the item's stack limit, lowered to 1 for single-item slots
                // and to numberOfItemToAccept for specific-item slots.
                int cap = AutomationNative.StackLimit(gift.item); if (s.slot.onlyAcceptSingleItem) cap = Math.Min(cap, 1);
                if (s.slot.onlyAcceptSpecificItem) cap = Math.Min(cap, s.slot.numberOfItemToAccept);
                int before = empty ? 0 : s.amount, add = Math.Min(Math.Max(0, cap - before), left);
                if (add == 0) continue; plan[(short)i] = new InventoryItemData { Item = Utilities.DeepCloneItem(gift.item), Amount = before + add }; left -= add;
            }
            return left == 0 ? plan : null;
        }
        private static string MailName(string id, string sender)
        {
            // Base64 uses '_' and '-' in place of '/' and '+', which Letter reverses when
            // decoding.
            return MailPrefix + id + "." + Convert.ToBase64String(Encoding.UTF8.GetBytes(Clean(sender))).Replace('/', '_').Replace('+', '-');
        }
        private static bool OwnMail(string name)
        {
            // Requires a valid 32-character id right after the prefix, then a dot, at least one
            // character after it and a total length of at most 240.
            return name != null && name.StartsWith(MailPrefix, StringComparison.Ordinal) && name.Length <= 240 &&
                name.Length > MailPrefix.Length + 33 && GiftParcel.GuidValue(name.Substring(MailPrefix.Length, 32)) && name[MailPrefix.Length + 32] == '.';
        }
        /// <summary>
        /// Postfix on GetMail that fills in a letter only when the game found none and the name is
        /// gift mail. An undecodable sender falls back to "Another player".
        /// </summary>
        private static void Letter(string name, ref MailAsset __result)
        {
            if (__result != null || !OwnMail(name)) return;
            MailAsset asset;
            if (!Letters.TryGetValue(name, out asset) || !asset)
            {
                string sender = "Another player";
                try { sender = Clean(Encoding.UTF8.GetString(Convert.FromBase64String(name.Substring(MailPrefix.Length + 33).Replace('_', '/').Replace('-', '+'))));
                } catch (FormatException) { }
                asset = ScriptableObject.CreateInstance<MailAsset>(); asset.name = name; asset.senderName = sender;
                asset.keyMessage = asset.keySenderName = asset.keyPostScript = ""; asset.message = "A gift from " + sender + ".\n\nYour items are attached. Make room in your inventory before collecting them."; asset.signOff = "From,\n"; asset.postScript = "";
                // Once 256 letters are cached, every cached asset is destroyed and the cache is
                // emptied before adding the new one.
                if (Letters.Count >= 256) { foreach (MailAsset old in Letters.Values) if (old) UnityEngine.Object.Destroy(old); Letters.Clear(); }
                Letters[name] = asset;
            }
            __result = asset;
        }
        /// <summary>
        /// Received payloads are validated unless removePicker is set, in which case slot 64 is
        /// also emptied. Returns true when the gift went to the mailbox instead of the backpack.
        /// </summary>
        internal static bool Deliver(GiftParcel parcel, Action persist, bool removePicker = false)
        {
            ItemAmount gift = removePicker ? AutomationNative.Items(parcel.Items)[0] : Read(parcel.Items); Inventory inventory = Player.Instance.Inventory;
            Dictionary<short, InventoryItemData> plan = Plan(gift); bool toMailbox = plan == null; var original = new Dictionary<short, InventoryItemData>();
            if (plan != null) foreach (KeyValuePair<short, InventoryItemData> p in plan) { SlotItemData s = inventory.Items[p.Key]; original[p.Key] = new InventoryItemData { Item = s.item, Amount = s.amount }; }
            if (removePicker) { SlotItemData s = inventory.Items[64]; original[64] = new InventoryItemData { Item = s.item, Amount = s.amount }; }
            // Originals of every touched slot and any existing mail entry are captured first so
            // the catch block can restore them exactly.
            string name = MailName(parcel.Id, parcel.FromName); var letters = GameSave.CurrentCharacter.Mail; MailData old; bool had = letters.TryGetValue(name, out old);
            try
            {
                if (removePicker) inventory.RemoveItemAt(64);
                // An existing letter with the same name is left as is, so a repeated delivery does
                // not replace it.
                if (toMailbox) { if (!had) letters[name] = new MailData { items = new List<ItemAmount> { gift } }; }
                else inventory.LoadInventory(plan);
                inventory.NeedToRecalculateAmounts(gift.item.ID()); inventory.UpdateInventory(); persist(); return toMailbox;
            }
            catch { inventory.LoadInventory(original); if (had) letters[name] = old; else letters.Remove(name); inventory.NeedToRecalculateAmounts(gift.item.ID()); inventory.UpdateInventory(); Player.Instance.PlayerInventory.SavePlayerInventory(); throw; }
        }
        /// <summary>
        /// Postfix on OpenMail that stores the opened gift's MailData back under its name in the
        /// character's mail.
        /// </summary>
        private static void Opened(Mailbox __instance)
        {
            string name = CurrentName.GetValue(__instance) as string; MailData opened = CurrentMail.GetValue(__instance) as MailData;
            if (OwnMail(name) && opened != null) GameSave.CurrentCharacter.Mail[name] = opened;
        }
        /// <summary>
        /// Prefix on FinishOpeningMail that clears the mailbox's current mail for gift letters
        /// before the native method runs, then delivers the items here. If they do not fit, the
        /// letter stays in the mailbox with a notice.
        /// </summary>
        private static void Claim(Mailbox __instance)
        {
            string name = CurrentName.GetValue(__instance) as string; MailData letter = CurrentMail.GetValue(__instance) as MailData;
            if (!OwnMail(name) || letter == null) return; CurrentMail.SetValue(__instance, null);
            GameSave game = SingletonBehaviour<GameSave>.Instance; var letters = GameSave.CurrentCharacter.Mail; letters[name] = letter;
            if (letter.items == null || letter.items.Count != 1 || Plan(letter.items[0]) == null) { Notice("Gift kept in your mailbox. Make room in your inventory first."); return; }
            ItemAmount gift = letter.items[0]; Inventory inventory = Player.Instance.Inventory;
            var plan = Plan(gift); var original = new Dictionary<short, InventoryItemData>();
            foreach (KeyValuePair<short, InventoryItemData> p in plan) { SlotItemData s = inventory.Items[p.Key]; original[p.Key] = new InventoryItemData { Item = s.item, Amount = s.amount }; }
            // The letter is removed and the game saved only after the inventory update succeeds;
            // on failure the slots and the letter are restored.
            try { inventory.LoadInventory(plan); inventory.NeedToRecalculateAmounts(gift.item.ID()); inventory.UpdateInventory(); letters.Remove(name); game.SaveGame(); game.WriteCharacterToFile(false); Notice("Collected " + Description(AutomationNative.Items(letter.items)) + " from your mailbox.", gift.item.ID()); }
            catch (Exception ex) { inventory.LoadInventory(original); inventory.NeedToRecalculateAmounts(gift.item.ID()); inventory.UpdateInventory(); letters[name] = letter; Player.Instance.PlayerInventory.SavePlayerInventory(); Notice("Gift remains in your mailbox: " + ex.Message); }
        }
    }
}
