/*
 * Shows a help tooltip with search syntax examples while the pointer is over or pressing this
 * element, and hides it on exit or when the element is disabled. It shares the global Tooltip and
 * only takes it when no item icon is held and the tooltip is free or already belongs to this
 * element.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Wish;

namespace MelveLin
{
    internal sealed class StashSearchHelp : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
    {
        private const string Examples =
            "<color=#F8F377>ore</color>  Find a name\n" +
            "<color=#F8F377>'copper ore'</color>  Match a phrase\n" +
            "<color=#F8F377>!copper</color>  Exclude a word\n" +
            "<color=#F8F377>/copper|iron/</color>  Match either word with regex\n" +
            "<color=#F8F377>/ore$/</color>  Match names ending in ore\n" +
            "<color=#F8F377>'Affinity: Currency'</color>  Filter by category\n" +
            "<color=#F8F377><noparse>'Sell Price: <200'</noparse></color>  Filter by price\n\n" +
            "Separate conditions with spaces to combine them.";

        public void OnPointerEnter(PointerEventData eventData) { Show(); }
        public void OnPointerExit(PointerEventData eventData) { Hide(); }
        public void OnPointerDown(PointerEventData eventData) { Show(); }

        private void Show()
        {
            var tooltip = Tooltip.Instance;
            // Do nothing while an item is being held or while another element owns the tooltip.
            if (tooltip == null || Inventory.CurrentItemIcon != null || (tooltip.CurrentIcon != null && tooltip.CurrentIcon != this)) return;
            tooltip.EnableTooltip(this);
            // The text is set only after checking ownership, in case EnableTooltip did not hand
            // the tooltip to this element.
            if (tooltip.CurrentIcon == this) tooltip.SetText("<align=left>Chest Search", Examples, 55);
        }
        internal void Hide()
        {
            var tooltip = Tooltip.Instance;
            if (tooltip != null && tooltip.CurrentIcon == this) tooltip.DisableTooltip(this);
        }
        /// <summary>
        /// Disabling the element hides its tooltip, so the help cannot stay on screen.
        /// </summary>
        private void OnDisable() { Hide(); }
    }
}
