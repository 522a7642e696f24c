using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelvaRia.Desktop.Models;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.ViewModels.Checkout;

/// <summary>
/// One card in the POS catalogue grid. Carries
/// the computed visual state (expired &gt; selected &gt; near-expiry &gt;
/// low-stock &gt; normal) and a live cart-quantity ribbon.
/// </summary>
public partial class ProductCardViewModel : ObservableObject
{
    public Guid ProductId { get; init; }

    public string Name { get; init; } = string.Empty;

    public string PackSize { get; init; } = string.Empty;

    /// <summary>Primary pill is <c>Categories[0]</c>; extras show as +N.</summary>
    public IReadOnlyList<string> Categories { get; init; } = Array.Empty<string>();

    public decimal Price { get; init; }

    /// <summary>Offline-honest quantity, the total of <see cref="Stock"/>.</summary>
    public int StockLevel => Stock.Total;

    /// <summary>Sales not yet synced under this product — drives the badge.</summary>
    public bool HasPendingStock => Stock.HasPending;

    /// <summary>
    /// Positive counts get an explicit "+" and negative ones keep their own minus, so 3 gives "(+3
    /// unsynced)" and -2 gives "(-2 unsynced)". With no pending sales it is empty.
    /// </summary>
    public string PendingBadgeSuffix =>
        Stock.HasPending ? Stock.Pending > 0 ? $"(+{Stock.Pending} unsynced)" : $"({Stock.Pending} unsynced)" : string.Empty;

    public decimal ReorderLevel { get; init; }

    public bool IsVatExempt { get; init; }

    public string Barcode { get; init; } = string.Empty;

    public StockReading Stock { get; init; } = StockReading.Zero;

    /// <summary>Batch shown on batch rows of the UI.</summary>
    public string? BatchNumber { get; init; }

    public DateTime? ExpiryDate { get; init; }

    public string? ExpiryWarning { get; init; }

    /// <summary>Shown on batch rows when the product is prescription-only.</summary>
    public bool RequiresPrescription { get; init; }

    public string PrimaryCategory => Categories.FirstOrDefault() ?? string.Empty;

    public string CategoryUpper => PrimaryCategory.ToUpperInvariant();

    /// <summary>
    /// Every read builds a new brush from the palette hex for the primary category. An empty
    /// category list looks up the empty string.
    /// </summary>
    public System.Windows.Media.Brush CategoryBrush =>
        new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                CategoryColorPalette.HexFor(PrimaryCategory)));

    [ObservableProperty]
    private int _cartQuantity;

    [ObservableProperty]
    private ProductCardState _state;

    /// <summary>
    /// This is the only place State is recomputed. A change of date does not re-evaluate expiry
    /// until the cart quantity changes again.
    /// </summary>
    partial void OnCartQuantityChanged(int value) => State = ComputeState();

    /// <summary>
    /// The checks run in priority order, and the first that matches wins. An expired product never
    /// shows as Selected, even while it is in the cart.
    /// </summary>
    public ProductCardState ComputeState()
    {
        // Only the date part is compared. A product expiring today is not expired yet and falls
        // through to the later checks.
        if (ExpiryDate is { Date: var d } && d < DateTime.Today)
        {
            return ProductCardState.Expired;
        }

        if (CartQuantity > 0)
        {
            return ProductCardState.Selected;
        }

        // The window is inclusive: expiry dates from today up to 90 days ahead count as near
        // expiry.
        if (ExpiryDate is { Date: var near } && near <= DateTime.Today.AddDays(90))
        {
            return ProductCardState.NearExpiry;
        }

        // ReorderLevel is truncated, so 4.9 acts as 4. Stock equal to that level counts as low.
        return StockLevel <= (int)ReorderLevel ? ProductCardState.LowStock : ProductCardState.Normal;
    }

}
