using System.Windows.Controls;

namespace TelvaRia.Desktop.Services;

// TextChanged-handler formatting helper for plain-text currency fields.
public static class CurrencyTextBoxFormatter
{
    private const int MaxDigits = 15;

    // A decimal covers 28-29 significant digits, so capping the digit string well under that makes
    // overflow unreachable while still being far beyond any realistic currency amount.

    // Strips to digits only, re-applies thousands separators with the caret kept right after the same
    // number of digits it sat after before the edit, and returns the parsed value (null when the text
    // holds no digits).
    public static decimal? Reformat(TextBox box)
    {
        // Counted before Text is replaced, because assigning Text moves the caret.
        var digitsBeforeCaret = box.Text[..box.CaretIndex].Count(char.IsDigit);

        var digits = new string(box.Text.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            box.Text = string.Empty;
            box.CaretIndex = 0;
            return null;
        }

        // Keeps the leading digits; extra digits typed at the end are dropped.
        if (digits.Length > MaxDigits)
            digits = digits[..MaxDigits];

        // "007" becomes "7" and "000" becomes "0", so a zero-only entry still parses.
        var normalized = digits.TrimStart('0');
        if (normalized.Length == 0) normalized = "0";
        var value = decimal.Parse(normalized);

        // N0 uses the current culture's group separator and drops any fractional part.
        var formatted = value.ToString("N0");
        box.Text = formatted;

        // Example: "123" plus a typed "4" gives "1234" with 4 digits before the caret; in "1,234"
        // the walk stops at index 5, the end.
        int cursor = 0, digitsSeen = 0;
        foreach (var ch in formatted)
        {
            // If leading zeros were trimmed, fewer digits exist than were counted, and the caret
            // ends at the end of the text.
            if (digitsSeen >= digitsBeforeCaret) break;
            cursor++;
            if (char.IsDigit(ch)) digitsSeen++;
        }
        box.CaretIndex = cursor;
        return value;
    }
}
