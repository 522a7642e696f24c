namespace TelvaRia.Core.Sales;

/// <summary>
/// The totals of a bill. Line totals are before VAT; each line adds VAT at its own rate, a fraction
/// (0.18 is 18%, 0 for an exempt product). The VAT is taken on the line totals before the order
/// discount and is rounded to whole shillings, halves away from zero. Charges carry no VAT.
/// </summary>
public static class SaleTotals
{
    /// <summary>
    /// The grand total is what the customer pays: subtotal - discount + VAT + charges. For example,
    /// lines of 7,000 and 8,500 at 18%, a discount of 500 and a delivery charge of 2,000 give
    /// 15,500 - 500 + 2,790 + 2,000 = 19,790.
    /// </summary>
    public static SaleTotalsResult Compute(IEnumerable<SaleLine> lines, decimal discount, decimal charges)
    {
        decimal subtotal = 0m, vat = 0m;
        foreach (var line in lines)
        {
            subtotal += line.LineTotal;
            vat += line.LineTotal * line.VatRate;
        }

        vat = Math.Round(vat, 0, MidpointRounding.AwayFromZero);
        return new SaleTotalsResult(subtotal, vat, discount, charges, subtotal - discount + vat + charges);
    }
}
