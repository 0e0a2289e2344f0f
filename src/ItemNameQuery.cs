/*
 * Filters items by a typed query of words and, in extended syntax, '!'-negated terms, quoted
 * phrases, /regular expressions/ and quoted "field: value" conditions on sell price or stats. Set
 * parses the text once into word, pattern and attribute lists, and Matches tests attributes, then
 * words, then patterns. Regex time is charged to a budget that BeginRefresh resets. A parse error
 * or an exhausted budget sets Issue, which deactivates the query so every item passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelveLin;

internal sealed class ItemNameQuery
{
    private struct QueryWord
    {
        internal readonly string Text;
        internal readonly bool Excluded;

        internal QueryWord(string text, bool excluded)
        {
            Text = text;
            Excluded = excluded;
        }
    }

    private struct QueryPattern
    {
        internal readonly Regex Regex;
        internal readonly bool Excluded;

        internal QueryPattern(Regex regex, bool excluded)
        {
            Regex = regex;
            Excluded = excluded;
        }
    }

    private struct AttributeCondition
    {
        internal string Field;
        internal string Text;
        internal string Operator;
        internal Regex Pattern;
        internal double? Limit;
        internal bool Excluded;
    }

    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(5);
    /// <summary>
    /// Twelve milliseconds in Stopwatch ticks; multiplying before dividing keeps precision, e.g. a
    /// frequency of 10,000,000 gives 120,000 ticks.
    /// </summary>
    private static readonly long RefreshBudget = Stopwatch.Frequency * 12 / 1000;
    private readonly bool _extendedSyntax;
    private string _query;
    private readonly List<QueryWord> _words = new List<QueryWord>();
    private readonly List<QueryPattern> _patterns = new List<QueryPattern>();
    private readonly List<AttributeCondition> _attributes = new List<AttributeCondition>();
    private Dictionary<string, bool> _regexMatches;
    private long _remainingTicks;
    private const int MaxCachedNames = 4096;
    private const string SellPrice = "sell price";

    internal ItemNameQuery(bool extendedSyntax = false) => _extendedSyntax = extendedSyntax;

    /// <summary>
    /// Any Issue disables the query entirely, so Matches lets every item through instead of none.
    /// </summary>
    internal bool Active => Issue == ItemNameQueryIssue.None && (UsesName || _attributes.Count > 0);
    internal bool UsesName => _words.Count > 0 || _patterns.Count > 0;
    internal bool UsesSellPrice { get; private set; }
    internal bool UsesAttributes { get; private set; }
    internal bool UsesStats { get; private set; }
    internal ItemNameQueryIssue Issue { get; private set; }

    /// <summary>
    /// Setting the same trimmed text again keeps the current terms, Issue and cache. Otherwise all
    /// state is reset; simple syntax only splits on whitespace, so '!' and quotes are taken
    /// literally.
    /// </summary>
    internal void Set(string query)
    {
        query = (query ?? "").Trim();
        if (query == _query)
            return;
        _query = query;
        _regexMatches = null;
        _words.Clear();
        _patterns.Clear();
        _attributes.Clear();
        UsesSellPrice = UsesAttributes = UsesStats = false;
        Issue = ItemNameQueryIssue.None;
        if (_extendedSyntax)
        {
            ReadTerms(query);
            if (_patterns.Count > 0)
                _regexMatches = new Dictionary<string, bool>(StringComparer.Ordinal);
            BeginRefresh();
            return;
        }
        foreach (string word in query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            _words.Add(new QueryWord(word, false));
    }

    /// <summary>
    /// Scans left to right and stops at the first Issue.
    /// </summary>
    private void ReadTerms(string query)
    {
        int index = 0;
        while (index < query.Length && Issue == ItemNameQueryIssue.None)
        {
            if (char.IsWhiteSpace(query[index]))
            {
                index++;
                continue;
            }
            bool excluded = query[index] == '!';
            // A '!' at the end or followed by whitespace is dropped, so "! foo" searches for foo
            // without negation.
            if (excluded && ++index == query.Length || excluded && char.IsWhiteSpace(query[index]))
                continue;
            char opening = query[index];
            if (opening == '\'' || opening == '"' || opening == '/')
            {
                // A quote or slash only closes when followed by whitespace or the end, so in
                // 'don't' x the inner apostrophe does not end the phrase.
                int end = ClosingIndex(query, index, opening);
                if (end < 0)
                {
                    Issue = opening == '/' ? ItemNameQueryIssue.IncompleteRegex : ItemNameQueryIssue.IncompleteQuote;
                    return;
                }
                if (opening == '/')
                    AddPattern(query.Substring(index, end - index + 1), excluded);
                else
                    AddPhrase(query.Substring(index + 1, end - index - 1), opening, excluded);
                index = end + 1;
                continue;
            }
            int wordEnd = index + 1;
            while (wordEnd < query.Length && !char.IsWhiteSpace(query[wordEnd]))
                wordEnd++;
            _words.Add(new QueryWord(query.Substring(index, wordEnd - index), excluded));
            index = wordEnd;
        }
    }

    /// <summary>
    /// Returns the closing index or -1; a backslash skips the character after it, so an escaped
    /// delimiter never closes the term.
    /// </summary>
    private static int ClosingIndex(string query, int start, char opening)
    {
        for (int index = start + 1; index < query.Length; index++)
        {
            if (query[index] == '\\')
                index++;
            else if (query[index] == opening && (index + 1 == query.Length || char.IsWhiteSpace(query[index + 1])))
                return index;
        }
        return -1;
    }

    /// <summary>
    /// A leading '!' inside the quotes flips the outer exclusion, so !"!x" requires x; a phrase of
    /// only "!" becomes empty and is ignored.
    /// </summary>
    private void AddPhrase(string phrase, char quote, bool excluded)
    {
        phrase = phrase.Trim();
        if (phrase.StartsWith("!", StringComparison.Ordinal) && (phrase = phrase.Substring(1).TrimStart()).Length != 0)
            excluded = !excluded;
        if (phrase.Length == 0)
            return;
        if (phrase[0] == '/')
        {
            AddPattern(phrase, excluded);
            return;
        }
        int separator = phrase.IndexOf(':');
        if (separator > 0)
        {
            AddAttribute(phrase.Substring(0, separator), phrase.Substring(separator + 1).Trim(), excluded);
            return;
        }
        // Only the escaped enclosing quote is unescaped, e.g. "say \"hi\"" becomes say "hi"; other
        // backslashes stay.
        _words.Add(new QueryWord(phrase.Replace("\\" + quote, quote.ToString()), excluded));
    }

    /// <summary>
    /// The value becomes an optional operator (&lt;, &lt;=, &gt;, &gt;=, =) with a number, a
    /// /regex/, or plain text. Empty values, operators without numbers and non-numeric sell prices
    /// other than "*" set Issue.
    /// </summary>
    private void AddAttribute(string field, string text, bool excluded)
    {
        field = ItemSearchAttributes.Field(field);
        bool price = IsPrice(field);
        if (text.Length == 0)
        {
            Issue = price ? ItemNameQueryIssue.InvalidSellPrice : ItemNameQueryIssue.InvalidAttribute;
            return;
        }
        var condition = new AttributeCondition { Field = field, Text = text, Excluded = excluded };
        int operatorLength = 0;
        if (text.StartsWith("<", StringComparison.Ordinal) || text.StartsWith(">", StringComparison.Ordinal))
            operatorLength = text.Length > 1 && text[1] == '=' ? 2 : 1;
        else if (text.StartsWith("=", StringComparison.Ordinal))
            operatorLength = 1;
        double number;
        // Operator, spaces, a trailing % and a comma decimal are removed before parsing, e.g. ">=
        // 12,5%" gives operator ">=" and limit 12.5. A number without an operator keeps an empty
        // Operator, which Value.Compare treats as equality.
        string numericText = text.Substring(operatorLength).Trim().TrimEnd('%').Replace(',', '.');
        if (text[0] == '/')
            condition.Pattern = ParsePattern(text);
        else if (double.TryParse(numericText, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number) && !double.IsInfinity(number))
        {
            condition.Limit = number;
            condition.Operator = text.Substring(0, operatorLength);
        }
        else if (operatorLength != 0 || price && text != "*")
        {
            Issue = price ? ItemNameQueryIssue.InvalidSellPrice : ItemNameQueryIssue.InvalidAttribute;
            return;
        }
        if (Issue != ItemNameQueryIssue.None)
            return;
        _attributes.Add(condition);
        UsesSellPrice |= price;
        UsesAttributes |= !price;
        UsesStats |= !price && !string.Equals(field, "affinity", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPrice(string field) => string.Equals(field, SellPrice, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sell price conditions build a one-value Value from the price, with text only when a regex
    /// needs it; other fields pass if any stored value for the field matches.
    /// </summary>
    private bool MatchesAttribute(AttributeCondition condition, int? sellPrice, ItemSearchAttributes attributes)
    {
        if (IsPrice(condition.Field))
        {
            string priceText = condition.Pattern == null ? null : sellPrice.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
            // The lifted comparison is false for a null price, so Value is not read when the price
            // is missing.
            return sellPrice > 0 && MatchesValue(condition, new ItemSearchAttributes.Value(priceText, sellPrice, sellPrice.Value));
        }
        List<ItemSearchAttributes.Value> values = attributes.Find(condition.Field);
        if (values != null)
            foreach (var value in values)
                if (MatchesValue(condition, value))
                    return true;
        return false;
    }

    private bool MatchesValue(AttributeCondition condition, ItemSearchAttributes.Value value)
    {
        if (condition.Limit.HasValue)
            return value.Compare(condition.Operator, condition.Limit.Value);
        if (condition.Pattern != null)
            return CheckRegex(condition.Pattern, value.Text);
        // Plain text needs a case-insensitive exact value, while "*" only requires the field to
        // have some value.
        return condition.Text == "*" || string.Equals(condition.Text, value.Text, StringComparison.OrdinalIgnoreCase);
    }

    internal void BeginRefresh() => _remainingTicks = RefreshBudget;

    /// <summary>
    /// Every condition must hold: excluded terms must be absent, others present. Attribute filters
    /// reject items with no attributes or no positive sell price.
    /// </summary>
    internal bool Matches(string name, int? sellPrice = null, ItemSearchAttributes attributes = null)
    {
        if (!Active)
            return true;
        if (UsesAttributes && attributes == null)
            return false;
        if (UsesSellPrice && sellPrice.GetValueOrDefault() <= 0)
            return false;
        foreach (AttributeCondition attribute in _attributes)
        {
            bool found = MatchesAttribute(attribute, sellPrice, attributes);
            // A regex that ran out of budget during this check sets Issue, and the item passes
            // like every later one.
            if (Issue != ItemNameQueryIssue.None)
                return true;
            if (found == attribute.Excluded)
                return false;
        }
        if (name == null)
            return !UsesName;
        foreach (QueryWord word in _words)
        {
            bool found = name.IndexOf(word.Text, StringComparison.OrdinalIgnoreCase) >= 0;
            if (found == word.Excluded)
                return false;
        }
        return _patterns.Count == 0 || MatchesRegex(name);
    }

    /// <summary>
    /// Results are cached by exact name; every pattern must agree, an included one matching and an
    /// excluded one not.
    /// </summary>
    private bool MatchesRegex(string name)
    {
        bool matched;
        if (_regexMatches.TryGetValue(name, out matched))
            return matched;
        matched = true;
        foreach (QueryPattern pattern in _patterns)
        {
            if (CheckRegex(pattern.Regex, name) != pattern.Excluded)
                continue;
            matched = false;
            break;
        }
        // CheckRegex nulls the cache when the budget runs out, so this check must come before the
        // Add.
        if (Issue != ItemNameQueryIssue.None)
            return true;
        // Once 4096 names are cached, further names are evaluated each time without being stored.
        if (_regexMatches.Count < MaxCachedNames)
            _regexMatches.Add(name, matched);
        return matched;
    }

    /// <summary>
    /// The term needs at least three characters and its first closing slash must be its last
    /// character, so "/a/b/" gives the pattern a/b while "/a/ b/" is incomplete. Syntax errors set
    /// InvalidRegex.
    /// </summary>
    private Regex ParsePattern(string term)
    {
        if (term.Length < 3 || ClosingIndex(term, 0, '/') != term.Length - 1)
        {
            Issue = ItemNameQueryIssue.IncompleteRegex;
            return null;
        }
        try
        {
            return new Regex(term.Substring(1, term.Length - 2), RegexOptions.IgnoreCase, MatchTimeout);
        }
        catch (ArgumentException)
        {
            Issue = ItemNameQueryIssue.InvalidRegex;
            return null;
        }
    }

    /// <summary>
    /// Each match is timed and charged to the shared budget; a timeout, or a budget at or below
    /// zero afterwards, sets RegexTooSlow and drops the cache even if this match succeeded. After
    /// any Issue every check returns false.
    /// </summary>
    private bool CheckRegex(Regex regex, string text)
    {
        if (Issue != ItemNameQueryIssue.None || text == null)
            return false;
        try
        {
            long start = Stopwatch.GetTimestamp();
            bool matched = regex.IsMatch(text);
            _remainingTicks -= Stopwatch.GetTimestamp() - start;
            if (_remainingTicks > 0)
                return matched;
        }
        catch (RegexMatchTimeoutException) { }
        _regexMatches = null;
        Issue = ItemNameQueryIssue.RegexTooSlow;
        return false;
    }

    private void AddPattern(string term, bool excluded)
    {
        Regex regex = ParsePattern(term);
        if (regex != null)
            _patterns.Add(new QueryPattern(regex, excluded));
    }
}
