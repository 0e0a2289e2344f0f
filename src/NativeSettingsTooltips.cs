/*
 * Hides the tooltip popup that is currently shown when the mouse is inside the given settings
 * panel but outside that popup's own icon, which leaves a stale tooltip visible.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal static class NativeSettingsTooltips
    {
        internal static void ClearStale(GameObject panel)
        {
            // Skipped under controller input, where the mouse position does not drive the tooltip.
            if (panel == null || !panel.activeInHierarchy ||
                MouseVisualManager.UsingController) return;
            Tooltip tooltip = Tooltip.Instance;
            if (tooltip == null) return;
            Popup popup = tooltip.CurrentIcon as Popup;
            if (popup == null) return;
            RectTransform settings = panel.transform as RectTransform;
            RectTransform icon = popup.transform as RectTransform;
            if (settings == null || icon == null) return;
            Canvas canvas = panel.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for RectTransformUtility. Other
            // render modes use the canvas's world camera.
            Camera camera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvas.worldCamera;
            Vector2 mouse = MouseVisualManager.mousePosition;
            // Both rectangles are tested with the same camera, and the popup is disabled only when
            // the mouse is in the panel and off the icon.
            if (RectTransformUtility.RectangleContainsScreenPoint(settings, mouse, camera) &&
                !RectTransformUtility.RectangleContainsScreenPoint(icon, mouse, camera))
                tooltip.DisableTooltip(popup);
        }
    }
}
