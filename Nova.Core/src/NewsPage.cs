/*
 * Immutable record for one page of news items, with paging values and categories.
 */
namespace Nova.Core;

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record NewsPage(int Page, int Limit, int Total,
    List<NewsItem> Items, List<NewsCategory> Categories);
