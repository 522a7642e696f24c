namespace TelvaRia.Core.Sales;

/// <summary>
/// Receipt numbers such as "KGS1-42": the shop's code, the terminal number, a dash and the
/// terminal's receipt sequence. The dash keeps terminal 1's receipt 42 apart from terminal 14's
/// receipt 2. Only capital letters, digits and the dash are used, so every number can be printed as
/// a Code 39 barcode.
/// </summary>
public static class ReceiptNumber
{
    /// <summary>
    /// The initials of the first three words of the name, or the first three characters of a
    /// one-word name: "Kampala General Store" gives "KGS", "Shoprite" gives "SHO". Only A-Z and 0-9
    /// are kept, so "Joyce's" reads as "JOYCES", accented letters are dropped, and a name with none
    /// of them gives "".
    /// </summary>
    public static string BuildBranchCode(string businessUnitName)
    {
        var words = businessUnitName.ToUpperInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsAsciiLetterOrDigit).ToArray()))
            .Where(w => w.Length > 0)
            .ToArray();
        return words.Length == 1
            ? words[0][..Math.Min(3, words[0].Length)]
            : string.Concat(words.Take(3).Select(w => w[0]));
    }

    public static string Format(string branchCode, int terminalNumber, int sequence) =>
        $"{branchCode}{terminalNumber}-{sequence}";
}
