/*
 * Collects the searchable attributes of one item. Affinity labels are always added, and "None" is
 * added when no category applies. When stats are requested, it also adds rarity, item type, stats
 * parsed from the help description, and type-specific values for tools, armor and food. Some armor
 * stats and meal mana are raised from saved skill-node amounts before they are recorded.
 */
using System;
using System.Collections.Generic;
using Wish;

namespace MelveLin
{
    internal static class StashSearchItemAttributes
    {
        internal static ItemSearchAttributes Read(Item item, ItemData data, bool includeStats)
        {
            var attributes = new ItemSearchAttributes();
            var affinity = StashAffinityCatalog.Classify(item, data);
            // An item can carry several affinity flags, and each set flag adds its own label under
            // the same key.
            foreach (var option in StashAffinityOption.Choices)
                if ((affinity & option.Category) != 0) attributes.AddText("affinity", option.Label);
            if (affinity == 0) attributes.AddText("affinity", "None");
            // Without stats, only affinity can be searched.
            if (!includeStats) return attributes;

            attributes.AddText("rarity", data.rarity.ToString());
            attributes.AddText("item type", NameFallback.Format(item.Type.ToString()));
            attributes.AddTooltipStats(data.HelpDescription(), null);
            if (data is ToolData tool)
            {
                if (tool.requiredLevel > 0) attributes.AddNumber("required level", tool.requiredLevel);
                attributes.AddText("profession", tool.profession.ToString());
            }
            if (data is ArmorData armor)
            {
                if (armor.requiredLevel > 0) attributes.AddNumber("required level", armor.requiredLevel);
                var multiplier = 1f;
                // For the listed armor IDs, an unlocked Exploration10d node raises the multiplier
                // by 0.2 per node amount, so an amount of 2 gives 1.4 and a stat of 10 is recorded
                // as 14.
                if (armor.id == 6108 || armor.id >= 6132 && armor.id <= 6146 || armor.id >= 6150 && armor.id <= 6159)
                    if (GameSave.Exploration.GetNode("Exploration10d", true))
                        multiplier += .2f * GameSave.Exploration.GetNodeAmount("Exploration10d", 3, true);
                AddStats(attributes, armor.stats, multiplier);
                // Bonus stats on the armor item itself are added without the multiplier.
                if (item is ArmorItem enchanted) AddStats(attributes, enchanted.BonusStats);
            }
            if (data is FoodData food)
            {
                if (food.health > 0) attributes.AddNumber("health", food.health);
                var mana = food.mana;
                // Meal mana grows by 5 per Farming7b amount, so base 10 with amount 3 is recorded
                // as 25; this applies only when the item is a FoodItem.
                if (item is FoodItem && food.isMeal && GameSave.Farming.GetNode("Farming7b", true)) mana += GameSave.Farming.GetNodeAmount("Farming7b", 3, true) * 5;
                if (mana > 0) attributes.AddNumber("mana", mana);
                AddStats(attributes, food.maxStats);
            }
            return attributes;
        }

        /// <summary>
        /// Rebuilds each stat with its value scaled, then adds its text under the formatted stat
        /// type name; a null list adds nothing.
        /// </summary>
        private static void AddStats(ItemSearchAttributes attributes, List<Stat> stats, float multiplier = 1f)
        {
            if (stats == null) return;
            foreach (var stat in stats)
            {
                var displayed = new Stat(stat.statType, stat.value * multiplier);
                attributes.AddTooltipStats(displayed.ToString(), NameFallback.Format(stat.statType.ToString()));
            }
        }
    }
}
