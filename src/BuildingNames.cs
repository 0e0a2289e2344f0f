/*
 * Turns raw scene or object names into display building names. A name is cleaned, stripped of
 * spaces and underscores and looked up in a fixed table; failing that, names ending in " House" or
 * "Exterior" are matched against known residents and shown as that resident's house. FromRoot
 * caches each raw input's answer, null included, until InvalidateCache; FromDestination is
 * uncached and falls back to the cleaned name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Wish;

namespace MelveLin
{
    internal static class BuildingNames
    {
        /// <summary>
        /// Keys are compacted names compared ignoring case, so "Town Hall" and "town_hall" both
        /// reach "townhall".
        /// </summary>
        static readonly Dictionary<string, string> Places = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "generalstorebase", "General Store" }, { "generalstore", "General Store" },
            { "herbstorebase", "Herb Store" }, { "herbstore", "Herb Store" },
            { "clothingstoreexterior", "Clothing Store" }, { "clothingstore", "Clothing Store" },
            { "townhall", "Town Hall" }, { "salon", "Salon" }, { "townhouse", "Town House" },
            { "blacksmith", "Solon's Smithery" }, { "solon'ssmithery", "Solon's Smithery" },
            { "buildinglibraryexteriortop", "Library" }, { "library", "Library" },
            { "buildinghospital0top", "Hospital" }, { "hospital", "Hospital" },
            { "shmuseumexteriortop", "Museum" }, { "museum", "Museum" }, { "lynnexterior", "Lynn's House" },
            { "topeehouse", "Topi's House" }
        };

        /// <summary>
        /// Results depend on the NPC list at lookup time, so a cached null stays until
        /// InvalidateCache clears it.
        /// </summary>
        static readonly Dictionary<string, string> RootCache = new Dictionary<string, string>(StringComparer.Ordinal);
        internal static void InvalidateCache() { RootCache.Clear(); }

        internal static string FromRoot(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string known; if (RootCache.TryGetValue(raw, out known)) return known;
            string name = SceneNames.Clean(raw);
            if (name != null)
            {
                string compact = Compact(name);
                if (!Places.TryGetValue(compact, out known))
                {
                    if (name.EndsWith(" House", StringComparison.OrdinalIgnoreCase))
                    {
                        // Drops the six characters of " House", so "Lynn's House" leaves "Lynn's".
                        string owner = name.Substring(0, name.Length - 6);
                        if (owner.EndsWith("'s", StringComparison.OrdinalIgnoreCase) || Resident(owner) != null) known = House(owner);
                    }
                    else if (NamePatterns.IsMatch(raw, @"(?:[_\s]|[a-z])Exterior(?:\s*\(\d+\))?$", RegexOptions.IgnoreCase))
                    {
                        string owner = Resident(name); if (owner != null) known = House(owner);
                    }
                }
            }
            RootCache[raw] = known;
            return known;
        }

        internal static string FromDestination(string raw)
        {
            string name = SceneNames.Clean(raw);
            if (name == null) return null;
            string known;
            if (Places.TryGetValue(Compact(name), out known)) return known;
            if (name.EndsWith(" House", StringComparison.OrdinalIgnoreCase))
            {
                string owner = name.Substring(0, name.Length - 6);
                if (owner.EndsWith("'s", StringComparison.OrdinalIgnoreCase) || Resident(owner) != null) return House(owner);
            }
            string resident = Resident(name);
            return resident == null ? name : House(resident);
        }

        static string Resident(string name)
        {
            // Pod and Lynn resolve without the NPC manager.
            if (string.Equals(name, "Pod", StringComparison.OrdinalIgnoreCase)) return "Pod";
            if (string.Equals(name, "Lynn", StringComparison.OrdinalIgnoreCase)) return "Lynn";
            NPCManager manager = SingletonBehaviour<NPCManager>.Instance;
            if (manager != null) foreach (NPCAI npc in manager._npcsList)
                if (npc != null && (string.Equals(name, npc.OriginalName, StringComparison.OrdinalIgnoreCase) || string.Equals(name, npc.ActualNPCName, StringComparison.OrdinalIgnoreCase)))
                    return string.IsNullOrWhiteSpace(npc.ActualNPCName) ? npc.OriginalName : npc.ActualNPCName;
            return null;
        }

        static string House(string owner)
        {
            owner = owner.Trim();
            if (owner.EndsWith("'s", StringComparison.OrdinalIgnoreCase)) owner = owner.Substring(0, owner.Length - 2);
            string resident = Resident(owner);
            if (resident != null) owner = resident;
            else if (owner == owner.ToLowerInvariant()) owner = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(owner);
            return owner + "'s House";
        }

        static string Compact(string name) { return NamePatterns.Replace(name, @"[\s_]+", "", RegexOptions.None); }
    }
}
