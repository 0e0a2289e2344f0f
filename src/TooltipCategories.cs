/*
 * Assigns a hovered object a tooltip category, and for interior objects a section. FromDecoration
 * decides mainly by decoration type, then by name helpers and whether the player is inside.
 * FromScene checks floors, walls, chests and NPCs, hands placed or typed decorations to
 * FromDecoration, and otherwise falls back to whole-word matching of the name through HasWord.
 * When several rules fit, the order of the checks decides the category.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal static class TooltipCategories
    {
        /// <summary>
        /// Matched as whole words by HasWord. Chest, mailbox, cart and bulletin board also appear
        /// in Decorations, but Interactables is tested first in FromScene, so those names become
        /// InteractableObjects.
        /// </summary>
        private static readonly string[] Buildings =
        {
            "house", "building", "shop", "store", "home", "barn", "shed", "tavern",
            "inn", "hospital", "clinic", "hall", "library", "museum", "cafe", "bakery",
            "salon", "greenhouse", "smithery"
        };
        private static readonly string[] Trees = { "tree" };
        private static readonly string[] Interactables =
        {
            "cart", "chest", "destructible barrels", "loot", "loots", "crafting", "workbench",
            "furnace", "anvil", "mailbox", "bulletin board", "breakable"
        };
        private static readonly string[] Decorations =
        {
            "bench", "chair", "table", "lamp", "lantern", "fence", "gate", "statue",
            "fountain", "chest", "sign", "bed", "couch", "sofa", "rug", "vase", "planter",
            "pot", "barrel", "crate", "brazier", "mailbox", "cart", "bulletin board"
        };

        internal static TooltipCategory FromDecoration(Decoration decoration)
        {
            // Chests and bee boxes are caught before the crop, tree and building checks.
            if (decoration is Chest || ObjectNames.IsBeeBox(decoration))
            {
                return TooltipCategory.InteractableObjects;
            }
            if (decoration is Crop)
            {
                return TooltipCategory.Crops;
            }
            if (decoration is Tree || decoration is ForageTree)
            {
                return TooltipCategory.Trees;
            }
            if (decoration is Building)
            {
                return TooltipCategory.Houses;
            }
            if (FlooringNames.IsDecoration(decoration))
            {
                return TooltipCategory.Interior;
            }
            string objectName = ObjectNames.Get(decoration);
            // The double lamp post goes to Others before any type-based rule can claim it.
            if (IsDoubleLamp(objectName))
            {
                return TooltipCategory.Others;
            }
            if (decoration is Chest || decoration is OneTimeChest || decoration is CraftingTable
                || decoration is CraftingMachine || decoration is Minecart || decoration is Cart
                || decoration is DestructibleDecoration || decoration is Rock || decoration is Wood)
            {
                return TooltipCategory.InteractableObjects;
            }
            if (InteriorContext.IsInside)
            {
                // Beds, tables and furniture names count as Interior only indoors. Outdoors they
                // fall through to the later checks.
                if (decoration is Bed || decoration is Table || InteriorNames.IsFurniture(objectName))
                {
                    return TooltipCategory.Interior;
                }
            }
            if (decoration is IInteractable || decoration is Rock || decoration is Wood
                || decoration is DestructibleDecoration || decoration is Minecart)
            {
                return TooltipCategory.InteractableObjects;
            }
            if (EnvironmentNames.FromName(decoration.gameObject.name) == "Pine Tree"
                || EnvironmentNames.FromName(decoration.decorationName) == "Pine Tree")
            {
                return TooltipCategory.Environment;
            }
            // An unmatched decoration is Interior indoors and DecorativeObjects outdoors.
            return InteriorContext.IsInside ? TooltipCategory.Interior : TooltipCategory.DecorativeObjects;
        }

        internal static TooltipCategory FromScene(Component source, Component owner, string name)
        {
            // The owner decides first. The source counts only when there is no owner.
            if (owner is Floor || owner is Wall
                || (owner == null && (source is Floor || source is Wall)))
            {
                return TooltipCategory.Interior;
            }
            if (owner is Chest || source is Chest)
            {
                return TooltipCategory.InteractableObjects;
            }
            if (ObjectNames.IsBeeBox(owner as Decoration) || ObjectNames.IsBeeBox(source as Decoration))
            {
                return TooltipCategory.InteractableObjects;
            }
            if (IsDoubleLamp(name))
            {
                return TooltipCategory.Others;
            }
            Decoration decoration = owner as Decoration;
            // Delegates only decorations that are placed, preplaced or of a type that
            // FromDecoration handles explicitly. Others continue through the scene rules.
            if (decoration != null && (decoration.Placed || decoration.IsPrePlaced
                || decoration is Crop || decoration is Tree || decoration is ForageTree
                || decoration is Building || decoration is Rock || decoration is Wood
                || decoration is DestructibleDecoration || decoration is IInteractable
                || decoration is Minecart))
            {
                return FromDecoration(decoration);
            }
            // An Inspectable source is preferred over an Inspectable owner.
            Inspectable inspectable = source as Inspectable ?? owner as Inspectable;
            if (source is NPCAI || source is NPCInteractable || (inspectable != null && inspectable.isNPC))
            {
                return TooltipCategory.Npcs;
            }
            // A flooring name means Interior only for objects that are not interactive, not
            // portals and not inspectable.
            if (!(source is IInteractable) && !(source is ScenePortalSpot)
                && !(owner is IInteractable) && inspectable == null && FlooringNames.Matches(name))
            {
                return TooltipCategory.Interior;
            }
            // Wall and furniture names count only indoors, and never for portals or buildings.
            if (!(source is ScenePortalSpot) && !(source is Building) && InteriorContext.IsInside)
            {
                if (InteriorNames.IsWall(name) || InteriorNames.IsFurniture(name))
                {
                    return TooltipCategory.Interior;
                }
            }
            if (source is Building || HasWord(name, Buildings))
            {
                return TooltipCategory.Houses;
            }
            if (inspectable != null || source is IInteractable || owner is IInteractable)
            {
                return TooltipCategory.InteractableObjects;
            }
            if (source is DecorativeTree || owner is DecorativeTree)
            {
                return TooltipCategory.Environment;
            }
            if (HasWord(name, Interactables))
            {
                return TooltipCategory.InteractableObjects;
            }
            if (HasWord(name, Decorations))
            {
                return InteriorContext.IsInside ? TooltipCategory.Interior : TooltipCategory.DecorativeObjects;
            }
            if (HasWord(name, Trees))
            {
                return TooltipCategory.Environment;
            }
            // The last resort: an environment name on a non-interactive or portal source marks it
            // Environment, unless it is inspectable.
            if (source == null || source is ScenePortalSpot || !(source is IInteractable))
            {
                if (inspectable == null && EnvironmentNames.FromName(name) != null)
                {
                    return TooltipCategory.Environment;
                }
            }
            return TooltipCategory.Others;
        }

        /// <summary>Match the double lamp post exactly, ignoring case, so unrelated names with
        /// the same words remain elsewhere.</summary>
        private static bool IsDoubleLamp(string name)
        {
            return string.Equals(name, "Lamp Post Double", StringComparison.OrdinalIgnoreCase);
        }

        internal static InteriorSection InteriorFromDecoration(Decoration decoration)
        {
            return FlooringNames.IsDecoration(decoration) ? InteriorSection.Floors : InteriorSection.Furniture;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a flooring name alone gives Floors even when
        /// an unrelated owner exists. Floors are checked before Walls.
        /// </summary>
        internal static InteriorSection InteriorFromScene(Component source, Component owner, string name)
        {
            if (owner is Floor || (owner == null && source is Floor || FlooringNames.Matches(name)))
            {
                return InteriorSection.Floors;
            }
            if (owner is Wall || (owner == null && source is Wall || InteriorNames.IsWall(name)))
            {
                return InteriorSection.Walls;
            }
            return InteriorSection.Furniture;
        }

        /// <summary>Match a complete dictionary word with an optional trailing plural "s".</summary>
        private static bool HasWord(string text, string[] words)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            // Every occurrence of each word is tried until one sits on letter boundaries.
            foreach (string word in words)
            {
                int index = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
                while (index >= 0)
                {
                    int end = index + word.Length;
                    bool leftBoundary = index == 0 || !char.IsLetter(text[index - 1]);
                    // A trailing "s" is allowed only as the final character. "Wooden Chairs"
                    // matches "chair", while "Chairside" does not.
                    bool rightBoundary = end == text.Length || !char.IsLetter(text[end])
                        || (end + 1 == text.Length && (text[end] == 's' || text[end] == 'S'));
                    if (leftBoundary && rightBoundary)
                    {
                        return true;
                    }
                    // Resumes after the failed match so a later occurrence can still succeed.
                    index = text.IndexOf(word, end, StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }
    }
}
