namespace TelvaRia.Core.Entities.Tenant;

/// <summary>
/// A customer's settings for all its units and branches; a unit or branch may override each field
/// with a <see cref="CustomerSettingsOverride"/>. OfflineLimitHours is how long a till may sell
/// without a sync.
/// </summary>
public class CustomerSettings
{
    public int OfflineLimitHours { get; set; }
    public decimal DefaultVatRate { get; set; }
    public bool MtnMomoEnabled { get; set; }
    public bool AirtelMoneyEnabled { get; set; }
    public bool CreditSalesEnabled { get; set; }
    public bool AllowCashierDiscounts { get; set; }
    public bool AllowCashierCredit { get; set; }
    public string? ReceiptFooterText { get; set; }
    public string? LogoPath { get; set; }
}
