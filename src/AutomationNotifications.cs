/*
 * Adds a chest's colour icon, or a rewritten transfer label, to notifications that this mod sends.
 * The constructor installs one Harmony postfix on Notification.SetupNotification, which all
 * instances share and count through _clients. Send and Transfer put a thread-static Appearance in
 * place only while they call NotificationStack.SendNotification. The postfix ApplyIcon reads that
 * Appearance and changes the notification only when its text matches. Dispose releases the
 * instance's share of the patch and unpatches when the last enabled instance goes.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Wish;

namespace MelveLin
{
    internal sealed class AutomationNotifications : IDisposable
    {
        /// <summary>
        /// These reflection handles are null when a private field is not found, and the code checks
        /// for that before each use.
        /// </summary>
        private static readonly FieldInfo HasColors = typeof(Chest).GetField("hasColors", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Icons = typeof(Chest).GetField("chestIcons", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Icon = typeof(Notification).GetField("notificationImage", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo IconObject = typeof(Notification).GetField("notificationImageGameObject", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Label = typeof(Notification).GetField("notificationTextTMP", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Quantity = typeof(Notification).GetField("amountTMP", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// The text property is looked up on the field's declared type, so it is null whenever
        /// Label is null.
        /// </summary>
        private static readonly PropertyInfo LabelText = Label == null ? null : Label.FieldType.GetProperty("text");
        private static readonly PropertyInfo QuantityText = Quantity == null ? null : Quantity.FieldType.GetProperty("text");
        /// <summary>
        /// UnpatchSelf on this id removes only the patches made under it, which lets every instance
        /// share one patch set.
        /// </summary>
        private static readonly Harmony Hooks = new Harmony("local.welmebex.sunhaven.melvelin.automation.notifications");
        /// <summary>
        /// This counts instances that finished construction, so the patch is made once, by the
        /// first of them.
        /// </summary>
        private static int _clients;
        /// <summary>
        /// Each thread keeps its own value, so a notification raised on another thread never sees
        /// this one's Appearance.
        /// </summary>
        [ThreadStatic]
        private static Appearance _appearance;
        /// <summary>
        /// Only an enabled instance decrements _clients, which makes a second Dispose, or a Dispose
        /// after a failed setup, do nothing.
        /// </summary>
        private bool _enabled;

        internal AutomationNotifications(Action<string> trace)
        {
            try
            {
                // Missing icon fields return early with _enabled left false, so Send always falls
                // back to the plain notification. The label fields are checked in Transfer
                // instead.
                if (HasColors == null || Icons == null || Icon == null || IconObject == null) return;
                if (_clients == 0)
                {
                    // Matching the exact parameter types picks one overload, whose second (string)
                    // and fifth (float) arguments ApplyIcon binds as __1 and __4.
                    var setup = typeof(Notification).GetMethod("SetupNotification", new[] { typeof(Transform), typeof(string), typeof(Sprite), typeof(int), typeof(float) });
                    if (setup == null) return;
                    Hooks.Patch(setup, postfix: new HarmonyMethod(typeof(AutomationNotifications), "ApplyIcon"));
                }
                _clients++;
                _enabled = true;
            }
            catch (Exception ex)
            {
                // A failure while making the first patch removes anything it partly applied.
                // Patches that other live instances own are left alone.
                if (_clients == 0) Hooks.UnpatchSelf();
                if (trace != null) trace("Custom storage notification icon unavailable: " + ex.Message);
            }
        }

        private static Sprite ChestIcon(Chest chest)
        {
            if (chest == null || HasColors == null || Icons == null || !(bool)HasColors.GetValue(chest)) return null;
            var data = AutomationNative.Storage(chest);
            var icons = Icons.GetValue(chest) as Sprite[];
            // The colour must index the chest's icon array: with 8 icons, colour 3 gives icons[3],
            // while -1 or 8 give null.
            return data != null && icons != null && data.color >= 0 && data.color < icons.Length ? icons[data.color] : null;
        }

        internal void Send(NotificationStack stack, string text, int item, Chest chest)
        {
            Sprite sprite = null;
            // A reflection or storage error here only drops the icon and does not stop the
            // notification.
            if (_enabled) try { sprite = ChestIcon(chest); } catch { }
            // Without a chest icon, the notification gets the item id so the game shows the item's
            // own picture.
            if (sprite == null) { stack.SendNotification(text, item, 0, false, false); return; }
            // The previous value is restored in finally, so a nested send or an exception cannot
            // leave a stale Appearance for later notifications.
            var previous = _appearance;
            _appearance = new Appearance { Text = text, Sprite = sprite };
            // Item 0 is passed so the postfix, not the game, supplies the image.
            try { stack.SendNotification(text, 0, 0, false, false); }
            finally { _appearance = previous; }
        }

        internal void Transfer(NotificationStack stack, string key, string itemName, string destination, int item, int amount)
        {
            // Without the label reflection this composes an equivalent label and leaves the amount
            // to the game.
            if (!_enabled || LabelText == null || QuantityText == null) { stack.SendNotification("Automation: " + itemName + " to " + destination, item, amount, false, false); return; }
            var previous = _appearance;
            // The key is both the sent text and the match value, so the postfix can tell this
            // notification apart from any other raised meanwhile.
            _appearance = new Appearance { Text = key, TransferItem = itemName, Destination = destination };
            try { stack.SendNotification(key, item, amount, false, false); }
            finally { _appearance = previous; }
        }

        /// <summary>
        /// Harmony binds __1 to the text argument and __4 to the fifth, float argument. A
        /// notification whose text differs from the current Appearance is left as the game built
        /// it.
        /// </summary>
        private static void ApplyIcon(Notification __instance, string __1, float __4)
        {
            var data = _appearance;
            if (data == null || data.Text != __1) return;
            if (data.TransferItem != null)
            {
                var label = Label.GetValue(__instance);
                var quantity = Quantity.GetValue(__instance);
                if (label == null || quantity == null) return;
                // The float is rounded to a whole number, so 12.4 and "Wood" to "Bin" become
                // "Automation: x12 Wood to Bin".
                LabelText.SetValue(label, "Automation: x" + __4.ToString("0", CultureInfo.CurrentCulture) + " " + data.TransferItem + " to " + data.Destination, null);
                // The amount is already inside the label, so the separate amount text is emptied.
                QuantityText.SetValue(quantity, string.Empty, null);
                return;
            }
            if (data.Sprite == null) return;
            var image = Icon.GetValue(__instance) as Image;
            var gameObject = IconObject.GetValue(__instance) as GameObject;
            if (image == null || gameObject == null) return;
            image.sprite = data.Sprite;
            // The chest sprite keeps its proportions, and its image object is switched on in case
            // the game left it hidden.
            image.preserveAspect = true;
            gameObject.SetActive(true);
        }

        private sealed class Appearance
        {
            internal string Text;
            internal string TransferItem;
            internal string Destination;
            internal Sprite Sprite;
        }

        public void Dispose()
        {
            // _enabled is cleared before the count drops, so each instance decrements at most
            // once.
            if (!_enabled) return;
            _enabled = false;
            if (--_clients == 0) Hooks.UnpatchSelf();
        }
    }
}
