/*
 * Turns raw scene object names into display names. Clean formats a name through NameFallback and
 * maps known scene asset names to fixed labels; most of these patterns also accept a trailing
 * "(n)" duplicate suffix. Any other name has its whitespace collapsed. Plant and Tree build on
 * Clean, while Rock applies its own node, stone and ore rules, using the world object's name to
 * tell large stones apart.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelveLin;

internal static class WorldNames
{
    /// <summary>
    /// Bare material names that Rock turns into "… Ore" even without a node suffix; matching
    /// ignores case, so "havenite" counts.
    /// </summary>
    private static readonly HashSet<string> OreMaterials = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Copper", "Iron", "Gold", "Mithril", "Adamant", "Adamantite", "Sunite",
        "Glorite", "Elvenite", "Mana", "Sapphire", "Ruby", "Amethyst", "Diamond",
        "Black Diamond", "Havenite",
    };

    /// <summary>
    /// Returns null for null or blank input. Otherwise the checks run in order and the first match
    /// wins, with whitespace collapse as the fallback.
    /// </summary>
    internal static string Clean(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        string value = NameFallback.Format(name);
        // Checked first, so numbered foliage always reads as "Grass".
        if (IsNumberedFoliage(value))
            return "Grass";
        if (NamePatterns.IsMatch(value, @"^mines\s*1(?:\s*\(\d+\))?$", RegexOptions.CultureInvariant))
            return "Sun Haven Mines";
        if (NamePatterns.IsMatch(value, @"^bulletin\s+board\s+retexture(?:\s*\(\d+\))?$", RegexOptions.CultureInvariant))
            return "Bulletin Board";
        // Both "minecart" and "mine cart (3)" give "Cart".
        if (NamePatterns.IsMatch(value, @"^mine\s*cart(?:\s*\(\d+\))?$", RegexOptions.CultureInvariant))
            return "Cart";
        if (NamePatterns.IsMatch(value, @"^building\s*2\s+3(?:\s+assets(?:\s+lit)?)?(?:\s*\(\d+\))?$", RegexOptions.CultureInvariant))
            return "Town House";
        if (NamePatterns.IsMatch(value, @"^town\s+center\s+building\s*[123]\s+green(?:\s+lit)?(?:\s+glow)?(?:\s*\(\d+\))?$", RegexOptions.CultureInvariant))
            return "Town House";
        if (NamePatterns.IsMatch(value, @"^wide\s+bench\s*0\s+a(?:\s*\(\d+\))?$", RegexOptions.CultureInvariant))
            return "Wide Bench";
        if (NamePatterns.IsMatch(value, @"^lamp\s+post\s+double(?:\s*\(\d+\))?$", RegexOptions.CultureInvariant))
            return "Lamp Post Double";
        if (NamePatterns.IsMatch(value, @"^dandelion\s+breakable(?:\s*\(\d+\))?$", RegexOptions.CultureInvariant))
            return "Dandelion Breakable";
        if (NamePatterns.IsMatch(value, @"^pine\s*tree\s*wip\s*\d*(?:\s*\(\d+\))?$", RegexOptions.CultureInvariant))
            return "Pine Tree";
        if (NamePatterns.IsMatch(value, @"^blacksmith\s+exterior\s+test(?:\s*\(\d+\))?$", RegexOptions.CultureInvariant))
            return "Solon's Smithery";
        // Accepts four spellings and any run of number suffixes, so "reccuring chest-2 (1)" gives
        // "Chest".
        if (NamePatterns.IsMatch(value,
            @"^(?:recurring|reccuring|recuring|reccurring)\s*chest(?:[\s-]*\d+|\s*\(\d+\))*$",
            RegexOptions.CultureInvariant))
            return "Chest";
        // Accepts the word order either way, so "barrel breakable 2" and "destructible barrels"
        // both give "Destructible Barrels".
        if (NamePatterns.IsMatch(value,
            @"^(?:barrels?\s*(?:destruction|detruction|destructible|breakable)|(?:destructible|breakable)\s*barrels?)(?:[\s-]*\d+|\s*\(\d+\))*$",
            RegexOptions.CultureInvariant))
            return "Destructible Barrels";
        // Runs of whitespace become one space and the ends are trimmed.
        return NamePatterns.Replace(value, @"\s+", " ", RegexOptions.None).Trim();
    }

    internal static bool IsNumberedFoliage(string formatted)
    {
        // Requires at least one number: "foliage 12" and "foliage-3 (2)" match, but a bare
        // "foliage" does not.
        return NamePatterns.IsMatch(formatted, @"^foliage(?:[\s-]*\d+|\s*\(\d+\))+$", RegexOptions.CultureInvariant);
    }

    internal static bool IsBarrel(string name)
    {
        // Looks for "barrel" or "barrels" as a whole word anywhere in the formatted name; null or
        // blank input gives false.
        return !string.IsNullOrWhiteSpace(name) && NamePatterns.IsMatch(
            NameFallback.Format(name), @"\bbarrels?\b", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Upper-cases the first letter only if it is lower case, leaving any leading non-letters: "2
    /// apple" becomes "2 Apple". Null is returned when Clean returns null.
    /// </summary>
    internal static string Plant(string name)
    {
        name = Clean(name);
        if (name == null)
            return null;
        for (int index = 0; index < name.Length; index++)
        {
            if (!char.IsLetter(name[index]))
                continue;
            return char.IsLower(name[index]) ? name.Substring(0, index) +
                char.ToUpperInvariant(name[index]) + name.Substring(index + 1) : name;
        }
        return name;
    }

    internal static string Tree(string name)
    {
        name = NameFallback.Format(name);
        // Strips a trailing " seed" or " seeds".
        string baseName = NamePatterns.Replace(name, @"\s+seeds?$", "",
            RegexOptions.CultureInvariant).Trim();
        // " Tree" is added only when a seed suffix was removed and no "tree" remains, so "apple
        // seeds" becomes "apple Tree" before Plant raises the first letter.
        if (!string.Equals(name, baseName, StringComparison.Ordinal) &&
            !NamePatterns.IsMatch(baseName, @"\btree$", RegexOptions.CultureInvariant))
            baseName += " Tree";
        return Plant(baseName);
    }

    internal static string Rock(string name, string worldName)
    {
        name = NameFallback.Format(name);
        // Removes a trailing "node" or "nodes" with an optional number; "mana node 2" leaves
        // "mana".
        string baseName = NamePatterns.Replace(name, @"\s*nodes?(?:\s*\d+)?$", "",
            RegexOptions.CultureInvariant).Trim();
        bool formerNode = !string.Equals(name, baseName, StringComparison.Ordinal);
        // A name that was only a node, such as "node 3", gives "Rock".
        if (baseName.Length == 0)
            return "Rock";
        bool large = NamePatterns.IsMatch(baseName,
            @"^(?:large|big)\s*(?:rock|stone)$|^boulder$", RegexOptions.CultureInvariant);
        bool plainStone = NamePatterns.IsMatch(baseName,
            @"^(?:stone|rock)$", RegexOptions.CultureInvariant);
        // A plain "stone" or "rock" counts as large when the world object's name mentions a large
        // or big rock or stone, or a boulder.
        if (large || (plainStone && NamePatterns.IsMatch(NameFallback.Format(worldName),
            @"\b(?:large|big)\s*(?:rock|stone)|\bboulder\b", RegexOptions.CultureInvariant)))
            return "Large Rock";
        if (plainStone)
            return "Stone";
        if (string.Equals(baseName, "Coal", StringComparison.OrdinalIgnoreCase))
            return "Coal";
        // Names that already end in ore, stone, rock or crystal are kept, so "iron ore node" gives
        // "iron ore" with no second "Ore".
        if (NamePatterns.IsMatch(baseName,
            @"\b(?:ore|stone|rock|crystal)$", RegexOptions.CultureInvariant))
            return baseName;
        // Former nodes and known materials get a capital first letter and " Ore": "mana node 2"
        // gives "Mana Ore".
        if (formerNode || OreMaterials.Contains(baseName))
        {
            if (char.IsLower(baseName[0]))
                baseName = char.ToUpperInvariant(baseName[0]) + baseName.Substring(1);
            return baseName + " Ore";
        }
        return baseName;
    }
}
