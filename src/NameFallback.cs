/*
 * Turns a raw object name into a readable label, backed by per-thread caches of compiled regular
 * expressions.
 */
namespace MelveLin;
using System;
using System.Text.RegularExpressions;

static class NameFallback
{
	/// <summary>
	/// "Big_RockNPCSpawn(Clone)" becomes "Big RockNPCSpawn", then the first split gives "Big Rock
	/// NPCSpawn" and the acronym split gives "Big Rock NPC Spawn". Blank input, or input that trims
	/// to nothing, yields "Object".
	/// </summary>
	internal static string Format(string name)
	{
		if (string.IsNullOrWhiteSpace(name)) return "Object";
		name = name.Replace("(Clone)", "").Replace('_', ' ').Replace('\n', ' ').Replace('\r', ' ');
		name = NamePatterns.Replace(name, "([a-z0-9])([A-Z])", "$1 $2");
		name = NamePatterns.Replace(name, "([A-Z])([A-Z][a-z])", "$1 $2");
		name = NamePatterns.Replace(name, "\\s+", " ").Trim();
		return name.Length == 0 ? "Object" : name;
	}
}

static class NamePatterns
{
	[ThreadStatic] static System.Collections.Generic.Dictionary<string, Regex> _plain, _ignoreCase;
	[ThreadStatic] static string _culture;
	/// <summary>
	/// Caches only None and IgnoreCase, in separate per-thread dictionaries that are rebuilt when
	/// the culture name changes. Once a dictionary holds 128 patterns, new ones are compiled on
	/// every call.
	/// </summary>
	static Regex Get(string pattern, RegexOptions options)
	{
		if (options != RegexOptions.None && options != RegexOptions.IgnoreCase)
			return new Regex(pattern, options); // Preserve unusual caller-owned semantics.
		string culture = System.Globalization.CultureInfo.CurrentCulture.Name;
		if (_plain == null || _culture != culture)
		{
			_culture = culture;
			_plain = new System.Collections.Generic.Dictionary<string, Regex>(StringComparer.Ordinal);
			_ignoreCase = new System.Collections.Generic.Dictionary<string, Regex>(StringComparer.Ordinal);
		}
		var cache = options == RegexOptions.None ? _plain : _ignoreCase;
		if (!cache.TryGetValue(pattern, out Regex regex))
		{
			regex = new Regex(pattern, options);
			if (cache.Count < 128) cache.Add(pattern, regex); // Bound hostile/incidental patterns.
		}
		return regex;
	}
	internal static bool IsMatch(string input, string pattern, RegexOptions options = RegexOptions.None) =>
		Get(pattern, options).IsMatch(input);
	internal static string Replace(string input, string pattern, string replacement, RegexOptions options = RegexOptions.None) =>
		Get(pattern, options).Replace(input, replacement);
}
