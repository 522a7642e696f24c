/*
 * Plain data holders for the point-of-sale screen: a cart line whose total is computed from its
 * quantity and price, and a product tile that carries price, stock, batch and expiry details along
 * with cart state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelvaRia.Desktop.Models;

// Simple cart item for POS — plain class, not ObservableObject (no bind mode errors in grid)
public class CartItem
{
    public string ProductName { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Computed on every read, so it follows any change to Quantity or UnitPrice; e.g. 3 × 2.50
    /// gives 7.50, with no rounding.
    /// </summary>
    public decimal LineTotal => Quantity * UnitPrice;
    public bool IsLastScanned { get; set; }
}

public class ProductCard
{
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public int StockLevel { get; set; }
    public string PackSize { get; set; } = string.Empty;
    public string BatchNumber { get; set; } = string.Empty;
    public string? ExpiryWarning { get; set; }
    public int CartQuantity { get; set; }
    public ProductCardState State { get; set; }
}
