using CommunityToolkit.Mvvm.ComponentModel;

namespace TelvaRia.Desktop.ViewModels.Stock;

public partial class StockIntakeLineViewModel : ObservableObject
{
    /// <summary>The product being replenished.</summary>
    public required Guid ProductId { get; init; }

    /// <summary>
    /// In-stock count at the point this product was first added to the session.
    /// Used to display the incremental impact of scanning.
    /// </summary>
    public required int StockAtScanTime { get; init; }

    // ------------------------------------------------------------------
    // Bindable properties
    // ------------------------------------------------------------------

    [ObservableProperty] private string productName   = string.Empty;
    [ObservableProperty] private string barcode       = string.Empty;
    /// <summary>
    /// Lines start with the "Pcs" unit until a different one is assigned.
    /// </summary>
    [ObservableProperty] private string unitOfMeasure = "Pcs";

    // ------------------------------------------------------------------
    // User-editable properties
    // ------------------------------------------------------------------

    [ObservableProperty] private decimal quantity = 1m;

    /// <summary>
    /// Running estimate of what stock will look like after this line is sent
    /// to MoySklad. Recalculated every time Quantity changes because
    /// <see cref="OnQuantityChanged"/> raises
    /// <c>OnPropertyChanged(nameof(NewStockLevel))</c>.
    /// </summary>
    public int NewStockLevel => StockAtScanTime + (int)Quantity;

    // ------------------------------------------------------------------
    // Validation hook — prevents a line from ever going to zero or below
    // ------------------------------------------------------------------

    /// <summary>
    /// Called by the source generator immediately after the Quantity field is
    /// updated. Resetting Quantity here re-enters the setter once with a valid
    /// value, which then raises the change notification.
    /// </summary>
    partial void OnQuantityChanged(decimal value)
    {
        // Anything below one, including 0.5 or a negative entry, is forced back to 1. That
        // assignment runs this hook again with 1, which takes the else branch, so NewStockLevel is
        // raised exactly once. Fractions of one or more are kept, but NewStockLevel truncates
        // them: with StockAtScanTime 10 and Quantity 2.9 it shows 12.
        if (value < 1m)
            Quantity = 1m;
        else
            OnPropertyChanged(nameof(NewStockLevel));
    }
}
