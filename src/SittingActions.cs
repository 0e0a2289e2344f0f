/*
 * Lets a seated player eat and fish without standing up. Install patches the rod's Action, its
 * three input methods and the catenary line update so each runs inside a SittingFrame from
 * SittingRuntime, and a shared finalizer ends that frame after the native call. Tick runs at most
 * once per frame and calls the item's UseDown1, UseUp1 and Use1 itself, inside a pose frame, only
 * while this module's pause is the player's only pause. Private rod state is read through cached
 * reflection, and the instance tracks one rod so that a charging or fishing cast can be cancelled
 * on a switch, block or Stop.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Wish;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelveLin
{
  internal sealed class SittingActions
  {
    /// <summary>
    /// Pause key; OwnPauseOnly lets seated use go ahead only when this is the sole entry in the
    /// player's pause set.
    /// </summary>
    internal const string Pause = "MelveLin.Sitting";
    private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
    private static readonly FieldInfo Pauses = typeof(Player).GetField("_pauseObjects", Hidden);
    private static readonly FieldInfo Charging = typeof(FishingRod).GetField("_startCastingLine", Hidden);
    private static readonly FieldInfo Fishing = typeof(FishingRod).GetField("_fishing", Hidden);
    private static readonly FieldInfo Collecting = typeof(FishingRod).GetField("_collectingReward", Hidden);
    private static readonly FieldInfo CanUse = typeof(FishingRod).GetField("_canUseFishingRod", Hidden);
    private static readonly MethodInfo Cancel = typeof(FishingRod).GetMethod("CancelFishingAnimation", Hidden);
    private static readonly MethodInfo HidePower = typeof(FishingRod).GetMethod("DisableFishingPowerSlider", Hidden);
    private FishingRod _rod;

    internal static void Install(Harmony hooks)
    {
      MethodInfo action = typeof(FishingRod).GetMethod("Action", Hidden, null,
        new[] { typeof(Vector2Int) }, null);
      MethodInfo line = typeof(CatenaryLineRenderer).GetMethod("UpdateLine", Hidden, null,
        Type.EmptyTypes, null);
      // Action, the line update and every reflected field and method are checked together before
      // anything is patched, and the pause set must be exactly a HashSet<string> for
      // OwnPauseOnly's cast.
      if (Pauses == null || Pauses.FieldType != typeof(HashSet<string>) || Charging == null
        || Fishing == null || Collecting == null || CanUse == null || Cancel == null
        || HidePower == null || action == null || line == null)
      {
        throw new MissingMethodException("Native seated item-use bindings differ.");
      }
      hooks.Patch(action,
        prefix: new HarmonyMethod(typeof(SittingActions), nameof(BeforeRod)),
        finalizer: new HarmonyMethod(typeof(SittingActions), nameof(AfterNative)));
      hooks.Patch(line,
        prefix: new HarmonyMethod(typeof(SittingActions), nameof(BeforeLine)),
        finalizer: new HarmonyMethod(typeof(SittingActions), nameof(AfterNative)));
      // Each input method is looked up and checked inside the loop, just before its own patch, and
      // must be declared on FishingRod itself and return void.
      foreach (string name in new[] { "UseDown1", "Use1", "UseUp1" })
      {
        MethodInfo native = typeof(FishingRod).GetMethod(name, BindingFlags.Public
          | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (native == null || native.DeclaringType != typeof(FishingRod)
          || native.ReturnType != typeof(void))
        {
          throw new MissingMethodException("Native seated rod input differs: " + name);
        }
        hooks.Patch(native,
          prefix: new HarmonyMethod(typeof(SittingActions), nameof(BeforeRodInput)),
          finalizer: new HarmonyMethod(typeof(SittingActions), nameof(AfterNative)));
      }
    }

    private static void BeforeRodInput(FishingRod __instance, ref SittingFrame __state)
    {
      __state = SittingRuntime.PresentRodInput(__instance);
    }

    private static void BeforeRod(FishingRod __instance, ref SittingFrame __state)
    {
      __state = SittingRuntime.Present(__instance.Player);
    }

    private static void BeforeLine(CatenaryLineRenderer __instance, ref SittingFrame __state)
    {
      // The component lookup is skipped when nothing is being presented or the line has no first
      // point; __state then stays default and its End does nothing.
      if (!SittingRuntime.HasPresentations || __instance.point1 == null) return;
      FishingRod rod = __instance.point1.GetComponentInParent<FishingRod>();
      if (rod != null) __state = SittingRuntime.Present(rod.Player);
    }

    /// <summary>
    /// Shared finalizer for every patch: it ends the frame the prefix opened, or does nothing for a
    /// default frame with no Pose, and returns the native exception unchanged.
    /// </summary>
    private static Exception AfterNative(Exception __exception, SittingFrame __state)
    {
      __state.End();
      return __exception;
    }

    private static bool Flag(FieldInfo field, FishingRod rod)
    {
      return (bool)field.GetValue(rod);
    }

    internal static bool Supported(UseItem item)
    {
      return item is Food || item is KickstarterFood || item is FishingRod;
    }

    /// <summary>
    /// Food is busy only while eating. A rod counts as busy while in use, reeling, charging,
    /// fishing or collecting a reward, or whenever it cannot be used at all.
    /// </summary>
    internal static bool Busy(Player player)
    {
      if (player == null) return false;
      UseItem item = player.UseItem;
      Food food = item as Food;
      if (food != null) return food.Eating;
      KickstarterFood kickstarter = item as KickstarterFood;
      if (kickstarter != null) return kickstarter.Eating;
      FishingRod rod = item as FishingRod;
      return rod != null && (rod.Using || rod.Reeling || player.IsFishing
        || Flag(Charging, rod) || Flag(Fishing, rod) || Flag(Collecting, rod) || !Flag(CanUse, rod));
    }

    /// <summary>
    /// An idle player keeps the seat's direction; busy food turns to face Down; a busy rod keeps
    /// the player's own facing direction.
    /// </summary>
    internal static Direction Facing(Player player, Direction seated)
    {
      if (!Busy(player)) return seated;
      if (!(player.UseItem is FishingRod)) return Direction.Down;
      return player.facingDirection;
    }

    internal static bool OwnPauseOnly(Player player)
    {
      HashSet<string> pauses = Pauses.GetValue(player) as HashSet<string>;
      return pauses != null && pauses.Count == 1 && pauses.Contains(Pause);
    }

    /// <summary>
    /// Moving to a different rod cancels the previous rod's charge or cast first.
    /// </summary>
    internal void TrackRod(FishingRod rod)
    {
      if (_rod != null && _rod != rod) CancelRod(_rod);
      _rod = rod;
    }

    private int _frame = -1;

    internal void Tick(Player player, SittingPose pose, Vector3 anchor, bool blocked)
    {
      // Keeps input from being handled twice when Tick is called more than once in a frame; Stop
      // resets this to -1.
      if (_frame == Time.frameCount) return;
      _frame = Time.frameCount;
      UseItem item = player.UseItem;
      bool supported = !blocked && OwnPauseOnly(player) && player.CanUseUseItem
        && Supported(item) && item.Player == player && item.isActiveAndEnabled;
      EventSystem eventSystem = EventSystem.current;
      // With a mouse, a pointer over UI or a missing event system blocks use.
      if (!MouseVisualManager.UsingController && (eventSystem == null || eventSystem.IsPointerOverGameObject())) supported = false;
      // A blocked frame cancels only a charging cast, so a line already out keeps fishing.
      if (!supported) { CancelCharge(); return; }
      if (_rod != null && _rod != item) { CancelRod(_rod); _rod = null; }
      // When the controller offset is not in placement mode, RightSwing also counts as the use
      // button.
      bool spear = player.controllerOffset != null && !player.controllerOffset.PlacementMode;
      bool down = PlayerInput.GetButtonDown(Button.UseTool1, false)
        || (spear && PlayerInput.GetButtonDown("RightSwing"));
      bool up = PlayerInput.GetButtonUp(Button.UseTool1, false)
        || (spear && PlayerInput.GetButtonUp("RightSwing"));
      bool held = PlayerInput.GetButton(Button.UseTool1, false)
        || (spear && PlayerInput.GetButton("RightSwing"));
      if (!down && !up && !held) return;
      // The pose frame wraps the native input calls, and the finally block restores it even if one
      // of them throws.
      SittingFrame frame = pose.Begin(anchor);
      try
      {
        // The rod is recorded before input so a later switch, block or Stop can cancel its cast.
        if (item is FishingRod) _rod = (FishingRod)item;
        if (down) item.UseDown1();
        if (item != null && up) item.UseUp1();
        if (item != null && held) item.Use1();
      }
      finally { frame.End(); }
    }

    private void CancelCharge()
    {
      if (_rod != null && Flag(Charging, _rod)) CancelRod(_rod);
    }

    private static void CancelRod(FishingRod rod)
    {
      // Nothing is cancelled while reeling or collecting, when the rod cannot be used, or when it
      // is neither charging nor fishing; otherwise the power slider is hidden before the cast is
      // cancelled.
      if (rod == null || rod.Reeling || Flag(Collecting, rod) || !Flag(CanUse, rod)
        || (!Flag(Charging, rod) && !Flag(Fishing, rod))) return;
      HidePower.Invoke(rod, null);
      Cancel.Invoke(rod, null);
    }

    /// <summary>
    /// The tracked rod and the frame guard are cleared before the cancel, so the next Tick starts
    /// fresh.
    /// </summary>
    internal void Stop()
    {
      FishingRod rod = _rod;
      _rod = null;
      _frame = -1;
      CancelRod(rod);
    }
  }

  /// <summary>
  /// A default frame has a null Pose, so End does nothing. Otherwise End restores the pose, then
  /// applies it again at Anchor if WasApplied is set.
  /// </summary>
  internal struct SittingFrame
  {
    internal SittingPose Pose;
    internal Vector3 Anchor;
    internal bool WasApplied;

    internal void End()
    {
      if (Pose == null) return;
      Pose.RestoreFrame();
      if (WasApplied) Pose.Apply(Anchor);
    }
  }
}
