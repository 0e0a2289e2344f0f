using System;
using System.Reflection;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Drives one cast of a borrowed rod from a shortcut key: hold to charge, release to cast,
    /// press again to reel. The key's press, hold and release reach the rod's own UseDown1, Use1
    /// and UseUp1, so the native rod does the charging, casting and reeling. The flow finishes
    /// once the cast is out and the rod has gone idle again.
    /// </summary>
    internal sealed class FishingFlow
    {
        private enum Stage { Idle, Charging, Cast, Done }
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Non-public rod members are looked up by name; a failed lookup leaves null, and
        /// BindingsAvailable then keeps fishing off.
        /// </summary>
        private static readonly FieldInfo Charging = typeof(FishingRod).GetField("_startCastingLine", Hidden);
        private static readonly FieldInfo Fishing = typeof(FishingRod).GetField("_fishing", Hidden);
        private static readonly FieldInfo Collecting = typeof(FishingRod).GetField("_collectingReward", Hidden);
        private static readonly FieldInfo CanUse = typeof(FishingRod).GetField("_canUseFishingRod", Hidden);
        private static readonly MethodInfo CancelAnimation = typeof(FishingRod).GetMethod("CancelFishingAnimation", Hidden, null, Type.EmptyTypes, null);
        private static readonly MethodInfo HidePower = typeof(FishingRod).GetMethod("DisableFishingPowerSlider", Hidden, null, Type.EmptyTypes, null);
        private static readonly bool Bound = Flag(Charging) && Flag(Fishing) && Flag(Collecting) && Flag(CanUse)
            && CancelAnimation != null && HidePower != null
            && Declared("UseDown1") && Declared("Use1") && Declared("UseUp1");
        /// <summary>
        /// The rod the running flow holds. One flow runs at a time, like the session that owns it.
        /// </summary>
        private static FishingFlow _current;
        private readonly FishingRod _rod;
        private readonly int _key;
        private readonly Func<float> _minimumDelay;
        private Stage _stage;
        private bool _stopRequested;
        private float _idleAfter;
        private bool _wasHeld;

        internal FishingFlow(FishingRod rod, int actionKey, Func<float> minimumDelay)
        {
            _rod = rod;
            _key = actionKey;
            _minimumDelay = minimumDelay;
        }

        /// <summary>
        /// True only when every reflected rod member was found with the expected type and the three
        /// public input methods are declared on FishingRod itself. Checked once, when the class is
        /// first used.
        /// </summary>
        internal static bool BindingsAvailable { get { return Bound; } }

        private static bool Flag(FieldInfo field) { return field != null && field.FieldType == typeof(bool); }

        private static bool Declared(string name)
        {
            MethodInfo method = typeof(FishingRod).GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            return method != null && method.DeclaringType == typeof(FishingRod);
        }

        /// <summary>
        /// A rod counts as active while a flow holds it, and also while it is natively charging,
        /// has a line out, is reeling or is collecting, so a new shortcut never steps into fishing
        /// the player started by hand.
        /// </summary>
        internal static bool IsActive(FishingRod rod)
        {
            if (rod == null) return false;
            FishingFlow current = _current;
            if (current != null && current._rod == rod && current._stage != Stage.Done) return true;
            return BindingsAvailable && Busy(rod);
        }

        private static bool Busy(FishingRod rod)
        {
            return rod.Reeling || Read(Charging, rod) || Read(Fishing, rod) || Read(Collecting, rod);
        }

        private static bool Read(FieldInfo field, FishingRod rod) { return (bool)field.GetValue(rod); }

        internal bool Finished { get { return _stage == Stage.Done; } }

        /// <summary>
        /// Presses the rod once to start charging. False, with nothing pressed, when the rod cannot
        /// be used now; false after the press when the rod did not start.
        /// </summary>
        internal bool Start()
        {
            if (_stage != Stage.Idle) return false;
            if (!BindingsAvailable || _rod == null || _rod.Player == null || _rod.Using || !Read(CanUse, _rod) || Busy(_rod)
                || (_current != null && _current != this && _current._stage != Stage.Done))
            {
                _stage = Stage.Done;
                return false;
            }
            // Called first so invalid timing throws before the rod acts.
            _minimumDelay();
            _current = this;
            _stage = Stage.Charging;
            _rod.UseDown1();
            if (Read(Charging, _rod) || _rod.Using || Read(Fishing, _rod)) return true;
            Finish();
            return false;
        }

        /// <summary>
        /// Asks the flow to end at the next Tick: a charge not yet released is cancelled rather
        /// than cast, and a line already out is left to Cancel.
        /// </summary>
        internal void RequestStop()
        {
            _stopRequested = true;
        }

        internal void Tick(bool canControl)
        {
            if (_stage == Stage.Idle || _stage == Stage.Done) return;
            if (_stage == Stage.Charging)
            {
                if (_stopRequested || !canControl)
                {
                    CancelRod();
                    Finish();
                    return;
                }
                if (HotkeyInput.Held(_key))
                {
                    // Hold to charge.
                    _rod.Use1();
                    return;
                }
                // Release to cast. The rod is given at least the minimum delay to get the line
                // out before its idle state can end the flow.
                _rod.UseUp1();
                _stage = Stage.Cast;
                _idleAfter = Time.time + _minimumDelay();
                return;
            }
            if (_stopRequested) { Finish(); return; }
            bool held = canControl && HotkeyInput.Held(_key);
            if (canControl)
            {
                // Press again to reel; the native rod decides what a press does at this point.
                // Holding and releasing are passed on the same way.
                if (HotkeyInput.Pressed(_key)) { _rod.UseDown1(); _idleAfter = Time.time + _minimumDelay(); }
                else if (held) _rod.Use1();
                else if (_wasHeld) _rod.UseUp1();
            }
            _wasHeld = held;
            if (!_rod.Using && !Busy(_rod) && Time.time >= _idleAfter) Finish();
        }

        /// <summary>
        /// Ends the flow and takes back a charge or a line still out; reeling, collecting or a
        /// locked rod are left to finish natively.
        /// </summary>
        internal void Cancel()
        {
            if (_stage == Stage.Done) return;
            try { CancelRod(); }
            finally { Finish(); }
        }

        private void CancelRod()
        {
            if (_rod == null || _rod.Reeling || Read(Collecting, _rod) || !Read(CanUse, _rod)
                || (!Read(Charging, _rod) && !Read(Fishing, _rod))) return;
            HidePower.Invoke(_rod, null);
            CancelAnimation.Invoke(_rod, null);
        }

        private void Finish()
        {
            _stage = Stage.Done;
            if (_current == this) _current = null;
        }
    }
}
