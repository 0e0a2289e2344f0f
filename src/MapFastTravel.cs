/*
 * Adds a paid fast-travel button to the game map's location panel by hooking Wish.Map with
 * Harmony. Opening a location runs Selected, which looks up a catalog place from the map's region
 * and the image's location key, then builds a MapTravelUi from the map's own controls. The map's
 * Update postfix refreshes the button at most every 0.2 seconds. Closing, changing region or
 * disabling the map removes it. Every hook goes through the single static _current instance, and
 * an exception during setup, selection or refresh unpatches all hooks and switches the feature off
 * for good. MapTravelArrival picks the nearest clear landing point around a place's target.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using System;
using System.Reflection;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Wish;
using Button = UnityEngine.UI.Button;

namespace MelveLin
{
    internal sealed class MapFastTravel : MonoBehaviour
    {
        /// <summary>
        /// UnpatchSelf removes only the patches registered under this id.
        /// </summary>
        private readonly Harmony _hooks = new Harmony("local.welmebex.sunhaven.melvelin.maptravel");
        /// <summary>
        /// Initialize refuses a second instance while this is set, and Fail and OnDestroy clear it
        /// only while it still points here.
        /// </summary>
        private static MapFastTravel _current;
        /// <summary>
        /// If any of these private-field lookups comes back null, Initialize fails before anything
        /// is patched.
        /// </summary>
        private static readonly FieldInfo Region = AccessTools.Field(typeof(Wish.Map), "townType");
        private static readonly FieldInfo Back = AccessTools.Field(typeof(Wish.Map), "closeMapDescriptionButton");
        private static readonly FieldInfo Frame = AccessTools.Field(typeof(Wish.Map), "nelvariMapButton");
        private static readonly FieldInfo Style = AccessTools.Field(typeof(Wish.Map), "locationDescriptionTMP");
        private SettingsState _settings;
        private Action<Exception> _report;
        private MapTravelNative _native;
        private MapTravelTrip _trip;
        private Wish.Map _map;
        private LocationName _location;
        private MapImage _image;
        private MapTravelPlace _place;
        private MapTravelUi _ui;
        /// <summary>
        /// _next throttles map refreshes and _retry spaces trip ticks. Both are compared with
        /// unscaled time, so a zero time scale does not stall them.
        /// </summary>
        private float _next, _retry;
        /// <summary>
        /// _suspended follows OnDisable and OnEnable and can recover, while _failed is set only by
        /// Fail and is never reset.
        /// </summary>
        private bool _suspended, _failed;

        internal void Initialize(SettingsState settings, Func<bool> blocked, Action<Exception> report)
        {
            _settings = settings;
            _report = report;
            _native = new MapTravelNative(blocked, Report);
            _trip = new MapTravelTrip(_native);
            try
            {
                // Throwing here lands in the catch, so Fail reports the error and removes any
                // patches already applied.
                if (_current != null || Region == null || Back == null || Frame == null || Style == null)
                    throw new InvalidOperationException("Native map travel controls are unavailable.");
                // Harmony binds __1 to OpenLocation's second argument, the LocationName.
                _hooks.Patch(AccessTools.Method(typeof(Wish.Map), "OpenLocation", new[] { typeof(string), typeof(LocationName) }), postfix: new HarmonyMethod(typeof(MapFastTravel), nameof(Selected)));
                // These three prefixes share Closed, so the button is dropped before the map
                // closes the description, switches town or is disabled.
                _hooks.Patch(AccessTools.Method(typeof(Wish.Map), "CloseLocation", Type.EmptyTypes), prefix: new HarmonyMethod(typeof(MapFastTravel), nameof(Closed)));
                _hooks.Patch(AccessTools.Method(typeof(Wish.Map), "SetTownType", new[] { typeof(TownType) }), prefix: new HarmonyMethod(typeof(MapFastTravel), nameof(Closed)));
                _hooks.Patch(AccessTools.Method(typeof(Wish.Map), "OnDisable", Type.EmptyTypes), prefix: new HarmonyMethod(typeof(MapFastTravel), nameof(Closed)));
                _hooks.Patch(AccessTools.Method(typeof(Wish.Map), "Update", Type.EmptyTypes), postfix: new HarmonyMethod(typeof(MapFastTravel), nameof(NativeTick)));
                _current = this;
            }
            catch (Exception error) { Fail(error); }
        }

        private static void Selected(Wish.Map __instance, LocationName __1)
        {
            MapFastTravel owner = _current;
            if (owner == null || owner._suspended || owner._failed) return;
            try
            {
                // Clearing first means a location without a map image leaves no button from the
                // previous selection.
                owner.Clear();
                if (__1 == null || __1.mapImage == null) return;
                owner._map = __instance;
                owner._location = __1;
                owner._image = __1.mapImage;
                owner._place = MapTravelCatalog.Find(Region.GetValue(__instance).ToString(), owner._image.locationKey);
                owner.Refresh();
            }
            catch (Exception error) { owner.Fail(error); }
        }

        private static void Closed(Wish.Map __instance)
        {
            MapFastTravel owner = _current;
            // Only the map that owns the current selection is cleared, and other Map instances are
            // ignored.
            if (owner != null && owner._map == __instance) owner.Clear();
        }

        private static void NativeTick(Wish.Map __instance)
        {
            MapFastTravel owner = _current;
            if (owner == null || owner._failed || owner._suspended || owner._map != __instance || Time.unscaledTime < owner._next) return;
            owner._next = Time.unscaledTime + .2f;
            try { owner.Refresh(); }
            catch (Exception error) { owner.Fail(error); }
        }

        /// <summary>
        /// This becomes false when the map is inactive, the image has moved to another location, or
        /// the current region now maps to a different place.
        /// </summary>
        private bool SelectedNow { get { return _map != null && _map.gameObject.activeInHierarchy && _location != null && _image != null && _image.locationName == _location && _place == MapTravelCatalog.Find(Region.GetValue(_map).ToString(), _image.locationKey); } }

        private void Refresh()
        {
            if (!SelectedNow) { Clear(); return; }
            // Turning the setting off keeps the selection, so turning it back on restores the
            // button at the next refresh.
            if (!_settings.MapFastTravelEnabled) { RemoveUi(); return; }
            if (_ui == null)
            {
                Button back = Back.GetValue(_map) as Button;
                Button frame = Frame.GetValue(_map) as Button;
                TMP_Text style = Style.GetValue(_map) as TMP_Text;
                // The button is built once per selection with Go as its click handler, and later
                // refreshes only update its state.
                _ui = new MapTravelUi(back, frame == null ? null : frame.GetComponent<Image>(), style, Go);
            }
            _ui.Button.interactable = _trip.CanGo(_place);
            // Label precedence runs: no place, repair needed, not allowed, then gold below
            // MapTravelTrip.Cost.
            _ui.Price.text = _place == null ? "Unavailable" : _native.NeedsRepair(_place) ? "Repair first" : !_native.Allows(_place) ? "Locked" : _native.Gold < MapTravelTrip.Cost ? "Need 500 gold" : "500 gold";
        }

        private void Go()
        {
            // Go checks the selection again because a click can land between throttled refreshes.
            if (_suspended || _failed || !_settings.MapFastTravelEnabled || !SelectedNow) return;
            try { _trip.Go(_place); }
            catch (Exception error) { Report(error); _native.Notice("Fast travel could not finish. Please try again."); }
        }

        private void Update()
        {
            // This runs on this component rather than the map, so a busy trip keeps ticking once a
            // second after the map closes.
            if (_trip == null || !_trip.Busy || Time.unscaledTime < _retry) return;
            _retry = Time.unscaledTime + 1f;
            _trip.Tick();
        }
        private void RemoveUi() { if (_ui != null) _ui.Dispose(); _ui = null; }
        private void Clear() { RemoveUi(); _map = null; _location = null; _image = null; _place = null; _next = 0; }
        private void Report(Exception error) { if (_report != null) _report(error); }
        /// <summary>
        /// Fail is idempotent. It clears the UI, removes every hook and releases _current before
        /// reporting.
        /// </summary>
        private void Fail(Exception error) { if (_failed) return; _failed = true; Clear(); _hooks.UnpatchSelf(); if (_current == this) _current = null; Report(error); }
        /// <summary>
        /// After Clear, NativeTick ignores the map until the next OpenLocation rebuilds the
        /// selection.
        /// </summary>
        private void OnDisable() { _suspended = true; Clear(); }
        private void OnEnable() { _suspended = false; }
        private void OnDestroy() { Clear(); _hooks.UnpatchSelf(); if (_current == this) _current = null; }
    }
    internal static class MapTravelArrival
    {
        /// <summary>
        /// Checks a 17 by 17 grid of offsets: one unit per column in x and 1.4142135 per row in y,
        /// kept inside the place bounds and tested with clear. It keeps the offset with the
        /// smallest column²+row², and on ties the one scanned first. For example, with the target
        /// blocked, (column -1, row 0) beats (column 0, row 1). If no offset is clear it returns
        /// false with x and y at the target.
        /// </summary>
        internal static bool Find(MapTravelPlace place, Func<float, float, bool> clear, out float x, out float y)
        {
            x = place.TargetX; y = place.TargetY; float best = float.MaxValue; bool found = false;
            for (int column = -8; column <= 8; column++)
            {
                for (int row = -8; row <= 8; row++)
                {
                    float distance = column * column + row * row;
                    if (distance >= best) continue;
                    float nextX = place.TargetX + column, nextY = place.TargetY + row * 1.4142135f;
                    if (nextX < place.MinX || nextX > place.MaxX || nextY < place.MinY || nextY > place.MaxY || !clear(nextX, nextY)) continue;
                    found = true; best = distance; x = nextX; y = nextY;
                }
            }
            return found;
        }
    }
}
