/*
 * Builds one effective settings object for a branch. Each copied setting comes from the branch's
 * override when it has a value, otherwise from its business unit's override, otherwise from the
 * customer's own settings. The result is a new object, and none of the three inputs is changed.
 */
using TelvaRia.Core.Entities.Tenant;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Computes effective settings by merging: CustomerSettings -> BusinessUnit override -> Branch override
/// </summary>
public class SettingsCascadeService
{
    public CustomerSettings Resolve(Customer customer, BusinessUnit businessUnit, Branch branch)
    {
        var global = customer.Settings;
        var unitOverride = businessUnit.SettingsOverride;
        // Either override object may be absent; the null-conditional reads then fall through to
        // the next level.
        var branchOverride = branch.SettingsOverride;

        // An explicit override value such as false or 0 still wins, since ?? skips only null.
        // Example: if the branch's OfflineLimitHours is null, the unit's is 48 and the customer's
        // is 72, the result is 48.
        return new CustomerSettings
        {
            OfflineLimitHours = branchOverride?.OfflineLimitHours
                ?? unitOverride?.OfflineLimitHours
                ?? global.OfflineLimitHours,

            DefaultVatRate = branchOverride?.DefaultVatRate
                ?? unitOverride?.DefaultVatRate
                ?? global.DefaultVatRate,

            MtnMomoEnabled = branchOverride?.MtnMomoEnabled
                ?? unitOverride?.MtnMomoEnabled
                ?? global.MtnMomoEnabled,

            AirtelMoneyEnabled = branchOverride?.AirtelMoneyEnabled
                ?? unitOverride?.AirtelMoneyEnabled
                ?? global.AirtelMoneyEnabled,

            CreditSalesEnabled = branchOverride?.CreditSalesEnabled
                ?? unitOverride?.CreditSalesEnabled
                ?? global.CreditSalesEnabled,

            AllowCashierDiscounts = branchOverride?.AllowCashierDiscounts
                ?? unitOverride?.AllowCashierDiscounts
                ?? global.AllowCashierDiscounts,

            AllowCashierCredit = branchOverride?.AllowCashierCredit
                ?? unitOverride?.AllowCashierCredit
                ?? global.AllowCashierCredit,

            ReceiptFooterText = branchOverride?.ReceiptFooterText
                ?? unitOverride?.ReceiptFooterText
                ?? global.ReceiptFooterText,

            LogoPath = branchOverride?.LogoPath
                ?? unitOverride?.LogoPath
                ?? global.LogoPath,
        };
    }
}
