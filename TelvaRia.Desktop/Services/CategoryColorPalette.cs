namespace TelvaRia.Desktop.Services;

// Deterministic named-string → color map. The same name always yields the same
// swatch across every terminal and restart, via a stable integer hash (never
// string.GetHashCode, which is randomized per process).
public static class CategoryColorPalette
{
    // Fixed, curated, colorblind-considerate palette.
    private static readonly string[] Colors =
        ["#F97316", "#3B82F6", "#10B981", "#8B5CF6", "#EC4899", "#14B8A6"];

    /// <summary>
    /// Maps a category name to one palette hex; null, empty or whitespace names always get the
    /// first color.
    /// </summary>
    public static string HexFor(string category)
    {
        if (string.IsNullOrWhiteSpace(category)) return Colors[0];
        unchecked
        {
            // The multiply-by-31 wraps around inside unchecked instead of throwing, so long names
            // still hash.
            int hash = category.Aggregate(0, (acc, c) => acc * 31 + c);
            return Colors[Math.Abs(hash) % Colors.Length];
        }
    }
}
