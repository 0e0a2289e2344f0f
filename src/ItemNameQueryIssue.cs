/*
 * Kinds of problem found in an item-name query; None means none.
 */
namespace MelveLin;

internal enum ItemNameQueryIssue
{
    None = 0,
    IncompleteQuote = 1,
    IncompleteRegex = 2,
    InvalidRegex = 3,
    InvalidSellPrice = 4,
    InvalidAttribute = 5,
    RegexTooSlow = 6,
}
