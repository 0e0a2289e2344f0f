/*
 * Drives a NativePlotBorder each frame. Update restores it, and LateUpdate, ordered late at 30000,
 * either hides it or tints the tool border and shows or clears the mouse-tile highlight.
 */
using System;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>Owns only border lifetime; placement/highlight rules stay in NativePlotBorder.</summary>
    [DefaultExecutionOrder(30000)]
    public sealed class PlotBorderRuntime : MonoBehaviour
    {
        SettingsState _settings;
        OverlayVisibility _visibility;
        Func<bool> _blocked;
        Action<Exception> _report;
        NativePlotBorder _border;
        bool _failed;

        internal void Initialize(SettingsState settings, OverlayVisibility visibility, Func<bool> blocked, Action<Exception> report)
        {
            _settings = settings; _visibility = visibility; _blocked = blocked; _report = report;
            // Initialize must run first; until the border exists, every callback returns or does
            // nothing.
            _border = new NativePlotBorder(transform, null, 1f);
        }

        void Update() { if (_border != null) _border.Restore(); }

        void LateUpdate()
        {
            if (_border == null) return;
            // One exception latches _failed, which keeps the border hidden for this component's
            // lifetime after the error is reported once.
            try {
                var mouse = Input.mousePosition;
                // Hides everything when the feature or overlay is off, the cursor is outside the
                // window, or play is paused, ending, sleeping, transitioning, in a cutscene or on
                // a controller.
                if (_failed || !_settings.BorderEnabled || !_visibility.IsVisible || !Application.isFocused
                    || mouse.x < 0 || mouse.y < 0 || mouse.x >= Screen.width || mouse.y >= Screen.height
                    || _blocked() || Player.Instance == null || Player.Instance.IsMainMenuPlayer || !Player.Instance.IsOwner
                    || Player.Instance.Dying || Player.Instance.Sleeping || GameManager.SceneTransitioning
                    || Cutscene.Active || Cutscene.WithinMultipartCutscene || MouseVisualManager.UsingController) { _border.Hide(); return; }
                _border.TintTool(Player.Instance, _settings.ToolBorderTint);
                Vector2Int tile;
                // Without a tile under the mouse, only the mouse part is hidden and the tool tint
                // stays.
                if (NativePlotBorder.TryGetTile(Player.Instance, out tile)) _border.Show(tile, _settings.MouseBorderTint);
                else _border.HideMouse();
            }
            catch (Exception ex) { _failed = true; _border.Hide(); _report(ex); }
        }

        internal void Clear() { if (_border != null) _border.Hide(); }
        /// <summary>
        /// Shutdown disposes and drops the border, after which all callbacks do nothing; Clear only
        /// hides it.
        /// </summary>
        internal void Shutdown() { if (_border != null) _border.Dispose(); _border = null; }
        void OnDisable() { Clear(); }
        void OnDestroy() { Shutdown(); }
        void OnApplicationFocus(bool focused) { if (!focused) Clear(); }
    }
}
