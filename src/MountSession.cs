/*
 * Runs one hotkey-driven mount toggle. It snapshots the player's slot, held item and mount state,
 * and lists owned items. It then switches the held use item to a mount whistle and triggers it
 * once. Callers go through Inspect, Equip, UseOnce and Restore in that order, and each step
 * rechecks IsCurrent and CanAct so that any change of player, scene, slot, item or mount aborts.
 */
namespace MelveLin;
using Wish;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

sealed class MountSession : IActionSession
{
	/// <summary>
	/// Reflection handles: DatabaseInstance is read only to see whether the item database exists
	/// yet, and the three Player properties are written by Restore.
	/// </summary>
	static readonly FieldInfo DatabaseInstance = typeof(PSS.Database).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
	static readonly FieldInfo ActiveMount = typeof(Player).GetField("mount", BindingFlags.NonPublic | BindingFlags.Instance);
	static readonly PropertyInfo PlayerItem = typeof(Player).GetProperty("Item");
	static readonly PropertyInfo PlayerIndex = typeof(Player).GetProperty("ItemIndex");
	static readonly PropertyInfo PlayerData = typeof(Player).GetProperty("ItemData");
	readonly Player _player;
	readonly PlayerInventory _inventory;
	readonly KeyCode _key;
	readonly int _scene, _slot, _originalId, _mountId;
	readonly bool _wasMounted;
	readonly Item _originalItem;
	readonly UseItem _originalUseItem;
	readonly Func<bool> _enabled;
	struct Candidate
	{
		internal int Slot;
		internal int Id;
		internal Item Item;
	}
	readonly List<Candidate> _candidates = new List<Candidate>();
	Candidate _chosen;
	ItemData _data;
	MountWhistle _whistle;
	bool _borrowed, _used, _closed;
	internal static bool BindingsAvailable =>
		ActiveMount != null &&
		DatabaseInstance != null &&
		ToolSession.BindingsAvailable;
	/// <summary>
	/// Returns 0 when unmounted; the explicit null test also rejects a destroyed Unity object,
	/// which the type pattern alone would accept.
	/// </summary>
	static int MountId(Player player) =>
		ActiveMount.GetValue(player) is PlayerMount mount && mount != null ? mount.id : 0;
	static bool Allowed(Player player) =>
		player != null && player.costumeHandler != null &&
		!player.costumeHandler.InCostume && SceneSettingsManager.Instance is { } sceneSettings &&
		sceneSettings != null &&
		(sceneSettings.GetCurrentSceneSettings == null ||
			!sceneSettings.GetCurrentSceneSettings.interior);
	internal static bool Ready(Player player, KeyCode key) =>
		BindingsAvailable && ToolSession.Ready(player, key, HotkeyAction.Mine) && Allowed(player);
	internal MountSession(Player player, KeyCode key, Func<bool> enabled)
	{
		_player = player;
		_key = key;
		_enabled = enabled;
		_inventory = player.PlayerInventory;
		_scene = ScenePortalManager.ActiveSceneIndex;
		_slot = PlayerInventory.CurrentSlot;
		_originalItem = _inventory.Items[_slot].item;
		_originalId = _originalItem.ID();
		_originalUseItem = player.UseItem;
		_wasMounted = player.Mounted;
		_mountId = MountId(player);
		// Scans at most the first 50 slots, keeping each id in 1..65535 once, at its first slot,
		// because SetUseItem takes a ushort.
		HashSet<int> ids = new HashSet<int>();
		int limit = Math.Min(50, _inventory.Items.Count), mounted = -1;
		for (int i = 0; i < limit; i++)
		{
			SlotItemData slot = _inventory.Items[i];
			if (slot == null || slot.item == null || slot.amount <= 0) continue;
			int id = slot.item.ID();
			if (id <= 0 || id > ushort.MaxValue || !ids.Add(id)) continue;
			if (_wasMounted && id == _mountId) mounted = _candidates.Count;
			_candidates.Add(new Candidate { Slot = i, Id = id, Item = slot.item });
		}
		// When riding a listed mount, the list is rotated to start just after it, so another mount
		// is tried first and the current one last: with [A, B, C] and A mounted, offsets 1..3 give
		// [B, C, A].
		if (mounted >= 0)
		{
			Candidate[] ordered = _candidates.ToArray();
			_candidates.Clear();
			for (int offset = 1; offset <= ordered.Length; offset++)
				_candidates.Add(ordered[(mounted + offset) % ordered.Length]);
		}
	}
	bool SameContext =>
		!_closed && _player != null && ReferenceEquals(_player, Player.Instance) &&
		_inventory != null && ReferenceEquals(_player.PlayerInventory, _inventory) &&
		!GameManager.SceneTransitioning && ScenePortalManager.ActiveSceneIndex == _scene &&
		PlayerInventory.CurrentSlot == _slot && _slot < _inventory.Items.Count &&
		_inventory.Items[_slot] != null &&
		ReferenceEquals(_inventory.Items[_slot].item, _originalItem) &&
		_originalItem.ID() == _originalId;
	/// <summary>
	/// Before UseOnce the mount state must not change; after it, only the held item is checked,
	/// since using the whistle changes the mount.
	/// </summary>
	public bool IsCurrent => SameContext &&
		(_used || (_player.Mounted == _wasMounted && MountId(_player) == _mountId)) &&
		(_borrowed
			? _whistle != null && ReferenceEquals(_player.UseItem, _whistle) && StillOwned(_chosen)
			: _player.UseItem == _originalUseItem);
	public bool CanAct => (_enabled == null || _enabled()) && Allowed(_player) &&
		GameplayGate.CanAct(_player, _key, false);
	bool StillOwned(Candidate item)
	{
		if (item.Slot < 0 || item.Slot >= _inventory.Items.Count) return false;
		SlotItemData slot = _inventory.Items[item.Slot];
		return slot != null && slot.amount > 0 && ReferenceEquals(slot.item, item.Item) &&
			slot.item.ID() == item.Id;
	}
	/// <summary>
	/// One logical candidate is exposed; the candidate argument is ignored and Find walks the
	/// internal list.
	/// </summary>
	public int CandidateCount => 1;
	public void Inspect(int candidate, Action<bool> complete) => Find(0, complete);
	/// <summary>
	/// Walks candidates in order by recursing through the database callbacks. A candidate that is
	/// not owned or has an invalid id moves on to index + 1, as does one without a whistle that has
	/// a mount. A failed load does the same. It completes true with _chosen and _data set, or false
	/// once the list runs out or the session stops being current.
	/// </summary>
	void Find(int index, Action<bool> complete)
	{
		if (!IsCurrent || !CanAct || index >= _candidates.Count ||
			DatabaseInstance.GetValue(null) == null)
		{
			complete(false);
			return;
		}
		Candidate item = _candidates[index];
		if (!StillOwned(item) || !PSS.Database.ValidID(item.Id)) { Find(index + 1, complete);
			return; }
		PSS.Database.GetData<ItemData>(item.Id, data =>
		{
			// Rechecked because the data may arrive after the player's state has changed.
			if (!IsCurrent || !CanAct) { complete(false); return; }
			MountWhistle whistle = data == null ? null : data.useItem as MountWhistle;
			if (whistle != null && whistle.mount != null && data.id == item.Id && StillOwned(item))
			{
				_chosen = item;
				_data = data;
				complete(true);
				return;
			}
			Find(index + 1, complete);
		}, () => Find(index + 1, complete));
	}
	public bool Equip(int candidate)
	{
		if (!IsCurrent || !CanAct || _data == null || !StillOwned(_chosen)) return false;
		_whistle = _player.UseItem as MountWhistle;
		// If the chosen whistle is already held, nothing is switched and _borrowed stays false, so
		// Restore leaves the item alone.
		if (_whistle != null && _player.ItemIndex == _chosen.Slot && _player.Item == _chosen.Id)
			return true;
		_player.SetUseItem((ushort)_chosen.Id, _chosen.Slot, true);
		_whistle = _player.UseItem as MountWhistle;
		// Borrowed only when the game really moved to the chosen slot and id.
		_borrowed = _player.ItemIndex == _chosen.Slot && _player.Item == _chosen.Id;
		return _borrowed && _whistle != null && _whistle.mount != null;
	}
	public bool UseOnce()
	{
		if (!IsCurrent || !CanAct || _used || _whistle == null || _whistle.mount == null ||
			_whistle.itemData == null || _whistle.itemData.id != _chosen.Id ||
			!_player.CanUseUseItem || _whistle.Using || !StillOwned(_chosen)) return false;
		// Retain the player's existing dismount behavior, then borrow Sunhaven's own item driver.
		bool alreadyMounted = _player.Mounted && MountId(_player) == _chosen.Id;
		if (_player.Mounted && !alreadyMounted) _player.UnMount();
		_whistle.UseDown1();
		// Set even if the outcome check below fails, so a session triggers at most once and
		// Finished turns true.
		_used = true;
		// Succeeds as a toggle: riding the chosen mount must end dismounted; otherwise the player
		// must now ride it.
		return alreadyMounted ? !_player.Mounted : _player.Mounted && MountId(_player) == _chosen.Id;
	}
	public bool Finished => _used;
	public void Restore()
	{
		try
		{
			if (!_borrowed || !SameContext || _whistle == null ||
				!ReferenceEquals(_player.UseItem, _whistle))
				return;
			_player.SetUseItem((ushort)_originalId, _slot, true);
			// With an original id of 0, Item, ItemIndex and ItemData are also set directly and
			// onSetUseItem(0) is raised.
			if (_originalId == 0)
			{
				PlayerItem.SetValue(_player, 0);
				PlayerIndex.SetValue(_player, _slot);
				PlayerData.SetValue(_player, null);
				_player.onSetUseItem?.Invoke(0);
			}
		}
		finally
		{
			// Runs even on an early return, so SameContext and IsCurrent report false from then
			// on.
			_borrowed = false;
			_closed = true;
		}
	}
}
