namespace TelvaRia.Core.Sales;

/// <summary>
/// A Uganda phone number is stored as its 9 digits without the leading 0 or the 256 country code,
/// so "0771 234 567", "+256 771 234 567" and "256771234567" are all stored as "771234567".
/// </summary>
public static class UgandaPhoneNumber
{
    private const string CountryCode = "256";
    private const int Digits = 9;

    /// <summary>
    /// Keeps the digits and drops every leading 0 and 256, so the result is the same when it is
    /// normalised again. The dialogs write the result back into the box on each keystroke: typing
    /// "0" or "256" leaves the box empty until the next digit, and "07" becomes "7". Null or blank
    /// gives an empty string.
    /// </summary>
    public static string Normalise(string? raw)
    {
        var digits = new string((raw ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        while (true)
        {
            if (digits.StartsWith('0')) digits = digits[1..];
            else if (digits.StartsWith(CountryCode, StringComparison.Ordinal)) digits = digits[CountryCode.Length..];
            else return digits;
        }
    }

    /// <summary>True when the text is exactly the 9 digits of a normalised number.</summary>
    public static bool IsComplete(string phone) =>
        phone.Length == Digits && phone.All(char.IsAsciiDigit);

    /// <summary>
    /// The number as written locally, e.g. "0771 234 567". A number that is not 9 digits long gets
    /// only its leading 0, and one with no digits at all gives null. Normalise reads every result
    /// back to the stored form.
    /// </summary>
    public static string? FormatLocal(string? phone)
    {
        var digits = Normalise(phone);
        if (digits.Length == 0) return null;
        return IsComplete(digits) ? $"0{digits[..3]} {digits[3..6]} {digits[6..]}" : "0" + digits;
    }
}
