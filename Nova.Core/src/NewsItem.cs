/*
 * Immutable record for one news entry, with its category, publication time and link targets.
 */
namespace Nova.Core;

public sealed record NewsItem(int Id, string Title, string Excerpt, DateTimeOffset PublishedAt,
    NewsCategory Category, string Url, string ImageUrl);
