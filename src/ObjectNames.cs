/*
 * Builds a display name for a placed decoration. Special kinds are checked first, then item data,
 * then the decoration's own names. Item data comes from a cache keyed by id and filled by
 * Database.GetData callbacks; each id is requested once per cache generation. InvalidateCache
 * bumps the generation so that callbacks from requests made before the clear are ignored.
 */
using System.Collections.Generic;
using PSS;
using UnityEngine;
using Wish;

namespace MelveLin {
	internal static class ObjectNames {
		private static int _generation;

		internal static void InvalidateCache() {
			_generation++;
			Items.Clear();
			Requested.Clear();
		}

		/// <summary>
		/// Order matters here: the bee box check comes before the chest checks, and a custom chest
		/// name wins over the generic "Chest".
		/// </summary>
		internal static string Get(Decoration decoration) {
			if (IsBeeBox(decoration))
				return "Bee Box";
			Chest chest = decoration as Chest;
			if (chest != null) {
				string custom = ChestDetails.CustomName(chest);
				if (custom != null)
					return custom;
			}
			if (decoration is OneTimeChest)
				return "Chest";
			if (decoration is Minecart || decoration is Cart)
				return "Cart";

			string raw = GetRaw(decoration);
			if (decoration is Crop)
				return WorldNames.Plant(raw);
			if (decoration is DestructibleDecoration && (WorldNames.IsBarrel(raw) || WorldNames.IsBarrel(decoration.gameObject.name)))
				return "Destructible Barrels";
			if (decoration is Tree || decoration is ForageTree)
				return WorldNames.Tree(raw);
			if (decoration is Rock)
				return WorldNames.Rock(raw, decoration.gameObject.name);
			return WorldNames.Clean(raw);
		}

		internal static bool IsBeeBox(Decoration decoration) {
			// A decoration with id 9360 also counts, even when it is not a BeeHiveBox.
			return decoration != null && (decoration is BeeHiveBox || decoration.id == 9360);
		}

		/// <summary>
		/// Fallback chain: crop item, attached item, cached item by id, decorationName, then the
		/// GameObject name.
		/// </summary>
		private static string GetRaw(Decoration decoration) {
			Crop crop = decoration as Crop;
			string name = crop == null ? null : ItemName(crop._cropItem);
			if (!string.IsNullOrWhiteSpace(name))
				return name;
			name = ItemName(AttachedItem(decoration));
			if (!string.IsNullOrWhiteSpace(name))
				return name;
			name = ItemName(CachedItem(decoration.id));
			if (!string.IsNullOrWhiteSpace(name))
				return name;
			if (!string.IsNullOrWhiteSpace(decoration.decorationName))
				return NameFallback.Format(decoration.decorationName);
			return NameFallback.Format(decoration.gameObject.name);
		}

		internal static ItemData PlacedItem(Decoration decoration) {
			ItemData item = AttachedItem(decoration);
			return item != null ? item : CachedItem(decoration.id);
		}

		private static ItemData AttachedItem(Decoration decoration) {
			ItemData item = decoration.placeable == null ? null : decoration.placeable._itemData;
			// The attached item is dropped when both ids are positive and differ; for example,
			// decoration 100 with item 101 gives null, so callers fall back to the cache for 100.
			return item != null && decoration.id > 0 && item.id > 0 && decoration.id != item.id ? null : item;
		}

		internal static string ItemLabel(int id) {
			// With no name this gives, for example, "Station #42".
			return ItemName(CachedItem(id)) ?? "Station #" + id;
		}

		internal static string ItemDisplayName(int id) {
			return ItemName(CachedItem(id));
		}

		/// <summary>
		/// The first call usually returns null and the name appears on a later call, unless the
		/// callback ran before GetData returned. A failed load stores null, so later lookups hit
		/// the cache and do not request again.
		/// </summary>
		internal static ItemData CachedItem(int id) {
			if (Items.TryGetValue(id, out ItemData cached))
				return cached;
			if (!Requested.Contains(id) && Database.Instance != null && Database.ValidID(id)) {
				int generation = _generation;
				Requested.Add(id);
				Database.GetData<ItemData>(id, loaded => {
					if (generation == _generation)
						Items[id] = loaded;
				}, () => {
					if (generation == _generation)
						Items[id] = null;
				});
				if (Items.TryGetValue(id, out cached))
					return cached;
			}
			return null;
		}

		private static string ItemName(ItemData item) {
			if (item == null)
				return null;
			string name = item.UnformattedDisplayName;
			if (!string.IsNullOrWhiteSpace(name))
				return name;
			return NameFallback.Format(item.name);
		}
		private static readonly Dictionary<int, ItemData> Items = new Dictionary<int, ItemData>();
		private static readonly HashSet<int> Requested = new HashSet<int>();
	}
}
