/*
 * Works out what the mouse is pointing at and returns a tooltip name, with optional details,
 * filtered by the enabled tooltip categories and per-type settings. The public TryRead overloads
 * all lead into one private reader. That reader resets the shared hover state and checks gameplay
 * gates. It then ticks the scene target cache and tries NPCs first, then decorations under the
 * cursor, then scene-world objects. Each exit point records a readable LastStatus.
 * HoveredDecoration and HoveredSource stay set when a category check rejects the target, so
 * callers can still see what was hovered.
 */
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal static class ObjectReader
    {
        /// <summary>
        /// Sum of the picker, NPC and scene-world cache counts, recomputed on each access.
        /// </summary>
        internal static int CachedObjectCount
        {
            get { return ObjectPicker.CachedObjectCount + NpcReader.CachedNpcCount + SceneWorldReader.CachedCount; }
        }

        /// <summary>
        /// Each read starts this at "waiting for gameplay" and overwrites it where the read stops.
        /// Early gate failures leave that initial text, and a miss by every reader leaves "no
        /// object or NPC under mouse".
        /// </summary>
        internal static string LastStatus { get; private set; }
        internal static Decoration HoveredDecoration { get; private set; }
        internal static Component HoveredSource { get; private set; }

        /// <summary>
        /// Drops the current hover references along with the scene target and name caches, so the
        /// next read rebuilds them instead of reusing old entries.
        /// </summary>
        internal static void InvalidateCache()
        {
            HoveredDecoration = null;
            HoveredSource = null;
            SceneTargets.InvalidateCache();
            ObjectNames.InvalidateCache();
        }

        /// <summary>
        /// Ticks scene targets only during live gameplay: a missing player, the main-menu player or
        /// an active overlay gate skips the tick.
        /// </summary>
        internal static void UpdateTargets()
        {
            Player player = Player.Instance;
            if (player != null && !player.IsMainMenuPlayer && !OverlaySceneGate.Hidden) SceneTargets.Tick();
        }

        /// <summary>
        /// Passes no settings, so the interior and crop checks that require settings are skipped.
        /// </summary>
        internal static bool TryRead(out string objectName, out string details)
        { return TryRead(TooltipCategory.Default, out objectName, out details); }

        internal static bool TryRead(TooltipCategory enabled, out string objectName, out string details)
        { return TryRead(enabled, null, out objectName, out details); }

        /// <summary>
        /// Uses the effective categories from settings and passes settings on, so the interior,
        /// crop and scenery filters can apply.
        /// </summary>
        internal static bool TryRead(SettingsState settings, out string objectName, out string details)
        { return TryRead(settings.EffectiveCategories, settings, out objectName, out details); }
        private static bool TryRead(TooltipCategory enabled, SettingsState settings, out string objectName, out string details)
        {
            objectName = null;
            details = null;
            HoveredDecoration = null;
            HoveredSource = null;
            LastStatus = "waiting for gameplay";
            if (OverlaySceneGate.Hidden) { LastStatus = "hidden during cutscene"; return false; }
            // With every category off, the read still continues if totem range or hover outlines
            // are enabled, so the hover references still get filled; the later category checks
            // then reject the tooltip itself.
            if (enabled == TooltipCategory.None) { if (settings == null || (!settings.TotemRangeEnabled && !settings.OutlineHoverEnabled)) return false; }

            Player player = Player.Instance;
            if (player == null || player.IsMainMenuPlayer || player.Camera == null ||
                !player.gameObject.activeInHierarchy || GameManager.SceneTransitioning || MouseVisualManager.UsingController)
                return false;

            GameManager gameManager = GameManager.Instance;
            if (gameManager == null) return false;

            // Scene targets are refreshed and the screen hover read is begun before any of the
            // readers below run.
            SceneTargets.Tick();
            ScreenHover.BeginRead(player.Camera);
            // NPCs take priority: a hovered NPC ends the read here even when its category is
            // disabled, so nothing behind it is tried.
            if (NpcReader.TryRead(player.Camera, out objectName))
            {
                HoveredSource = NpcReader.HoveredSource;
                if ((enabled & TooltipCategory.Npcs) == 0) { objectName = null; LastStatus = "NPC category disabled"; return false; }
                LastStatus = "showing NPC tooltip"; return true;
            }

            Decoration hovered = ObjectPicker.Find(gameManager, player.Camera);
            HoveredDecoration = hovered; HoveredSource = hovered;
            LastStatus = "no object or NPC under mouse";
            if (hovered == null)
            {
                // Scene-world objects are tried only when the picker found nothing. A scene hit
                // can also yield a decoration, which then continues into the decoration path after
                // passing the scene category and filters.
                if (!SceneWorldReader.TryRead(player.Camera, out objectName, out hovered, out TooltipCategory sceneCategory, out InteriorSection sceneInterior))
                    return false;
                HoveredDecoration = hovered; HoveredSource = SceneWorldReader.HoveredSource;
                if ((enabled & sceneCategory) == 0 || (settings != null && sceneCategory == TooltipCategory.Interior &&
                    !settings.IncludesInterior(sceneInterior)) ||
                    !SceneryFilters.Allows(settings, sceneCategory, objectName))
                { objectName = null; LastStatus = "scene target category disabled"; return false; }
                // A scene hit with no decoration has no details to add, so its name is the whole
                // tooltip.
                if (hovered == null) { LastStatus = "showing scene object tooltip"; return true; }
            }
            string buildingName;
            // A building replaces the object name and is shown under the Houses category instead
            // of the decoration's own category.
            if (SceneWorldReader.TryGetBuildingName(hovered, out buildingName))
            {
                if ((enabled & TooltipCategory.Houses) == 0) { objectName = null; LastStatus = "building category disabled"; return false; }
                objectName = buildingName; LastStatus = "showing building tooltip"; return true;
            }
            TooltipCategory category = TooltipCategories.FromDecoration(hovered);
            if ((enabled & category) == 0 || (settings != null && category == TooltipCategory.Interior &&
                !settings.IncludesInterior(TooltipCategories.InteriorFromDecoration(hovered))))
            { objectName = null; LastStatus = "object category disabled"; return false; }
            objectName = ObjectNames.Get(hovered);
            if (!SceneryFilters.Allows(settings, category, objectName))
            { objectName = null; LastStatus = "scenery group disabled"; return false; }
            Crop crop = hovered as Crop;
            if (crop != null)
            {
                // The seed's id is used when the seed data has a positive id; for example, seed id
                // 0 falls back to the decoration's own id.
                int cropId = crop.SeedData != null && crop.SeedData.id > 0 ? crop.SeedData.id : hovered.id;
                // Recorded before the crop filter is checked, so disabled crop types still reach
                // the catalog.
                CropCatalog.Remember(cropId, objectName, true);
                if (settings != null && !settings.IncludesCrop(cropId))
                { objectName = null; LastStatus = "crop type disabled"; return false; }
                details = CropDetails.Read(crop);
            }
            else
            {
                Tree tree = hovered as Tree;
                ForageTree forageTree = hovered as ForageTree;

                // Details come from the first matching concrete type only; other decoration types
                // leave details null.
                if (tree != null)
                    details = tree.data == null ? "Growth time unknown" : TreeGrowth.Format(tree.data.stage, false, tree.data.fallen);
                else if (forageTree != null)
                    details = FruitTreeDetails.Read(forageTree);
                else if (hovered is DestructibleDecoration)
                    details = DestructibleDetails.Read((DestructibleDecoration)hovered);
                else if (hovered is OneTimeChest)
                    details = ChestDetails.Read((OneTimeChest)hovered);
                else if (hovered is Scarecrow)
                    details = TotemDetails.Read((Scarecrow)hovered);
            }

            // Reaching this point is reported as shown, but a blank or whitespace name still makes
            // the read return false.
            LastStatus = "showing " + hovered.GetType().Name + " tooltip";
            return !string.IsNullOrWhiteSpace(objectName);
        }

    }
}
