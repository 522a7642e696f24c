using TelvaRia.Core.Enums;
using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Orders;

/// <summary>
/// A bill saved under a code to be paid later, at this till or another of the branch. Id is
/// assigned at construction, so its items and charges can point at it before it is saved.
/// </summary>
public class SalesOrder : IPushSyncable
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BranchId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid SessionId { get; set; }
    public Guid ClerkId { get; set; }
    public int OrderSequence { get; set; }
    public string OrderCode { get; set; } = string.Empty;
    /// <summary>UTC.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>UTC.</summary>
    public DateTime ExpiresAt { get; set; }
    public SalesOrderStatus Status { get; set; }
    public decimal SubtotalAmount { get; set; }
    public decimal VatAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal ChargesAmount { get; set; }
    public decimal GrandTotal { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public DateTime? CompletedAt { get; set; }
    public Guid? CompletedByUserId { get; set; }
    public Guid? CompletedOrderId { get; set; }

    public List<SalesOrderItem> Items { get; set; } = [];
    public List<SalesOrderCharge> Charges { get; set; } = [];

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }

    /// <summary>An order past its ExpiresAt can no longer be recalled for payment.</summary>
    public bool HasExpired(DateTime utcNow) => utcNow >= ExpiresAt;
}
