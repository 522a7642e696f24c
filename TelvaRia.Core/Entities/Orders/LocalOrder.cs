using TelvaRia.Core.Enums;
using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Orders;

/// <summary>
/// A completed sale as this till recorded it. Id and TransactionDate are assigned at
/// construction, so the items, charges and movements of a sale can point at it before it is saved.
/// </summary>
public class LocalOrder : IPushSyncable
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BranchId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid SessionId { get; set; }
    public Guid CashierId { get; set; }
    public int ReceiptSequence { get; set; }
    public string ReceiptNumber { get; set; } = string.Empty;
    /// <summary>UTC.</summary>
    public DateTime TransactionDate { get; set; } = DateTime.UtcNow;
    public decimal SubtotalAmount { get; set; }
    public decimal VatAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal ChargesAmount { get; set; }
    public decimal GrandTotal { get; set; }
    public PaymentMode ModeOfPayment { get; set; }
    public string? MobileMoneyReference { get; set; }
    public string? MobileMoneyPhone { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public Guid? ShopperId { get; set; }
    /// <summary>What the customer paid at the till; less than GrandTotal on a credit sale.</summary>
    public decimal AmountPaidNow { get; set; }
    /// <summary>The tender of the part paid now on a credit sale.</summary>
    public PaymentMode? SplitTenderMode { get; set; }
    public bool IsVoided { get; set; }

    public List<LocalOrderItem> Items { get; set; } = [];
    public List<OrderCharge> Charges { get; set; } = [];

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }
}
