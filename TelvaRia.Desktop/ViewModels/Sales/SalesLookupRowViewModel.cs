using TelvaRia.Core.Contracts.Sync;
using TelvaRia.Core.Enums;

namespace TelvaRia.Desktop.ViewModels.Sales;

/// <summary>
/// One sale in the receipt lookup list: a sale held on this till, or one another branch holds
/// (Remote) found by the across-branches search.
/// </summary>
public class SalesLookupRowViewModel
{
    public Guid OrderId { get; init; }
    public string ReceiptNumber { get; init; } = string.Empty;
    /// <summary>Local time.</summary>
    public DateTime TransactionDate { get; init; }
    public string CashierName { get; init; } = string.Empty;
    public decimal GrandTotal { get; init; }
    public PaymentMode ModeOfPayment { get; init; }
    public string BranchName { get; init; } = string.Empty;

    /// <summary>The business unit's copy of the sale; null for a sale held on this till.</summary>
    public RemoteReceipt? Remote { get; init; }

    public bool IsRemote => Remote is not null;
}
