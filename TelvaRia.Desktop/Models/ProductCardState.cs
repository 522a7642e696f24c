namespace TelvaRia.Desktop.Models;

/// <summary>How a catalog card is drawn, in priority order from Expired down.</summary>
public enum ProductCardState
{
    Normal,
    Selected,
    NearExpiry,
    LowStock,
    Expired
}
