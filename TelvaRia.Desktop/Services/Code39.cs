namespace TelvaRia.Desktop.Services;

// Code 39 barcode encoder. Each character is nine elements, five bars and four spaces alternating
// from a bar, three of them wide; characters are parted by one narrow space. The value is framed
// by the start/stop character '*'. The caller adds the quiet zone.
public static class Code39
{
    /// <summary>One bar or space, Modules narrow widths wide.</summary>
    public readonly record struct Run(int Modules, bool IsBar);

    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%*";

    // The element patterns of Alphabet, in the same order: 'w' wide, 'n' narrow.
    private static readonly string[] Patterns =
    [
        "nnnwwnwnn", "wnnwnnnnw", "nnwwnnnnw", "wnwwnnnnn", "nnnwwnnnw", // 0-4
        "wnnwwnnnn", "nnwwwnnnn", "nnnwnnwnw", "wnnwnnwnn", "nnwwnnwnn", // 5-9
        "wnnnnwnnw", "nnwnnwnnw", "wnwnnwnnn", "nnnnwwnnw", "wnnnwwnnn", // A-E
        "nnwnwwnnn", "nnnnnwwnw", "wnnnnwwnn", "nnwnnwwnn", "nnnnwwwnn", // F-J
        "wnnnnnnww", "nnwnnnnww", "wnwnnnnwn", "nnnnwnnww", "wnnnwnnwn", // K-O
        "nnwnwnnwn", "nnnnnnwww", "wnnnnnwwn", "nnwnnnwwn", "nnnnwnwwn", // P-T
        "wwnnnnnnw", "nwwnnnnnw", "wwwnnnnnn", "nwnnwnnnw", "wwnnwnnnn", // U-Y
        "nwwnwnnnn", "nwnnnnwnw", "wwnnnnwnn", "nwwnnnwnn", "nwnwnwnnn", // Z - . space $
        "nwnwnnnwn", "nwnnnwnwn", "nnnwnwnwn", "nwnnwnwnn",              // / + % *
    ];

    /// <summary>
    /// True when the value is not empty and holds only Code 39 characters: capitals, digits and
    /// - . space $ / + %. Lower case is refused, and '*' is kept for start/stop.
    /// </summary>
    public static bool CanEncode(string value) =>
        value.Length > 0 && value.All(c => c != '*' && Alphabet.Contains(c));

    /// <summary>
    /// The bars and spaces of *value*, from the first bar of the start character to the last bar
    /// of the stop character. A wide element is wideToNarrowRatio modules, a narrow one 1.
    /// </summary>
    public static IReadOnlyList<Run> Encode(string value, int wideToNarrowRatio)
    {
        if (!CanEncode(value))
            throw new ArgumentException($"\"{value}\" cannot be encoded as Code 39.", nameof(value));

        var runs = new List<Run>();
        foreach (var c in $"*{value}*")
        {
            if (runs.Count > 0)
                runs.Add(new Run(1, false));
            var pattern = Patterns[Alphabet.IndexOf(c)];
            for (int i = 0; i < pattern.Length; i++)
                runs.Add(new Run(pattern[i] == 'w' ? wideToNarrowRatio : 1, i % 2 == 0));
        }
        return runs;
    }
}
