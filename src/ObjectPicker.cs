/*
 * Finds the decoration under the mouse in three passes. First it does an exact sub-tile lookup
 * across z layers 1, 0 and -1. Next it looks for footprints containing that sub-tile, choosing
 * between overlaps with HoverGeometry.Prefer. Last it takes the nearest on-screen renderer hit.
 * IsUsable filters each pass.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Wish;

namespace MelveLin {
	internal static class ObjectPicker {
		internal static int CachedObjectCount => SceneTargets.Decorations.Count;


		internal static Decoration Find(GameManager manager, Camera camera) {
			Vector2 tile = Utilities.MousePositionFloat(0.75f);
			// The mouse position is scaled by 6 into the sub-tile grid; for example, x = 2.5 gives
			// column 15.
			Vector3Int selected = new Vector3Int(Mathf.FloorToInt(tile.x * 6f), Mathf.FloorToInt(tile.y * 6f), 0);
			Decoration best = null;
			for (int z = 1; z >= -1; z--) {
				selected.z = z;
				Decoration candidate = manager.GetObjectSubTile(selected);
				if (IsUsable(candidate))
					return candidate;
			}
			foreach (Decoration candidate in SceneTargets.Decorations) {
				// Pre-placed objects are skipped in the footprint pass but can still win in the
				// renderer pass.
				if (!IsUsable(candidate) || candidate.IsPrePlaced)
					continue;
				Vector3Int position = candidate.Position;
				Vector2Int size = candidate.VariationSize((int)candidate.variation);
				if (HoverGeometry.Contains(selected.x, selected.y, position.x,
					position.y, size.x, size.y) && PreferFootprint(candidate, best))
					best = candidate;
			}
			if (best != null)
				return best;
			float distance, nearest = float.MaxValue;
			foreach (Decoration candidate in SceneTargets.Decorations) {
				// Using >= keeps the earlier candidate when two hits are equally close.
				if (!IsUsable(candidate) || !ScreenHover.TryHit(camera, candidate.Renderer, out distance) || distance >= nearest)
					continue;
				best = candidate;
				nearest = distance;
			}
			return best;
		}

		private static bool PreferFootprint(Decoration candidate, Decoration current) {
			if (current == null)
				return true;
			Vector2Int candidateSize = candidate.VariationSize((int)candidate.variation);
			Vector2Int currentSize = current.VariationSize((int)current.variation);
			return HoverGeometry.Prefer(candidate.Position.z, candidateSize.x, candidateSize.y,
				current.Position.z, currentSize.x, currentSize.y);
		}

		/// <summary>
		/// Pre-placed objects must belong to the active Unity scene, and placed ones must match the
		/// active portal scene index. Crops that are dead, stolen or without data or item are
		/// rejected, as are dying or falling trees and dying wood or rocks.
		/// </summary>
		internal static bool IsUsable(Decoration candidate) {
			if (candidate == null || !candidate.gameObject.activeInHierarchy
				|| (!candidate.Placed && !candidate.IsPrePlaced))
				return false;
			if (candidate.IsPrePlaced) {
				if (candidate.gameObject.scene != SceneManager.GetActiveScene())
					return false;
			} else if (candidate.sceneID != ScenePortalManager.ActiveSceneIndex)
				return false;
			Crop crop = candidate as Crop;
			if (crop != null && (crop.data == null || crop.data.dead || crop.data.stolen
				|| crop._cropItem == null))
				return false;
			Tree tree = candidate as Tree;
			if (tree != null && (tree.Dying || tree.FallingOver))
				return false;
			Wood wood = candidate as Wood;
			if (wood != null && wood.Dying)
				return false;
			Rock rock = candidate as Rock;
			return rock == null || !rock.Dying;
		}
	}
}
