/*
 * Ranks each item against the trimmed query, drops non-matches, sorts by rank and keeps the first
 * eight; all text tests ignore case ordinally. The stable sort keeps source order among equal
 * ranks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvaRia.Desktop.ViewModels.Checkout;

/// <summary>
/// Shapes the in-call product autocomplete list. Results are capped at
/// <see cref="MaxSuggestions"/>. The cap applies after relevance-ranking,
/// so it never hides a match behind an unrelated item.
/// </summary>
public static class ProductSuggestionFilter
{
    public const int MaxSuggestions = 8;

    /// <summary>Empty input lists nothing.</summary>
    public static IEnumerable<ProductSuggestionItem> Apply(
        IEnumerable<ProductSuggestionItem> source, string query)
    {
        // A null or whitespace-only query becomes empty and so lists nothing.
        query = query?.Trim() ?? string.Empty;
        if (query.Length == 0)
        {
            return Array.Empty<ProductSuggestionItem>();
        }

        // The query runs lazily, reading the source when the result is enumerated.
        return source
            .Select(item => (item, rank: Rank(item, query)))
            .Where(x => x.rank < NoMatch)
            .OrderBy(x => x.rank)
            .Take(MaxSuggestions)
            .Select(x => x.item);
    }

    /// <summary>
    /// Sentinel rank meaning no field matched; the filter drops it.
    /// </summary>
    private const int NoMatch = int.MaxValue;

    private static int Rank(ProductSuggestionItem item, string query)
    {
        if (Equals(item.Barcode, query))
        {
            return 0;
        }
        // For query "par", name "Paracetamol" ranks 1 and "Calpar" ranks 2.
        if (StartsWith(item.Name, query))
        {
            return 1;
        }
        if (Contains(item.Name, query))
        {
            return 2;
        }
        if (Contains(item.Barcode, query))
        {
            return 3;
        }
        return item.Categories.Any(c => Contains(c, query)) ? 4 : NoMatch;
    }

    private static bool Equals(string value, string query) =>
        string.Equals(value, query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty or null values never match, so a blank name or barcode falls through to the next test.
    /// </summary>
    private static bool StartsWith(string value, string query) =>
        !string.IsNullOrEmpty(value) && value.StartsWith(query, StringComparison.OrdinalIgnoreCase);

    private static bool Contains(string value, string query) =>
        !string.IsNullOrEmpty(value) && value.Contains(query, StringComparison.OrdinalIgnoreCase);
}
