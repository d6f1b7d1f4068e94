/*
 * Immutable news category; News requires positive, unique ids and unique slugs.
 */
namespace Nova.Core;

public sealed record NewsCategory(int Id, string Slug, string Title);
