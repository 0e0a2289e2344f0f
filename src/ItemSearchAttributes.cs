/*
 * Collects an item's stats as values under normalized, case-insensitive field names, parsing
 * tooltip lines such as "5-10% Attack Damage" or "Crit: 2%" into numeric ranges. Field maps
 * synonyms so query fields and tooltip names meet on one key, and Value.Compare lets a query test
 * a range against a limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelveLin;

// Normalized dictionary for multi-valued item stats; names and values are not
// globally unique, so each field retains every value.
internal sealed class ItemSearchAttributes
{
    private const string Number = @"[+-]?\d+(?:[.,]\d+)?";
    private static readonly Regex Markup = new Regex(@"<[^>]+>");
    private static readonly Regex StatLine = new Regex(@"^\s*(?<min>" + Number + @")\s*(?:[-–—]\s*(?<max>" + Number + @"))?\s*(?<percent>%?)\s+(?<name>\S.*?)\s*$");
    private static readonly Regex MultiplierLine = new Regex(@"^\s*(?<name>\S.*?)\s*:\s*(?<min>" + Number + @")\s*(?<percent>%?)\s*$");
    private readonly Dictionary<string, List<Value>> _fields = new Dictionary<string, List<Value>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Minimum is null for text-only values, which then never pass a numeric comparison.
    /// </summary>
    internal struct Value
    {
        internal readonly string Text;
        internal readonly double? Minimum;
        internal readonly double Maximum;

        internal Value(string text, double? minimum = null, double maximum = 0)
        {
            Text = text;
            Minimum = minimum;
            Maximum = maximum;
        }

        internal bool Compare(string comparison, double target)
        {
            if (!Minimum.HasValue)
                return false;
            // Less-than tests the top of the range and greater-than the bottom, so 5-10 passes
            // "<11" and ">4" but not "<8"; equality needs both ends equal, so it fails "=7".
            switch (comparison)
            {
                case "<": return Maximum < target;
                case "<=": return Maximum <= target;
                case ">": return Minimum.Value > target;
                case ">=": return Minimum.Value >= target;
                default: return Minimum.Value == target && Maximum == target;
            }
        }
    }

    /// <summary>
    /// Only the switch uses the lowercase form; unmapped keys are returned trimmed with their case,
    /// which the case-insensitive dictionary ignores.
    /// </summary>
    internal static string Field(string key)
    {
        switch (key.Trim().ToLowerInvariant())
        {
            case "magic":
            case "magic damage":
                return "spell damage";
            case "attack damage":
                return "damage";
            case "move speed":
            case "movespeed":
                return "movement speed";
        }
        return key.Trim();
    }

    internal List<Value> Find(string key)
    {
        List<Value> values;
        _fields.TryGetValue(key, out values);
        return values;
    }

    internal void AddText(string key, string text) => Add(Field(key), new Value(text));
    internal void AddNumber(string key, double number) => AddNumber(key, number, number, false);

    /// <summary>
    /// Orders the bounds and builds invariant text, e.g. min 10, max 5 with percent gives "5-10%"
    /// covering 5 to 10.
    /// </summary>
    private void AddNumber(string key, double min, double max, bool percent)
    {
        double lower = Math.Min(min, max), upper = Math.Max(min, max);
        string text = lower.ToString("G", CultureInfo.InvariantCulture);
        if (upper != lower)
            text += "-" + upper.ToString("G", CultureInfo.InvariantCulture);
        if (percent)
            text += "%";
        Add(key, new Value(text, lower, upper));
    }

    private void Add(string key, Value value)
    {
        List<Value> values;
        if (!_fields.TryGetValue(key, out values))
            _fields.Add(key, values = new List<Value>(1));
        values.Add(value);
    }

    internal void AddTooltipStats(string text, string alias = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        // Markup tags are stripped and lines split on '\n' only; a trailing '\r' is absorbed by
        // the patterns' final \s*. Lines matching neither pattern are skipped.
        foreach (string line in Markup.Replace(text, "").Split('\n'))
        {
            Match match = StatLine.Match(line);
            if (!match.Success)
                match = MultiplierLine.Match(line);
            if (!match.Success)
                continue;
            // Commas become decimal points before invariant parsing, so "1,5" reads as 1.5.
            double min = double.Parse(match.Groups["min"].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            Group maxGroup = match.Groups["max"];
            double max = maxGroup.Success ? double.Parse(maxGroup.Value.Replace(',', '.'), CultureInfo.InvariantCulture) : min;
            string name = Field(match.Groups["name"].Value);
            bool percent = match.Groups["percent"].Length != 0;
            AddNumber(name, min, max, percent);
            // The alias receives a copy of the stat unless it normalizes to the same field.
            if (alias != null && !string.Equals(name, Field(alias), StringComparison.OrdinalIgnoreCase))
                AddNumber(Field(alias), min, max, percent);
            // A damage range is also split into single values, e.g. "5-10 Damage" adds min damage
            // 5 and max damage 10.
            if (maxGroup.Success && string.Equals(name, "damage", StringComparison.OrdinalIgnoreCase))
            {
                AddNumber("min damage", Math.Min(min, max));
                AddNumber("max damage", Math.Max(min, max));
            }
        }
    }
}
