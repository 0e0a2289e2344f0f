/*
 * Lets several clients suppress the game's mouse-use input while their hotkeys hold a mouse
 * button. The first client installs Harmony postfixes on both overloads of PlayerInput's
 * GetButton, GetButtonDown and GetButtonUp. Later clients only join the shared list, and the last
 * one to dispose removes the patches.
 */
namespace MelveLin;
using HarmonyLib;
using Wish;
using System;
using System.Collections.Generic;
using System.Reflection;

sealed class MouseActionInput : IDisposable
{
	const string Owner = "local.welmebex.sunhaven.melvelin.actions.mouse";
	static readonly Harmony Hooks = new Harmony(Owner);
	static readonly List<MouseActionInput> Clients = new List<MouseActionInput>();
	readonly Func<bool> _reserve;
	internal MouseActionInput(Func<bool> reserve)
	{
		_reserve = reserve;
		if (Clients.Count != 0) { Clients.Add(this); return; }
		// If any overload is missing or a patch throws, every patch under this owner is removed
		// and the client is not registered.
		try
		{
			foreach (string name in new[] { "GetButton", "GetButtonDown", "GetButtonUp" })
			{
				MethodInfo button = typeof(PlayerInput).GetMethod(name,
					new[] { typeof(Button), typeof(bool) });
				MethodInfo text = typeof(PlayerInput).GetMethod(name, new[] { typeof(string) });
				if (button == null || text == null) throw new MissingMethodException("PlayerInput." + name);
				Hooks.Patch(button, postfix: new HarmonyMethod(typeof(MouseActionInput),
					nameof(FilterButton)));
				Hooks.Patch(text, postfix: new HarmonyMethod(typeof(MouseActionInput),
					nameof(FilterString)));
			}
			Clients.Add(this);
		}
		catch { Hooks.UnpatchSelf(); throw; }
	}
	/// <summary>
	/// True when actions are on, no menu is open and any catalog action's key is a mouse button,
	/// held or released, that the player can currently control.
	/// </summary>
	internal static bool ShouldReserve(SettingsState settings, bool menuOpen) =>
		settings != null && settings.ActionsEnabled && !menuOpen &&
		Array.Exists(ActionCatalog.All, action =>
			HotkeyInput.MouseHeldOrReleased(settings.KeyFor(action)) &&
			GameplayGate.CanControl(Player.Instance, action == HotkeyAction.Fishing));
	/// <summary>
	/// __0 is the patched method's first argument; only a true result for the listed inputs is
	/// turned false, and only while some client reserves.
	/// </summary>
	static void FilterButton(Button __0, ref bool __result)
	{
		if (__result && (__0 == Button.Use1_Sunhaven || __0 == Button.Item1) && Reserved())
			__result = false;
	}
	static void FilterString(string __0, ref bool __result)
	{
		if (__result && (__0 == "Swing" || __0 == "RightSwing" || __0 == "Use2") && Reserved())
			__result = false;
	}
	static bool Reserved()
	{
		for (int i = 0; i < Clients.Count; i++)
			if (Clients[i]._reserve()) return true;
		return false;
	}
	internal bool ReservedByOther()
	{
		foreach (MouseActionInput client in Clients)
			if (!ReferenceEquals(client, this) && client._reserve()) return true;
		return false;
	}
	public void Dispose()
	{
		if (Clients.Remove(this) && Clients.Count == 0) Hooks.UnpatchSelf();
	}
}
