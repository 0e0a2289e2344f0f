/*
 * Drives the plot planner during play. Each Update reads the planner hotkeys, projects the cursor
 * to a tile and feeds presses to PlotPlan. When anything visible changed, it rebuilds the preview
 * and the Title and Details text. RefreshMarkers diffs the new tiles against the markers on
 * screen, and LateUpdate shows queued markers at up to 128 per frame. Initialize must run first,
 * and any exception moves the component into a failed state through Fail.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelveLin
{
    /// <summary>
    /// The very low execution order makes this Update run ahead of scripts left at the default
    /// order in each frame.
    /// </summary>
    [DefaultExecutionOrder(-9000)]
    public sealed class PlotPlannerRuntime : MonoBehaviour
    {
        private readonly PlotPlan _plan = new PlotPlan();
        private readonly PlotPlannerStyle _style = new PlotPlannerStyle();
        /// <summary>
        /// _markers owns every marker ever created, for disposal; _free holds hidden ones for
        /// reuse; _active maps each shown tile to its marker.
        /// </summary>
        private readonly List<Marker> _markers = new List<Marker>();
        private readonly Stack<Marker> _free = new Stack<Marker>();
        private readonly Dictionary<PlotPoint, Marker> _active = new Dictionary<PlotPoint, Marker>();
        /// <summary>
        /// _wanted is the current tile set and _points the corner set; _removed and _pending are
        /// scratch and queue lists for RefreshMarkers and LateUpdate.
        /// </summary>
        private readonly HashSet<PlotPoint> _wanted = new HashSet<PlotPoint>(), _points = new HashSet<PlotPoint>();
        private readonly List<PlotPoint> _removed = new List<PlotPoint>(), _pending = new List<PlotPoint>();
        private List<PlotPoint> _cells = new List<PlotPoint>();
        private SettingsState _settings;
        private Func<bool> _blocked;
        private Action<Exception> _report;
        private MouseActionInput _mouseInput;
        private Wish.Player _player;
        private PlotPoint _lastMouse;
        private BorderTint _lastTint, _lastPointTint;
        private float _lastPreviewOpacity;
        /// <summary>
        /// _dirty forces a rebuild on the next Update; _hasMouse says whether _lastMouse holds a
        /// real preview point.
        /// </summary>
        private bool _show, _dirty = true, _failed, _disposed, _hasMouse;
        /// <summary>
        /// _drawn indexes the next entry of _pending, while _width, _height and _filled keep the
        /// last valid preview.
        /// </summary>
        private int _drawn, _width, _height;
        private bool _filled;
        private string _error;

        internal bool HasOverlay { get { return _show && _plan.PointCount != 0; } }
        internal string Title { get; private set; }
        internal string Details { get; private set; }
        internal int TileCount { get { return _cells.Count; } }
        internal bool Finished { get { return _plan.Finished; } }

        internal void Initialize(SettingsState settings, Func<bool> blocked, Action<Exception> report)
        {
            _settings = settings; _blocked = blocked; _report = report;
            // If mouse handling cannot be set up, Fail turns the planner off rather than letting
            // the error escape setup.
            try { _mouseInput = new MouseActionInput(ReserveMouse); }
            catch (Exception error) { Fail(error); }
        }
        private bool CanUse()
        {
            return !_disposed && !_failed && isActiveAndEnabled && _settings != null && _settings.PlannerEnabled && !_blocked() && GameplayGate.CanControl(Wish.Player.Instance, false);
        }
        private bool ReserveMouse()
        {
            // Claims the mouse only while a planner key is held or released and the planner is
            // usable; this is the predicate handed to MouseActionInput.
            return _settings != null && (HotkeyInput.MouseHeldOrReleased(_settings.KeyFor(HotkeyAction.PlannerPoint)) || HotkeyInput.MouseHeldOrReleased(_settings.KeyFor(HotkeyAction.PlannerClear))) && CanUse();
        }
        private void Update()
        {
            if (_settings == null || _disposed) return;
            try
            {
                Wish.Player currentPlayer = Wish.Player.Instance;
                // A different player instance starts from an empty plan.
                if (!ReferenceEquals(_player, currentPlayer)) { Clear(); _player = currentPlayer; }
                if (!_settings.PlannerEnabled) { Clear(); return; }
                // Being unusable only hides the markers and keeps the plan, whereas disabling the
                // planner clears it.
                if (!CanUse()) { Hide(); return; }
                if (HotkeyInput.Pressed(_settings.KeyFor(HotkeyAction.PlannerClear))) { Clear(); return; }
                bool add = HotkeyInput.Pressed(_settings.KeyFor(HotkeyAction.PlannerPoint));
                // With no corners, nothing shows until the add key is pressed.
                if (_plan.PointCount == 0 && !add) { Hide(); return; }
                PlotPoint mouse = _lastMouse;
                // A finished plot ignores the cursor and reuses the last preview point, unless a
                // press is starting a new plot.
                if (!_plan.Finished || add)
                {
                    Vector2Int projected;
                    if (!NativePlotBorder.TryProjectTile(Wish.Player.Instance, out projected)) { Hide(); return; }
                    mouse = new PlotPoint(projected.x, projected.y);
                }
                string error;
                // An error from Add stays in _error until the preview target moves.
                if (add) { _plan.Add(mouse, out error); _error = error; _dirty = true; }
                if (_plan.PointCount == 0) { Hide(); return; }
                if (!_show) { _show = true; _dirty = true; }
                PlotPoint preview = _plan.PreviewTarget(mouse);
                // Moving the target clears a stale error, except on the frame that raised it.
                if (!_plan.Finished && (!_hasMouse || !_lastMouse.Equals(preview))) { _dirty = true; if (!add) _error = null; }
                if (!_lastTint.Same(_settings.PlannerBorderTint) || !_lastPointTint.Same(_settings.PlannerPointTint) || _lastPreviewOpacity != _settings.PlannerPreviewOpacity) _dirty = true;
                // Nothing changed since the last build, so the markers already match.
                if (!_dirty) return;
                _dirty = false;
                _hasMouse = true; _lastMouse = preview;
                _lastTint = _settings.PlannerBorderTint; _lastPointTint = _settings.PlannerPointTint; _lastPreviewOpacity = _settings.PlannerPreviewOpacity;
                List<PlotPoint> cells; int width, height; bool filled;
                bool valid = _plan.Preview(mouse, out cells, out width, out height, out filled, out error);
                // An invalid preview leaves the last valid tiles and sizes on screen.
                if (valid) { _cells = cells; _width = width; _height = height; _filled = filled; }
                RefreshMarkers();
                Title = _plan.Finished ? "Plot Planner - Finished" : "Plot Planner - Preview";
                // The hint line prefers the stored add error, then the preview error, then usage
                // text. A 3×3 square reads "X: 3 tiles Y: 3 tiles" and "Total: 9 tiles | 4
                // points".
                Details = "X: " + _width + " tiles    Y: " + _height + " tiles\n" +
                    (_filled || _plan.Finished ? "Total: " : "Outline: ") + _cells.Count + " tiles  |  " + _plan.PointCount + " points" + (valid ? "" : "\nPrevious valid preview shown") +
                    "\nFirst tile: (" + _plan.Start.X + ", " + _plan.Start.Y + ")" +
                    "\n" + (_error ?? error ?? (_plan.Finished ? "Press " + HotkeyInput.Label(_settings.KeyFor(HotkeyAction.PlannerPoint)) + " to start a new plot." : "Press again on the last point to finish.")) +
                    "\nAdd: " + HotkeyInput.Label(_settings.KeyFor(HotkeyAction.PlannerPoint)) + "   Clear: " + HotkeyInput.Label(_settings.KeyFor(HotkeyAction.PlannerClear));
            }
            catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// Tiles no longer wanted are hidden and pooled, and kept ones are recoloured for their
        /// corner or border role and finished state. _pending is then refilled for LateUpdate.
        /// </summary>
        private void RefreshMarkers()
        {
            _wanted.Clear(); foreach (PlotPoint p in _cells) _wanted.Add(p);
            _plan.CopyPointsTo(_points);
            // Removals are gathered first because the dictionary cannot change while it is being
            // enumerated.
            _removed.Clear();
            foreach (KeyValuePair<PlotPoint, Marker> item in _active)
            {
                if (!_wanted.Contains(item.Key)) _removed.Add(item.Key);
                else item.Value.Recolor(PlotPlannerStyle.Tint(_settings, _points.Contains(item.Key), _plan.Finished));
            }
            foreach (PlotPoint key in _removed) { Marker marker = _active[key]; marker.Border.Hide(); _free.Push(marker); _active.Remove(key); }
            _pending.Clear();
            // Corners that are also tiles are queued ahead of all tiles so they appear first;
            // their repeats are skipped later as already active.
            foreach (PlotPoint point in _points) if (_wanted.Contains(point)) _pending.Add(point);
            _pending.AddRange(_cells);
            // Restarts drawing from the head of the new queue.
            _drawn = 0;
        }
        private void LateUpdate()
        {
            if (!_show || _disposed || _failed) return;
            try
            {
                if (!CanUse()) { Hide(); return; }
                int batch = 0;
                // The 128 cap spreads a large plot over several frames; only newly shown markers
                // count toward it.
                while (_drawn < _pending.Count && batch < 128)
                {
                    PlotPoint cell = _pending[_drawn++];
                    if (_active.ContainsKey(cell)) continue;
                    Marker marker;
                    if (_free.Count != 0) marker = _free.Pop();
                    else { marker = new Marker { Border = new NativePlotBorder(transform, _style.Material, PlotPlannerStyle.MarkerScale) }; _markers.Add(marker); }
                    BorderTint tint = PlotPlannerStyle.Tint(_settings, _points.Contains(cell), _plan.Finished);
                    // If showing fails, the marker goes back to the pool before the error reaches
                    // Fail.
                    try { marker.Border.Show(new Vector2Int(cell.X, cell.Y), tint); }
                    catch { marker.Border.Hide(); _free.Push(marker); throw; }
                    marker.Tint = tint; _active.Add(cell, marker); batch++;
                }
            }
            catch (Exception error) { Fail(error); }
        }
        private void Hide()
        {
            if (_show)
            {
                foreach (Marker marker in _active.Values) { marker.Border.Hide(); _free.Push(marker); }
                _active.Clear();
            }
            // Setting _dirty makes the next visible frame rebuild the markers and the queue.
            _show = false; _dirty = true;
        }
        internal void Clear()
        {
            Hide();
            _plan.Clear(); _cells.Clear(); _hasMouse = false;
            _drawn = _width = _height = 0; _filled = false; _error = null;
            _pending.Clear(); _wanted.Clear(); _points.Clear(); _removed.Clear();
            Title = Details = null;
        }
        private void Fail(Exception error)
        {
            // Runs once; afterwards CanUse and LateUpdate check _failed, so the planner stays off.
            if (_failed) return; _failed = true; Clear();
            if (_mouseInput != null) { _mouseInput.Dispose(); _mouseInput = null; }
            if (_report != null) _report(error);
        }
        internal void Shutdown()
        {
            // Runs once, then disposes every marker ever created, pooled or shown, and the shared
            // material.
            if (_disposed) return; _disposed = true; Clear();
            if (_mouseInput != null) { _mouseInput.Dispose(); _mouseInput = null; }
            foreach (Marker marker in _markers) marker.Border.Dispose();
            _markers.Clear(); _free.Clear(); _style.Dispose();
        }
        private void OnDisable() { Clear(); }
        private void OnDestroy() { Shutdown(); }
        /// <summary>
        /// Losing focus hides the markers but keeps the plan.
        /// </summary>
        private void OnApplicationFocus(bool focused) { if (!focused) Hide(); }
        /// <summary>
        /// Recolor touches the border only when the tint actually changes, and keeps the stored
        /// Tint in step.
        /// </summary>
        private sealed class Marker { internal NativePlotBorder Border; internal BorderTint Tint; internal void Recolor(BorderTint tint) { if (!Tint.Same(tint)) { Border.TintMouse(tint); Tint = tint; } } }
    }
}
