namespace TelvaRia.Desktop.ViewModels.Sales;

/// <summary>
/// One item line of the sale selected in the receipt lookup.
/// </summary>
public class SalesLookupLineViewModel
{
    public string ProductName { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal LineTotal { get; init; }
}
