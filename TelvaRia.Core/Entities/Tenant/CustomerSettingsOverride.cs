namespace TelvaRia.Core.Entities.Tenant;

/// <summary>
/// A business unit's or branch's override of <see cref="CustomerSettings"/>: a null field
/// inherits. Stored inline on its owner as a value object.
/// </summary>
public class CustomerSettingsOverride
{
    public int? OfflineLimitHours { get; set; }
    public decimal? DefaultVatRate { get; set; }
    public bool? MtnMomoEnabled { get; set; }
    public bool? AirtelMoneyEnabled { get; set; }
    public bool? CreditSalesEnabled { get; set; }
    public bool? AllowCashierDiscounts { get; set; }
    public bool? AllowCashierCredit { get; set; }
    public string? ReceiptFooterText { get; set; }
    public string? LogoPath { get; set; }
}
