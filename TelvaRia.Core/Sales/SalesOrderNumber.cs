using System.Text.RegularExpressions;

namespace TelvaRia.Core.Sales;

/// <summary>
/// Sales order codes such as "SO-1-42": "SO", the terminal number and the terminal's sales order
/// sequence, joined by dashes. The letters keep a code apart from a product barcode, which is
/// usually all digits (EAN-13, UPC), and the dash after "SO" keeps it apart from a receipt number.
/// The code is printed as a Code 39 barcode on the slip, so it uses only capitals, digits and dashes.
/// </summary>
public static class SalesOrderNumber
{
    /// <summary>
    /// "SO", then the terminal and the sequence, each after spaces, dashes, dots or slashes, in
    /// either case: "so 1 42", "SO-1/42" and "SO-01-042" all read as "SO-1-42". "SO1-42" does not,
    /// as that is the receipt number of a shop whose code is "SO".
    /// </summary>
    private static readonly Regex Shape = new(
        @"^SO[\s\-./]+([0-9]{1,9})[\s\-./]+([0-9]{1,9})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>How long a saved sales order can be recalled for payment.</summary>
    public static TimeSpan Lifetime { get; } = TimeSpan.FromDays(7);

    public static string Format(int terminalNumber, int sequence) => $"SO-{terminalNumber}-{sequence}";

    /// <summary>
    /// The code as stored, from what was typed or scanned. Text that is not a code comes back
    /// trimmed and in capitals, and blank text gives "".
    /// </summary>
    public static string Normalise(string code)
    {
        var text = code.Trim();
        var match = Shape.Match(text);
        return match.Success
            ? Format(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value))
            : text.ToUpperInvariant();
    }

    /// <summary>True when the text has the shape of a sales order code, whether or not it exists.</summary>
    public static bool LooksLikeCode(string text) => Shape.IsMatch(text.Trim());
}
