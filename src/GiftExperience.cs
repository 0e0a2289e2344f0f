/*
 * Turns gifted items into skill experience for the receiving character. GiftExperienceNative sorts
 * an item into a skill with a base value and caches that per item id after an asynchronous
 * database lookup. GiftExperience.Amount scales the result by rarity and quantity. Claim then
 * clips it to a daily budget kept in a GiftLedger, both globally and per world. Apply adds the
 * granted amount to the current character's profession and runs the caller's persist action first.
 * Only after that does it refresh the level, the listeners and the end-of-day summary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Daily usage for one world. Day is a tick count at midnight and Used is the experience
    /// already granted on that day.
    /// </summary>
    internal sealed class GiftExperienceBudget
    {
        internal long Day;
        internal int Used;

        /// <summary>
        /// Accepts only whole-day tick counts within DateTime's range, with usage from 0 to
        /// DailyLimit inclusive. The ledger loader applies these same rules.
        /// </summary>
        internal static bool Valid(long day, int used)
        {
            return day >= 0 && day <= DateTime.MaxValue.Ticks &&
                   day % TimeSpan.TicksPerDay == 0 && used >= 0 &&
                   used <= GiftExperience.DailyLimit;
        }
    }

    /// <summary>
    /// Skill None means the item grants nothing. Base is the starting amount, and Rarity is copied
    /// from the item data.
    /// </summary>
    internal sealed class GiftExperienceInfo
    {
        internal GiftSkill Skill;
        internal int Base, Rarity;
    }

    // Deterministic, daily-capped, transferable experience for gifts.
    internal static class GiftExperience
    {
        internal const int DailyLimit = 25;

        /// <summary>
        /// Each halving of quantity adds one point, up to three: 1 gives 0, 2-3 give 1, 4-7 give 2,
        /// and 8 or more give 3. Example: Base 3, Rarity 5 clamped to 2, quantity 10 gives 3+2+3 =
        /// 8. Totals stop at 9, and a negative Base or Rarity counts as 0.
        /// </summary>
        internal static int Amount(GiftExperienceInfo info, int quantity)
        {
            if (info == null || info.Skill == GiftSkill.None || quantity < 1) return 0;
            int doublings = 0;
            while (quantity >= 2 && doublings < 3)
            {
                quantity /= 2;
                doublings++;
            }
            return Math.Min(9, Math.Max(0, info.Base) +
                               Math.Max(0, Math.Min(2, info.Rarity)) + doublings);
        }

        /// <summary>
        /// With a world, the per-world budget is read and then both it and the global fields are
        /// written. Without one, only the global ExperienceDay and ExperienceUsed are used. Once
        /// 256 worlds are tracked, a new world gets nothing, matching the loader's limit. A new
        /// world starts at day 0 with nothing used.
        /// </summary>
        internal static int Claim(GiftLedger ledger, GiftExperienceInfo info,
            int quantity, long day, string world = null)
        {
            GiftExperienceBudget budget = null;
            if (world != null && !ledger.ExperienceWorlds.TryGetValue(world, out budget))
            {
                if (ledger.ExperienceWorlds.Count >= 256) return 0;
                budget = new GiftExperienceBudget();
                ledger.ExperienceWorlds.Add(world, budget);
            }
            long savedDay = budget == null ? ledger.ExperienceDay : budget.Day;
            int savedUsed = budget == null ? ledger.ExperienceUsed : budget.Used;
            // A day earlier than the stored one grants nothing, so an older parcel cannot draw on
            // a budget that has since moved on.
            if (day < savedDay) return 0;
            int amount = Amount(info, quantity);
            if (amount == 0) return 0;
            // A later day resets usage before clipping. Example: with 20 used today, an amount of
            // 8 becomes min(8, 25-20) = 5 and Used becomes 25. Any further claim that day returns
            // 0.
            if (day > savedDay) savedUsed = 0;
            amount = Math.Min(amount, Math.Max(0, DailyLimit - savedUsed));
            // The global fields take the day and running total of whichever budget was just
            // claimed from, including a per-world one.
            ledger.ExperienceDay = day;
            ledger.ExperienceUsed = savedUsed + amount;
            if (budget != null)
            {
                budget.Day = day;
                budget.Used = savedUsed + amount;
            }
            return amount;
        }
    }

    // Resolves item metadata on demand. Items without data give no
    // experience, so gifting and delivery still behave as vanilla.
    internal static class GiftExperienceNative
    {
        /// <summary>
        /// Resolved info per item id. An empty info means the item grants nothing, and it also ends
        /// any waiting for that id.
        /// </summary>
        private static readonly Dictionary<int, GiftExperienceInfo> Cache =
            new Dictionary<int, GiftExperienceInfo>();
        /// <summary>
        /// Ids with a database lookup in flight, so repeated calls do not start another lookup.
        /// </summary>
        private static readonly HashSet<int> Requested = new HashSet<int>();
        /// <summary>
        /// The unscaled time after which an unanswered lookup is treated as granting nothing.
        /// </summary>
        private static readonly Dictionary<int, float> Deadlines =
            new Dictionary<int, float>();
        /// <summary>
        /// Maps each ItemID constant value to its field name. The first name found wins when two
        /// constants share a value.
        /// </summary>
        private static readonly Dictionary<int, string> Symbols =
            new Dictionary<int, string>();

        /// <summary>
        /// Built once by reflecting over public int constants, so that Describe can classify items
        /// by name suffixes such as Ore, Bar or Log.
        /// </summary>
        static GiftExperienceNative()
        {
            foreach (FieldInfo field in typeof(ItemID).GetFields(
                     BindingFlags.Public | BindingFlags.Static))
            {
                if (!field.IsLiteral || field.FieldType != typeof(int)) continue;
                int value = (int)field.GetRawConstantValue();
                if (!Symbols.ContainsKey(value)) Symbols[value] = field.Name;
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins. Junk-category items and two specific ids
        /// get no skill. After those come fish, farm goods, minerals, tools (by their profession),
        /// mining materials by name, monster drops, and finally wood and forageables. Anything else
        /// keeps Skill None, and Amount then ignores the stored Rarity.
        /// </summary>
        internal static GiftExperienceInfo Describe(ItemData data, ItemType kind)
        {
            var info = new GiftExperienceInfo { Rarity = (int)data.rarity };
            string symbol;
            Symbols.TryGetValue(data.id, out symbol);
            symbol = symbol ?? "";
            if (data.category == ItemCategory.Crap || data.id == 6107 ||
                data.id == 6116) return info;
            if (kind == ItemType.Fish) { info.Skill = GiftSkill.Fishing; info.Base = 3; }
            else if (kind == ItemType.Plant || kind == ItemType.Crop ||
                     data is SeedData || data.isAnimalProduct || kind == ItemType.Roe)
            { info.Skill = GiftSkill.Farming; info.Base = 3; }
            else if (kind == ItemType.Mineral) { info.Skill = GiftSkill.Mining; info.Base = 4; }
            else if (data is ToolData)
            {
                var tool = (ToolData)data;
                info.Skill = FromNative(tool.profession);
                info.Base = 4;
            }
            else if (data.isGem || symbol.EndsWith("Ore", StringComparison.Ordinal) ||
                     symbol.EndsWith("Bar", StringComparison.Ordinal) ||
                     symbol == "Stone" || symbol == "Heavystone" ||
                     symbol == "DeadStone" || symbol == "DeadHeavystone" ||
                     symbol == "ElvenStone" || symbol == "ElvenHeavystone" ||
                     symbol == "Coal" || symbol == "CrystalCluster" ||
                     symbol == "RefinedMetal" || symbol == "UnrefinedMetal")
            { info.Skill = GiftSkill.Mining; info.Base = symbol.EndsWith("Bar", StringComparison.Ordinal) ? 4 : 2; }
            else if (data.category == ItemCategory.Monster)
            { info.Skill = GiftSkill.Combat; info.Base = 3; }
            else if (data.isForageable || symbol == "Log" ||
                     symbol.EndsWith("Log", StringComparison.Ordinal) ||
                     symbol == "Hardwood" || symbol == "DeadHardwood" ||
                     symbol == "ElvenHardwood" || symbol.EndsWith("Plank", StringComparison.Ordinal) ||
                     symbol.EndsWith("Beam", StringComparison.Ordinal))
            { info.Skill = GiftSkill.Exploration; info.Base = 2; }
            return info;
        }

        /// <summary>
        /// Every profession other than the four named ones, None included, maps to Combat.
        /// </summary>
        private static GiftSkill FromNative(ProfessionType p)
        {
            if (p == ProfessionType.Farmer) return GiftSkill.Farming;
            if (p == ProfessionType.Fisher) return GiftSkill.Fishing;
            if (p == ProfessionType.Miner) return GiftSkill.Mining;
            if (p == ProfessionType.Scavenger) return GiftSkill.Exploration;
            return GiftSkill.Combat;
        }

        /// <summary>
        /// Combat has no direct mapping. The code scans the enum for the first non-None value that
        /// FromNative turns into Combat, so the two methods stay inverse for it. If no such value
        /// exists, the result is None.
        /// </summary>
        private static ProfessionType Native(GiftSkill p)
        {
            switch (p)
            {
                case GiftSkill.Exploration: return ProfessionType.Scavenger;
                case GiftSkill.Fishing: return ProfessionType.Fisher;
                case GiftSkill.Farming: return ProfessionType.Farmer;
                case GiftSkill.Mining: return ProfessionType.Miner;
                case GiftSkill.Combat:
                    foreach (ProfessionType t in Enum.GetValues(typeof(ProfessionType)))
                        if (t != ProfessionType.None && FromNative(t) == GiftSkill.Combat) return t;
                    return ProfessionType.None;
                default: return ProfessionType.None;
            }
        }

        /// <summary>
        /// Returns true only when info is already known. The first call for an id starts a lookup
        /// and returns false unless the database answers synchronously, in which case the final
        /// lookup already sees the result. An unknown id, a missing database, a failure callback or
        /// a thrown exception all cache empty info so callers stop waiting. The same happens when
        /// no answer arrives within ten seconds of unscaled time.
        /// </summary>
        internal static bool TryInfo(byte[] bytes, out GiftExperienceInfo info)
        {
            Item item = GiftNative.Read(bytes).item;
            int id = item.ID();
            if (Cache.TryGetValue(id, out info)) return true;
            float deadline;
            if (Deadlines.TryGetValue(id, out deadline) && Time.unscaledTime >= deadline)
            {
                Cache[id] = new GiftExperienceInfo();
                Requested.Remove(id);
                return Cache.TryGetValue(id, out info);
            }
            if (Requested.Add(id))
            {
                Deadlines[id] = Time.unscaledTime + 10f;
                // Once the cache holds more than 2048 entries it is cleared completely, and the
                // dropped ids simply resolve again on their next request.
                if (Cache.Count > 2048) Cache.Clear();
                if (PSS.Database.Instance == null || !PSS.Database.ValidID(id))
                {
                    Cache[id] = new GiftExperienceInfo();
                    return Cache.TryGetValue(id, out info);
                }
                try
                {
                    PSS.Database.GetData<ItemData>(id,
                        delegate(ItemData data)
                        {
                            Cache[id] = data == null ? new GiftExperienceInfo()
                                : Describe(data, item.Type);
                            Requested.Remove(id);
                        },
                        delegate
                        {
                            Cache[id] = new GiftExperienceInfo();
                            Requested.Remove(id);
                        });
                }
                catch
                {
                    Cache[id] = new GiftExperienceInfo();
                    Requested.Remove(id);
                }
            }
            return Cache.TryGetValue(id, out info);
        }

        /// <summary>
        /// A zero or negative amount still runs persist, but changes no experience.
        /// </summary>
        internal static void Apply(GiftSkill skill, int amount, Action persist)
        {
            if (amount <= 0) { persist(); return; }
            CharacterData character = GameSave.CurrentCharacter;
            ProfessionType type = Native(skill);
            Profession profession = character.Professions[type];
            float original = profession.experience;
            // If persist throws, the old experience is restored and the exception is rethrown, so
            // the in-memory value never runs ahead of the saved one.
            try { profession.experience = original + amount; persist(); }
            catch { profession.experience = original; throw; }
            // Matches Profession.AddExperience and UIEndOfDayScreen.RegisterXP;
            // failures in these native refresh hooks must not hide durable XP.
            try
            {
                // The level is recomputed from the new total. onLevelUp fires only when the level
                // rose, and fires once with the final level even if several levels were crossed.
                int oldLevel = profession.level;
                profession.level = Profession.GetLevelFromExp(profession.experience);
                var levelUp = CharacterData.onLevelUp;
                if (profession.level > oldLevel && levelUp != null) levelUp(type, profession.level);
            }
            catch (Exception e) { Debug.LogWarning("Gift XP saved; level refresh failed: " + e.Message); }
            try
            {
                var addedXp = CharacterData.onAddEXP;
                if (addedXp != null) addedXp(type, amount);
            }
            catch (Exception e) { Debug.LogWarning("Gift XP saved; display refresh failed: " + e.Message); }
            // The end-of-day summary receives the same profession and amount as onAddEXP.
            try { UIHandler.Instance.endOfDayScreen.RegisterXP(type, amount); }
            catch (Exception e) { Debug.LogWarning("Gift XP saved; summary refresh failed: " + e.Message); }
        }
    }
}
