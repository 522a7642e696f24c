namespace TelvaRia.Desktop.ViewModels.Checkout;

/// <summary>
/// Decides what a scan box submits: a picked suggestion is looked up by its barcode, or by its
/// name when it has none, so the exact product is found; otherwise the typed text is used as a scan.
/// </summary>
public static class ScanBoxResolver
{
    public static string ResolveLookupValue(string typedText, object? selectedItem) =>
        selectedItem is ProductSuggestionItem item
            ? (string.IsNullOrWhiteSpace(item.Barcode) ? item.Name : item.Barcode)
            : typedText;
}
