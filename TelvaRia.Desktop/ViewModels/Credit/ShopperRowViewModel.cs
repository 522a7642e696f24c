using CommunityToolkit.Mvvm.ComponentModel;

namespace TelvaRia.Desktop.ViewModels.Credit;

/// <summary>
/// One row of the shoppers (customers with a credit account) list.
/// </summary>
public class ShopperRowViewModel : ObservableObject
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string PhoneDisplay { get; init; } = string.Empty;
    public decimal Balance { get; init; }
    public decimal CreditLimit { get; init; }

    /// <summary>
    /// A zero or negative limit means no limit, so such accounts are never flagged; a balance equal
    /// to the limit is not over it.
    /// </summary>
    public bool IsOverLimit => CreditLimit > 0 && Balance > CreditLimit;

    /// <summary>
    /// N0 drops decimals and groups thousands, e.g. 1500000 shows as "UGX 1,500,000" in an English
    /// culture.
    /// </summary>
    public string CreditLimitDisplay => CreditLimit > 0 ? $"UGX {CreditLimit:N0}" : "No limit";
}
