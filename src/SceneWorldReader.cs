/*
 * Keeps cached records of renderers and scene portals and uses them to work out what the mouse is
 * over. It also produces that target's display name, tooltip category and interior section.
 * SceneTargets supplies the records through Observe, ObserveBuildingOwner and ObserveEntrance, and
 * clears destroyed ones through Prune and ForgetBuildingOwner. TryRead tests records against the
 * ray that ScreenHover.BeginRead stores, so BeginRead must run first in the frame. The hit with
 * the smallest screen-space rectangle wins. A fixed series of checks then names it, and the first
 * check that matches returns.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using Wish;

namespace MelveLin
{
    internal static class SceneWorldReader
    {
        /// <summary>
        /// Number of cached renderer records plus entrance records.
        /// </summary>
        internal static int CachedCount
        {
            get { return Visuals.Count + Entrances.Count; }
        }
        /// <summary>
        /// Set by each TryRead call to the object chosen for the current hover, or left null when
        /// nothing is hit.
        /// </summary>
        internal static Component HoveredSource { get; private set; }

        internal static void InvalidateCache()
        {
            HoveredSource = null;
            Visuals.Clear(); ByRenderer.Clear();
            Entrances.Clear(); ByEntrance.Clear();
            BuildingOwners.Clear();
            _prune = _pruneEntrance = 0;
        }

        /// <summary>
        /// Only mesh, sprite and tilemap renderers are cached, and none whose owner is an NPC or
        /// the player. Context fields are overwritten on every visit, so the latest pass wins.
        /// </summary>
        internal static void Observe(Renderer renderer, Entity owner, Component source, string spriteName, string building)
        {
            bool visual = renderer is MeshRenderer || renderer is SpriteRenderer || renderer is TilemapRenderer;
            if (!visual || owner is NPCAI || owner is NPCInteractable || owner is Player)
                return;

            Visual record;
            // A renderer with no fallback name, source, owner, building or environment name gets
            // no record. A record created earlier is kept even if all of these later become null.
            if (!ByRenderer.TryGetValue(renderer, out record))
            {
                string fallback = SceneNames.Fallback(renderer.transform, spriteName);
                string environment = EnvironmentNames.FromVisual(renderer.transform, spriteName, fallback);
                if (fallback == null && source == null && owner == null && building == null && environment == null)
                    return;

                record = new Visual { Renderer = renderer, Fallback = fallback,
                    ObjectName = renderer.gameObject.name, SpriteName = spriteName };
                ByRenderer.Add(renderer, record);
                Visuals.Add(record);
            }
            else if (!string.Equals(record.ObjectName, renderer.gameObject.name) ||
                     !string.Equals(record.SpriteName, spriteName))
            {
                record.Fallback = SceneNames.Fallback(renderer.transform, spriteName);
                record.ObjectName = renderer.gameObject.name;
                record.SpriteName = spriteName;
            }
            record.Owner = owner; record.Source = source; record.Building = building;
            record.Environment = EnvironmentNames.FromVisual(renderer.transform, spriteName, record.Fallback);
            // Counts as flooring if the owner is a Floor, or the ownerless source is a Floor, or
            // the owner is a flooring decoration. An ownerless renderer whose source is not
            // interactable, inspectable or a portal also counts when its object, sprite or
            // fallback name matches a flooring name.
            record.Flooring = owner is Floor || (owner == null && source is Floor) ||
                FlooringNames.IsDecoration(owner as Decoration) ||
                (owner == null && !(source is IInteractable) && !(source is Inspectable) && !(source is ScenePortalSpot) &&
                    (FlooringNames.Matches(renderer.gameObject.name) || FlooringNames.Matches(spriteName) ||
                     FlooringNames.Matches(record.Fallback)));
            record.InteriorArt = InteriorNames.IsWall(renderer.gameObject.name) ||
                InteriorNames.IsWall(spriteName) || InteriorNames.IsWall(record.Fallback) ||
                InteriorNames.IsFurniture(renderer.gameObject.name) ||
                InteriorNames.IsFurniture(spriteName) || InteriorNames.IsFurniture(record.Fallback);
            // Cached bounds feed the cheap MayHit prefilter in TryRead; between visits they may
            // lag behind the renderer.
            record.Bounds = renderer.bounds;
        }

        /// <summary>
        /// A null building removes the decoration's mapping instead of storing null.
        /// </summary>
        internal static void ObserveBuildingOwner(Decoration owner, string building)
        {
            if (building == null) BuildingOwners.Remove(owner);
            else BuildingOwners[owner] = building;
        }

        internal static void ForgetBuildingOwner(Decoration owner)
        {
            BuildingOwners.Remove(owner);
        }

        /// <summary>
        /// Decides whether a decoration may take its surrounding building's name. A null owner may,
        /// and so may placed decorations that are pre-placed or Buildings. Crops, trees, wood,
        /// rocks, destructibles, chests, bee boxes and carts may not, nor flooring decorations, nor
        /// interior-category decorations while inside.
        /// </summary>
        private static bool CanInheritBuilding(Decoration owner)
        {
            return owner == null || (!(owner is Crop) && !(owner is Tree) && !(owner is Wood) &&
                !(owner is Rock) && !(owner is DestructibleDecoration) && !(owner is OneTimeChest) &&
                !(owner is Chest) && !ObjectNames.IsBeeBox(owner) &&
                !(owner is Minecart) && !(owner is Cart) && (!owner.Placed || owner.IsPrePlaced ||
                    owner is Building) && !FlooringNames.IsDecoration(owner) &&
                (!InteriorContext.IsInside || TooltipCategories.FromDecoration(owner) != TooltipCategory.Interior));
        }

        internal static bool TryGetBuildingName(Decoration owner, out string name)
        {
            name = null;
            return owner != null && CanInheritBuilding(owner) && BuildingOwners.TryGetValue(owner, out name);
        }

        /// <summary>
        /// An entrance without a collider is ignored. The collider is stored only when the record
        /// is created; later visits refresh only the cached bounds.
        /// </summary>
        internal static void ObserveEntrance(ScenePortalSpot portal, Collider2D collider)
        {
            if (collider == null) return;
            Entrance record;
            if (!ByEntrance.TryGetValue(portal, out record))
            {
                record = new Entrance { Portal = portal, Collider = collider };
                ByEntrance.Add(portal, record);
                Entrances.Add(record);
            }
            record.Bounds = collider.bounds;
        }

        /// <summary>
        /// Same round-robin, swap-with-last removal as SceneTargets.Prune, up to 8 checks per list.
        /// Entrances are dropped when either the portal or its collider is destroyed.
        /// </summary>
        internal static void Prune()
        {
            for (int n = 0; n < 8 && Visuals.Count > 0; n++)
            {
                if (_prune >= Visuals.Count) _prune = 0;
                if (Visuals[_prune].Renderer == null)
                {
                    ByRenderer.Remove(Visuals[_prune].Renderer);
                    int last = Visuals.Count - 1;
                    Visuals[_prune] = Visuals[last]; Visuals.RemoveAt(last);
                }
                else _prune++;
            }
            for (int n = 0; n < 8 && Entrances.Count > 0; n++)
            {
                if (_pruneEntrance >= Entrances.Count) _pruneEntrance = 0;
                Entrance marker = Entrances[_pruneEntrance];
                if (marker.Portal == null || marker.Collider == null)
                {
                    ByEntrance.Remove(marker.Portal);
                    int last = Entrances.Count - 1;
                    Entrances[_pruneEntrance] = Entrances[last]; Entrances.RemoveAt(last);
                }
                else _pruneEntrance++;
            }
        }

        /// <summary>
        /// Reference type, so the list and the dictionary share one instance, and updates found
        /// through ByRenderer show in Visuals.
        /// </summary>
        private sealed class Visual
        {
            internal Renderer Renderer;
            internal Entity Owner;
            internal Component Source;
            internal Bounds Bounds;
            internal string Fallback;
            internal string ObjectName;
            internal string SpriteName;
            internal string Building, Environment;
            internal bool Flooring, InteriorArt;
        }

        private sealed class Entrance
        {
            internal ScenePortalSpot Portal;
            internal Collider2D Collider;
            internal Bounds Bounds;
        }

        private static readonly List<Visual> Visuals = new List<Visual>(256);
        private static readonly Dictionary<Renderer, Visual> ByRenderer = new Dictionary<Renderer, Visual>();
        private static readonly List<Entrance> Entrances = new List<Entrance>(32);
        private static readonly Dictionary<ScenePortalSpot, Entrance> ByEntrance = new Dictionary<ScenePortalSpot, Entrance>();
        private static readonly Dictionary<Decoration, string> BuildingOwners = new Dictionary<Decoration, string>();
        private static int _prune, _pruneEntrance;

        /// <summary>
        /// Convenience overloads that discard the category and interior outputs.
        /// </summary>
        internal static bool TryRead(Camera camera, out string name, out Decoration decoration)
        {
            TooltipCategory category;
            return TryRead(camera, out name, out decoration, out category);
        }

        internal static bool TryRead(Camera camera, out string name, out Decoration decoration, out TooltipCategory category)
        {
            InteriorSection interior;
            return TryRead(camera, out name, out decoration, out category, out interior);
        }

        /// <summary>
        /// All outputs are reset first, so a false return leaves name null, decoration null,
        /// category Others and interior None.
        /// </summary>
        internal static bool TryRead(Camera camera, out string name, out Decoration decoration, out TooltipCategory category, out InteriorSection interior)
        {
            HoveredSource = null;
            interior = InteriorSection.None;
            name = null;
            decoration = null;
            category = TooltipCategory.Others;
            Visual selected = null;
            Entrance selectedEntrance = null;
            // Shared by the renderer and entrance loops, so an entrance wins only if its screen
            // rectangle is strictly smaller than the best renderer's. Equal areas keep the earlier
            // candidate.
            float bestArea = float.MaxValue;

            foreach (var visual in Visuals)
            {
                // MayHit checks the cached bounds against the ray before the costlier projection
                // in TryHit. Records from other loaded scenes are skipped.
                if (!ScreenHover.MayHit(visual.Bounds) || visual.Renderer == null || visual.Renderer.gameObject.scene != SceneManager.GetActiveScene())
                    continue;

                var owner = visual.Owner as Decoration;
                // A decoration owner is skipped when ObjectPicker.IsUsable rejects it. Decorations
                // that are neither placed nor pre-placed and are not a crop, tree, wood or rock
                // bypass that check.
                if (owner != null &&
                    !(!owner.Placed && !owner.IsPrePlaced &&
                      !(owner is Crop) && !(owner is Tree) && !(owner is Wood) && !(owner is Rock)) &&
                    !ObjectPicker.IsUsable(owner))
                    continue;

                float area;
                if (!ScreenHover.TryHit(camera, visual.Renderer, out area) || area >= bestArea)
                    continue;

                selected = visual;
                bestArea = area;
            }

            foreach (var entrance in Entrances)
            {
                float area;
                // The cached bounds serve only as the prefilter; the projection uses the
                // collider's current bounds.
                if (!ScreenHover.MayHit(entrance.Bounds) || entrance.Portal == null || entrance.Collider == null ||
                    !entrance.Collider.enabled || !entrance.Portal.gameObject.activeInHierarchy ||
                    entrance.Portal.gameObject.scene != SceneManager.GetActiveScene() ||
                    !ScreenHover.TryHitBounds(camera, entrance.Collider.bounds, out area) || area >= bestArea)
                    continue;

                selectedEntrance = entrance;
                bestArea = area;
            }

            // An entrance chosen here beat every renderer on area, so it takes priority over the
            // renderer checks below. HoveredSource stays set even when a blank name makes this
            // return false.
            if (selectedEntrance != null)
            {
                HoveredSource = selectedEntrance.Portal;
                name = SceneNames.FromSource(selectedEntrance.Portal) ??
                    SceneNames.Clean(selectedEntrance.Portal.gameObject.name);
                category = TooltipCategories.FromScene(selectedEntrance.Portal, null, name);
                return !string.IsNullOrWhiteSpace(name);
            }

            if (selected == null)
                return false;

            // Prefers the owning entity, then the interaction source, then the renderer itself.
            HoveredSource = selected.Owner ?? selected.Source ?? selected.Renderer;
            var beeBox = ObjectNames.IsBeeBox(selected.Owner as Decoration)
                ? (Decoration)selected.Owner
                : ObjectNames.IsBeeBox(selected.Source as Decoration)
                    ? (Decoration)selected.Source : null;
            if (beeBox != null)
            {
                name = "Bee Box";
                decoration = beeBox;
                category = TooltipCategory.InteractableObjects;
                return true;
            }

            Chest chest = selected.Owner as Chest ?? selected.Source as Chest;
            if (chest != null)
            {
                name = ObjectNames.Get(chest);
                decoration = chest;
                category = TooltipCategory.InteractableObjects;
                return !string.IsNullOrWhiteSpace(name);
            }

            if (selected.Flooring)
            {
                // Floor owners or sources get the fixed label. Otherwise the decoration's name or
                // the fallback is used, and the fixed label again if that is null.
                name = selected.Owner is Floor || selected.Source is Floor
                    ? "Interior Flooring"
                    : (selected.Owner is Decoration ? ObjectNames.Get((Decoration)selected.Owner) : selected.Fallback) ?? "Interior Flooring";
                category = TooltipCategory.Interior;
                interior = InteriorSection.Floors;
                return true;
            }

            if (selected.Owner is Wall || (selected.Owner == null && selected.Source is Wall))
            {
                name = "Interior Wall"; category = TooltipCategory.Interior; interior = InteriorSection.Walls; return true;
            }

            var inspectable = selected.Source as Inspectable ?? selected.Owner as Inspectable;
            // Interior art is named this way only inside, when the owner is absent or inspectable
            // and the target is not an inspectable NPC, a portal or a building.
            if (InteriorContext.IsInside && selected.InteriorArt && (inspectable == null || !inspectable.isNPC) &&
                (selected.Owner == null || selected.Owner is Inspectable) &&
                !(selected.Source is ScenePortalSpot) && !(selected.Source is Building))
            {
                name = SceneNames.FromSource(selected.Source) ?? SceneNames.FromSource(selected.Owner) ??
                    selected.Fallback ?? (InteriorNames.IsWall(selected.ObjectName) || InteriorNames.IsWall(selected.SpriteName)
                        ? "Interior Wall"
                        : WorldNames.Clean(NameFallback.Format(selected.ObjectName)));
                category = TooltipCategory.Interior;
                // Walls are detected by object, sprite or fallback name; anything else that
                // reaches this branch is furniture.
                interior = InteriorNames.IsWall(selected.ObjectName) ||
                    InteriorNames.IsWall(selected.SpriteName) ||
                    InteriorNames.IsWall(selected.Fallback) ? InteriorSection.Walls : InteriorSection.Furniture;
                return true;
            }

            // A building name inherited from an ancestor replaces the object's own name only when
            // CanInheritBuilding allows the owner.
            if (selected.Building != null && CanInheritBuilding(selected.Owner as Decoration))
            {
                name = selected.Building;
                category = TooltipCategory.Houses;
                return true;
            }

            // Only placed, pre-placed, growing, destructible, interactable or cart decorations are
            // named directly; for all others the out value is cleared again below.
            decoration = selected.Owner as Decoration;
            if (decoration != null && (decoration.Placed || decoration.IsPrePlaced || decoration is Crop ||
                decoration is Tree || decoration is ForageTree || decoration is DestructibleDecoration ||
                decoration is IInteractable || decoration is Minecart))
            {
                name = ObjectNames.Get(decoration);
                category = TooltipCategories.FromDecoration(decoration);
                if (category == TooltipCategory.Interior) interior = TooltipCategories.InteriorFromDecoration(decoration);
                return !string.IsNullOrWhiteSpace(name);
            }
            decoration = null;

            // The environment name applies only when neither source nor owner is interactable or
            // inspectable.
            if (selected.Environment != null && !(selected.Source is IInteractable) &&
                !(selected.Owner is IInteractable) && !(selected.Source is Inspectable) &&
                !(selected.Owner is Inspectable))
            {
                name = selected.Environment;
                category = TooltipCategory.Environment;
                return true;
            }

            name = SceneNames.FromSource(selected.Source) ?? SceneNames.FromSource(selected.Owner);
            string structureName = name ?? selected.Fallback;
            // For names mentioning a house, building or shop, a nearby portal's scene name may
            // replace the name. Matching ignores case.
            if (structureName != null && (structureName.IndexOf("House", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                structureName.IndexOf("Building", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                structureName.IndexOf("Shop", System.StringComparison.OrdinalIgnoreCase) >= 0))
            {
                string matchingPortalName = null;
                bool ambiguous = false;
                foreach (var entrance in Entrances)
                {
                    if (entrance.Portal == null || !entrance.Portal.gameObject.activeInHierarchy) continue;
                    Vector3 point = entrance.Portal.transform.position;
                    Vector3 min = selected.Bounds.min, max = selected.Bounds.max;
                    // Per-axis distance from the portal position to the box: zero inside, positive
                    // outside. Example: box x from 0 to 4 and point x = 5 gives dx = max(-5,
                    // max(0, 1)) = 1. The squared sum must be at most 1, meaning within one world
                    // unit.
                    float dx = Mathf.Max(min.x - point.x, Mathf.Max(0f, point.x - max.x));
                    float dy = Mathf.Max(min.y - point.y, Mathf.Max(0f, point.y - max.y));
                    float dz = Mathf.Max(min.z - point.z, Mathf.Max(0f, point.z - max.z));
                    if (dx * dx + dy * dy + dz * dz <= 1f)
                    {
                        string portalName = SceneNames.FromSource(entrance.Portal);
                        if (portalName != null)
                        {
                            // Two nearby portals with different names make the match ambiguous, so
                            // the original name is kept.
                            if (matchingPortalName != null &&
                                !string.Equals(matchingPortalName, portalName, System.StringComparison.Ordinal))
                            {
                                ambiguous = true;
                                break;
                            }
                            matchingPortalName = portalName;
                        }
                    }
                }
                if (!ambiguous && matchingPortalName != null) name = matchingPortalName;
            }
            // Falls back to the cached fallback name when neither the sources nor a portal
            // supplied one.
            name = name ?? selected.Fallback;
            category = TooltipCategories.FromScene(selected.Source, selected.Owner, name);
            if (category == TooltipCategory.Interior) interior = TooltipCategories.InteriorFromScene(selected.Source, selected.Owner, name);
            return !string.IsNullOrWhiteSpace(name);
        }
    }
}
