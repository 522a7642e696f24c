/*
 * Pins down the pure sales rules the till depends on: sale totals, receipt and sales-order
 * numbers, phone normalisation and the terminal-settings patch. Each test passes literal inputs to
 * a static helper and compares exact outputs, so no database, clock or file is involved. The phone
 * tests also check that normalising twice changes nothing, because the payment dialogs rewrite
 * their box with each result. The last test walks every writable TerminalSettings property by
 * reflection, so a newly added field cannot be left out of IsEmpty or MergedWith.
 */
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Core.Sales;
using Xunit;

namespace TelvaRia.Tests.Core;

public class SalesRulesTests
{
    // Two lines, an order discount and a charge; rates are fractions. The second row is the
    // test-print receipt's sample sale (ReceiptService.BuildSampleReceiptData).
    [Theory]
    [InlineData(7000, 0, 8500, 0, 500, 2000, 15500, 0, 17000)]          // both lines VAT-exempt
    [InlineData(7000, 0.18, 8500, 0.18, 500, 2000, 15500, 2790, 19790)] // VAT on the goods before the discount
    [InlineData(10000, 0.18, 5000, 0, 0, 0, 15000, 1800, 16800)]        // one exempt line adds no VAT
    [InlineData(3333, 0.18, 0, 0, 0, 0, 3333, 600, 3933)]               // 599.94 VAT rounds to whole shillings
    public void SaleTotals_add_vat_per_line_then_take_discount_and_add_charges(
        double line1, double rate1, double line2, double rate2, double discount, double charges,
        double subtotal, double vat, double grand)
    {
        // The parameters are doubles because attribute arguments cannot be decimal, and the casts
        // here convert them. Second row traced: goods 7000 + 8500 = 15500, VAT 0.18 × 15500 =
        // 2790, grand total 15500 + 2790 − 500 + 2000 = 19790.
        var lines = new[] { new SaleLine((decimal)line1, (decimal)rate1), new SaleLine((decimal)line2, (decimal)rate2) };

        var totals = SaleTotals.Compute(lines, (decimal)discount, (decimal)charges);

        // Record equality compares all five fields at once, and the discount and charges are
        // expected to come back unchanged.
        Assert.Equal(new SaleTotalsResult((decimal)subtotal, (decimal)vat, (decimal)discount, (decimal)charges, (decimal)grand), totals);
    }

    [Theory]
    [InlineData("Kampala General Store", "KGS")]
    [InlineData("Shoprite", "SHO")]
    [InlineData("Mama Joyce's Café & Bar", "MJC")]
    public void Receipt_numbers_are_code39_and_keep_terminal_apart_from_sequence(string businessUnit, string code)
    {
        // The expected codes are the upper-cased initials of the first three words, or the first
        // three letters of a one-word name.
        var branchCode = ReceiptNumber.BuildBranchCode(businessUnit);
        var t1 = ReceiptNumber.Format(branchCode, 1, 42);
        // This pair is the one that would collide if terminal and sequence were run together: "1"
        // + "42" and "14" + "2" both give "142", so the dash must keep them apart.
        var t14 = ReceiptNumber.Format(branchCode, 14, 2);

        Assert.Equal(code, branchCode);
        Assert.Equal(code + "1-42", t1);
        Assert.NotEqual(t1, t14);
        // The allowed characters are the Code 39 set, so both numbers can be printed as that
        // barcode.
        Assert.Matches(@"^[0-9A-Z\-. $/+%]+$", t1 + t14);
    }

    [Theory]
    [InlineData("SO-1-42", "SO-1-42")]
    [InlineData("  so 1 42 ", "SO-1-42")]
    [InlineData("SO-01/042", "SO-1-42")]
    [InlineData("abc", "ABC")]
    [InlineData("   ", "")]
    public void Sales_order_codes_normalise_what_is_typed_or_scanned(string typed, string expected)
    {
        // Format adds no padding. Normalise rebuilds the same form from spaces, slashes, leading
        // zeros and lower case, while text without the number pattern is only trimmed and
        // upper-cased, and blank input gives an empty string.
        Assert.Equal("SO-1-42", SalesOrderNumber.Format(1, 42));
        Assert.Equal(expected, SalesOrderNumber.Normalise(typed));
    }

    [Theory]
    [InlineData("SO-3-1207", true)]
    [InlineData("so 3 1207", true)]
    [InlineData("6009876543210", false)] // EAN-13
    [InlineData("012345678905", false)]  // UPC-A
    [InlineData("KGS1-42", false)]       // a receipt number
    [InlineData("SO1-42", false)]        // the receipt number of a shop coded "SO"
    [InlineData("Soda 500ml", false)]
    public void Only_sales_order_codes_look_like_codes(string text, bool isCode)
    {
        // A code needs the SO prefix followed by a separator. Plain EAN and UPC digits, receipt
        // numbers, and a receipt whose branch code is SO with no dash after the prefix are all
        // rejected.
        Assert.Equal(isCode, SalesOrderNumber.LooksLikeCode(text));
    }

