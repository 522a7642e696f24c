/*
 * Models one cart line for display: product data fixed at creation, plus an editable unit price
 * and quantity from which the totals are derived. A change to price or quantity raises
 * notifications for the dependent totals and passes the current quantity to the owner's callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelvaRia.Desktop.ViewModels.Checkout;

public partial class CartItemViewModel : ObservableObject
{
    // Notifies the owner when quantity or price changes.
    internal Action<decimal>? QuantityChangedCallback;

    public Guid ProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string Barcode { get; init; } = string.Empty;
    public decimal ListPrice { get; init; }
    public decimal VatRate { get; init; }
    public string? BatchNumber { get; init; }
    public DateTime? ExpiryDate { get; init; }
    public int AvailableStock { get; set; }

    [ObservableProperty] private decimal _unitPrice;
    [ObservableProperty] private decimal _quantity;
    [ObservableProperty] private bool _isLastScanned;

    public decimal LineTotal => Quantity * UnitPrice;
    /// <summary>
    /// Clamped at zero: list 1000, unit 1200, quantity 2 gives -400, reported as 0.
    /// </summary>
    public decimal LineDiscount => Math.Max(0m, (ListPrice - UnitPrice) * Quantity);
    public bool IsDiscounted => UnitPrice < ListPrice;
    public string DiscountNote => IsDiscounted ? $"was UGX {ListPrice:N0}" : string.Empty;

    /// <summary>
    /// Expiry is shown only alongside a batch; without a batch the barcode is shown instead.
    /// </summary>
    public string SecondLineText => BatchNumber is not null
        ? $"Batch {BatchNumber}" + (ExpiryDate is { } exp ? $" · Exp {exp:MMM yyyy}" : string.Empty)
        : Barcode;

    /// <summary>
    /// A price change also alters IsDiscounted and DiscountNote, so those are raised too; the
    /// callback receives the unchanged quantity.
    /// </summary>
    partial void OnUnitPriceChanged(decimal value)
    {
        OnPropertyChanged(nameof(LineTotal));
        OnPropertyChanged(nameof(LineDiscount));
        OnPropertyChanged(nameof(IsDiscounted));
        OnPropertyChanged(nameof(DiscountNote));
        QuantityChangedCallback?.Invoke(Quantity);
    }

    /// <summary>
    /// Quantity does not affect IsDiscounted or DiscountNote, so only the two totals are raised.
    /// </summary>
    partial void OnQuantityChanged(decimal value)
    {
        OnPropertyChanged(nameof(LineTotal));
        OnPropertyChanged(nameof(LineDiscount));
        QuantityChangedCallback?.Invoke(value);
    }
}
