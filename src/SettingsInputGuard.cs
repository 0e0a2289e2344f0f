/*
 * Suppresses player input, and optionally native UI dispatch, while any guard holds a capture. The
 * first Acquire installs Harmony hooks: a prefix that can skip EventSystem.Update and postfixes
 * that force PlayerInput button results to false and axes to zero. Guards share a static holder
 * set, release frames and instance count, so input returns only after the last holder releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Wish;

namespace MelveLin;

/// <summary>
/// Settings captures reserve Wish's player input and, optionally, the native EventSystem UI dispatch.
/// Both stay blocked through the frame in which the capture is released.
/// </summary>
internal sealed class SettingsInputGuard : IDisposable {
    private const string Owner = "local.modauthor.melvelin.settings";
    private static readonly Harmony Hooks = new("local.modauthor.melvelin.settings.dispatch");
    private static readonly HashSet<SettingsInputGuard> Holders = new();
    /// <summary>
    /// Frame of the last consuming release: a release at frame 100 keeps dispatch and input blocked
    /// through frame 100 and frees them at 101; -1 means none.
    /// </summary>
    private static int _releaseFrame = -1, _keyReleaseFrame = -1;
    private Player _player;
    private bool _held, _blockMouse, _disposed;
    private static int _instances;
    private static bool _patched;

    /// <summary>
    /// Instances are counted on construction, not on Acquire, so every guard must be disposed
    /// before the hooks can be removed.
    /// </summary>
    internal SettingsInputGuard() => _instances++;

    // Runs before every EventSystem UI dispatch.
    private static bool BeforeDispatch() =>
        Time.frameCount > _releaseFrame && !Holders.Any(guard => guard._blockMouse);

    /// <summary>
    /// True while any guard holds, or through the frame of the last consuming release; the
    /// postfixes read it on every query.
    /// </summary>
    private static bool Reserved => Holders.Count > 0 || Time.frameCount <= _keyReleaseFrame;

    private static void FilterButton(ref bool __result) { if (Reserved) __result = false; }

    private static void FilterAxis(ref float __result) { if (Reserved) __result = 0f; }

    internal void Acquire(bool blockMouse = true) {
        if (_disposed) return;
        if (!_patched) {
            try {
                var dispatch = AccessTools.Method(typeof(EventSystem), "Update", Type.EmptyTypes) ??
                    throw new MissingMethodException("Native UI dispatch is unavailable.");
                Hooks.Patch(dispatch, new HarmonyMethod(typeof(SettingsInputGuard), nameof(BeforeDispatch)));
                foreach (var name in new[] { nameof(PlayerInput.GetButton), nameof(PlayerInput.GetButtonDown), nameof(PlayerInput.GetButtonUp) }) {
                    Hooks.Patch(AccessTools.Method(typeof(PlayerInput), name, new[] { typeof(Button), typeof(bool) }),
                        postfix: new HarmonyMethod(typeof(SettingsInputGuard), nameof(FilterButton)));
                    Hooks.Patch(AccessTools.Method(typeof(PlayerInput), name, new[] { typeof(string) }),
                        postfix: new HarmonyMethod(typeof(SettingsInputGuard), nameof(FilterButton)));
                }
                Hooks.Patch(AccessTools.Method(typeof(PlayerInput), nameof(PlayerInput.GetAnyButtonDown), Type.EmptyTypes),
                    postfix: new HarmonyMethod(typeof(SettingsInputGuard), nameof(FilterButton)));
                Hooks.Patch(AccessTools.Method(typeof(PlayerInput), nameof(PlayerInput.GetAxis), new[] { typeof(string), typeof(bool) }),
                    postfix: new HarmonyMethod(typeof(SettingsInputGuard), nameof(FilterAxis)));
                _patched = true;
            } catch {
                // Removes any hooks applied before the failure and leaves _patched false, so the
                // next Acquire retries the whole set.
                Hooks.UnpatchSelf();
                throw;
            }
        }
        _held = true;
        _blockMouse = blockMouse;
        // Holders is a set, so acquiring twice keeps one entry and one Release frees it.
        Holders.Add(this);
        PlayerInput.DisableInput(Owner);
        var player = Player.Instance;
        if (player == _player) return;
        // This guard is already in Holders here, which is why ReleasePlayer skips itself when
        // looking for other holders of the same player.
        ReleasePlayer();
        _player = player;
        if (_player != null && !_player.IsMainMenuPlayer)
            _player.AddPauseObject(Owner);
    }

    internal void Release(bool consumeFrame = true) {
        if (!_held) return;
        Holders.Remove(this);
        ReleasePlayer();
        _player = null;
        if (Holders.Count == 0)
            PlayerInput.EnableInput(Owner);
        if (consumeFrame)
            _keyReleaseFrame = _releaseFrame = Time.frameCount;
        _held = false;
    }

    private void ReleasePlayer() {
        if (_player == null)
            return;
        // Another holder that paused the same player keeps the pause in place.
        foreach (var guard in Holders) {
            if (!ReferenceEquals(guard, this) && guard._player == _player)
                return;
        }
        _player.RemovePauseObject(Owner);
    }

    public void Dispose() {
        if (_disposed) return;
        Release();
        _disposed = true;
        // Hooks and frame markers are reset only when the last constructed guard is disposed.
        if (--_instances == 0 && _patched) {
            Hooks.UnpatchSelf();
            _patched = false;
            _keyReleaseFrame = _releaseFrame = -1;
        }
    }
}
