using TelvaRia.Core.Enums;
using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Stock;

/// <summary>
/// One change to a product's stock at a branch: negative for a sale, positive for goods received.
/// The stock on hand is the sum of the deltas. OccurredAt is assigned at construction (UTC).
/// </summary>
public class StockMovement : IPushSyncable
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProductId { get; set; }
    public Guid BranchId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid UserId { get; set; }
    public decimal QuantityDelta { get; set; }
    public StockMovementType MovementType { get; set; }
    /// <summary>The sale that caused the movement; null for restocks and adjustments.</summary>
    public Guid? OrderId { get; set; }
    public DateTime OccurredAt { get; set; } = DateTime.UtcNow;

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }
}
