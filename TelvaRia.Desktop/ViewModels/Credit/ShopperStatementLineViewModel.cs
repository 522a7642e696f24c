using TelvaRia.Core.Entities;

namespace TelvaRia.Desktop.ViewModels.Credit;

/// <summary>
/// Single line shown in the shopper‑statement grid.
/// </summary>
public record ShopperStatementLineViewModel(
    DateTime Date,
    string Description,
    decimal Amount,
    bool IsCharge);
