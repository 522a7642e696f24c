namespace TelvaRia.Desktop.Models;

/// <summary>
/// What the shopper has available to spend, in two parts: <see cref="Confirmed"/> and
/// <see cref="Pending"/>.
/// </summary>
public readonly record struct ShopperBalanceReading(decimal Confirmed, decimal Pending)
{
    /// <summary>Confirmed + pending.</summary>
    public decimal Total => Confirmed + Pending;

    /// <summary>No read available.</summary>
    public static readonly ShopperBalanceReading Zero = new(0, 0);
}