    [Theory]
    [InlineData("0771234567", "771234567")]
    [InlineData("+256 771 234 567", "771234567")]
    [InlineData("256771234567", "771234567")]
    [InlineData("00256771234567", "771234567")]
    [InlineData("(0771) 234-567", "771234567")]
    [InlineData("0", "")]
    [InlineData("07", "7")]
    [InlineData("25", "25")]
    [InlineData("2567", "7")]
    [InlineData(null, "")]
    public void Phone_normalises_to_nine_digits_and_stays_put(string? typed, string expected)
    {
        // The nine-digit results drop a leading 0, 256, +256 or 00256 and every non-digit. Short
        // inputs such as "25" stay as typed, while "2567" has passed the prefix and loses it; this
        // is what lets key-by-key typing of 256 work in the next test.
        var once = UgandaPhoneNumber.Normalise(typed);

        Assert.Equal(expected, once);
        // Idempotence is what makes rewriting the box after every keystroke harmless.
        Assert.Equal(once, UgandaPhoneNumber.Normalise(once));
    }

    // The payment dialogs write Normalise's output back into the box after every keystroke.
    [Theory]
    [InlineData("0771234567")]
    [InlineData("256771234567")]
    [InlineData("+256 0771 234 567")]
    public void Phone_typed_key_by_key_into_a_rewriting_box_ends_complete(string keys)
    {
        var box = string.Empty;
        // Traced for "256771234567": the box holds "2", then "25", then "256"; "2567" then becomes
        // "7", and the remaining keys append until there are nine digits.
        foreach (var key in keys)
            box = UgandaPhoneNumber.Normalise(box + key);

        Assert.Equal("771234567", box);
        Assert.True(UgandaPhoneNumber.IsComplete(box));
        // Eight digits are not complete, so IsComplete needs all nine.
        Assert.False(UgandaPhoneNumber.IsComplete(box[..8]));
    }

    [Theory]
    [InlineData("771234567", "0771 234 567")]
    [InlineData("+256771234567", "0771 234 567")]
    [InlineData("77123", "077123")]
    [InlineData("  ", null)]
    [InlineData(null, null)]
    public void Phone_local_form_reads_back_to_the_stored_form(string? stored, string? local)
    {
        // FormatLocal puts the 0 back and groups a nine-digit number 4-3-3. It leaves a short
        // number ungrouped and returns null for blank or null input.
        var formatted = UgandaPhoneNumber.FormatLocal(stored);

        Assert.Equal(local, formatted);
        // The local form must normalise back to the same stored form, so displayed text can be
        // written back without change.
        Assert.Equal(UgandaPhoneNumber.Normalise(stored), UgandaPhoneNumber.Normalise(formatted));
    }

    [Fact]
    public void Terminal_settings_patch_overrides_only_what_it_sets()
    {
        var stored = new TerminalSettings { AutoPrintReceipt = true, ReceiptPaperWidth = "58mm", LayoutOverride = "Catalog" };
        var patch = new TerminalSettings { AutoPrintReceipt = false, ReceiptPrinterName = "EPSON TM-T20", ReceiptHeaderNote = "" };

        // In the patch, any non-null field wins, even false or an empty string, and null fields
        // keep the stored value.
        var merged = stored.MergedWith(patch);

        Assert.Equal(false, merged.AutoPrintReceipt);
        Assert.Equal("58mm", merged.ReceiptPaperWidth);
        Assert.Equal("Catalog", merged.LayoutOverride);
        Assert.Equal("EPSON TM-T20", merged.ReceiptPrinterName);
        Assert.Equal("", merged.ReceiptHeaderNote);
        // MergedWith returns a new object and leaves the stored settings unchanged.
        Assert.Equal(true, stored.AutoPrintReceipt);
        Assert.True(new TerminalSettings().IsEmpty);
        // An empty string counts as set, so IsEmpty is true only when every field is null.
        Assert.False(new TerminalSettings { ReceiptHeaderNote = "" }.IsEmpty);
    }

    // Every field must be known to both IsEmpty and MergedWith, or a terminal override is lost.
    [Fact]
    public void Terminal_settings_every_field_counts_in_IsEmpty_and_MergedWith()
    {
        foreach (var property in typeof(TerminalSettings).GetProperties().Where(p => p.CanWrite))
        {
            // Every writable property is taken to be a string or a nullable bool. A property of
            // any other type makes SetValue throw, which fails the test.
            var value = property.PropertyType == typeof(string) ? "x" : (object)true;
            var patch = new TerminalSettings();
            property.SetValue(patch, value);

            Assert.False(patch.IsEmpty, property.Name);
            // Merging onto empty settings must carry the single set value through. The property
            // name is passed as the message for the IsEmpty check so a failure names the field.
            Assert.Equal(value, property.GetValue(new TerminalSettings().MergedWith(patch)));
        }
    }
}
