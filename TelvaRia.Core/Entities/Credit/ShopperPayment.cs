using TelvaRia.Core.Enums;
using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Credit;

/// <summary>
/// Money a shopper paid against what they owe, at a sale or later. SessionId is set only for cash
/// taken into a shift's drawer. ReceivedAt is assigned at construction (UTC).
/// </summary>
public class ShopperPayment : IPushSyncable, ISequenced
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ShopperId { get; set; }
    public Guid BranchId { get; set; }
    public Guid? OrderId { get; set; }
    public Guid? SessionId { get; set; }
    public Guid ReceivedByUserId { get; set; }
    public decimal Amount { get; set; }
    public PaymentMode Mode { get; set; }
    public string? MobileMoneyReference { get; set; }
    public string? MobileMoneyPhone { get; set; }
    public string? Notes { get; set; }
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
    public bool IsVoided { get; set; }

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }
    public long Seq { get; set; }
}
