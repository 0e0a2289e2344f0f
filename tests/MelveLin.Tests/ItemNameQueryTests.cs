/*
 * Checks ItemNameQuery's filter language. Each test builds a query, sets its text, and asks
 * Matches about item names and an optional sell price. Where the text is malformed, it reads Issue
 * and Active. With extended syntax, quotes make phrases, a leading '!' excludes and slashes hold a
 * regular expression; plain syntax takes all of these as literal text.
 */
using MelveLin;
using Xunit;

namespace MelveLin.Tests;

// J14 and J21: the query language of chest and store search.
public class ItemNameQueryTests
{
    /// <summary>
    /// Extended syntax is what gives quotes, bangs and slashes their meaning; the plain-syntax test
    /// below shows them read literally otherwise.
    /// </summary>
    static ItemNameQuery Query(string text)
    {
        var query = new ItemNameQuery(extendedSyntax: true);
        query.Set(text);
        return query;
    }

    [Fact]
    public void WordsPhrasesAndExclusionsMustAllHold()
    {
        // The terms must all hold: the name contains "ore" and the phrase "copper bar" regardless
        // of case, and does not contain "gold". The second name fails on the exclusion and the
        // third on the missing phrase.
        var query = Query("ore 'copper bar' !gold");
        Assert.True(query.Matches("Copper Bar ore Collector"));
        Assert.False(query.Matches("Gold Copper Bar ore Collector"));
        Assert.False(query.Matches("Iron ore Collector"));
    }

    [Fact]
    public void PatternMatchesWholeNameWithinItsTimeBudget()
    {
        Query("/^c.*r$/").Matches("warm up the regex engine");
        var query = Query("/^c.*r$/ !/^cop/");
        // Each check gets a fresh time budget, as each refresh of the search does.
        Assert.True(query.Matches("Cedar"));
        query.BeginRefresh();
        // "Copper" fits ^c.*r$ regardless of case but is rejected by the !/^cop/ exclusion.
        Assert.False(query.Matches("Copper"));
        query.BeginRefresh();
        // "Cedar Log" ends in "g", so the anchored pattern fails on the whole name even though
        // "Cedar" alone matched.
        Assert.False(query.Matches("Cedar Log"));
        // No check ran past its budget or broke the pattern, so no issue is recorded.
        Assert.Equal("None", query.Issue.ToString());
    }

    [Fact]
    public void PlainSyntaxTakesQuotesAndBangsLiterally()
    {
        var query = new ItemNameQuery();
        query.Set("!gold");
        Assert.False(query.Matches("Gold Bar"));
        // "Gold Bar" lacks the literal text "!gold", while "Item !gold" contains it.
        Assert.True(query.Matches("Item !gold"));
    }

    [Fact]
    public void SellPriceConditionCompares()
    {
        // This quoted text is read as a condition on the price argument: 150 passes, 250 fails,
        // and a missing price never matches.
        var query = Query("'sell price: <200'");
        Assert.True(query.Matches("Wood", 150));
        Assert.False(query.Matches("Wood", 250));
        Assert.False(query.Matches("Wood", null));
    }

    [Theory]
    [InlineData("'copper bar", "IncompleteQuote")]
    [InlineData("/[a-/", "InvalidRegex")]
    [InlineData("/abc", "IncompleteRegex")]
    [InlineData("'sell price: cheap'", "InvalidSellPrice")]
    [InlineData("'damage: >x'", "InvalidAttribute")]
    public void BadQueryReportsItsIssueAndFiltersNothing(string text, string issue)
    {
        // A malformed query records its issue, goes inactive and then lets every name through.
        var query = Query(text);
        Assert.Equal(issue, query.Issue.ToString());
        Assert.False(query.Active);
        Assert.True(query.Matches("Anything"));
    }
}
