/*
 * A transfer of goods between two branches that holds its lines in Items, which starts empty.
 * LocalDbContext links those lines back through StockTransferItem.StockTransferId, and the
 * trailing fields carry the same sync state as the other IPushSyncable and ISequenced entities.
 */
using TelvaRia.Core.Enums;
using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Stock;

/// <summary>Goods sent from one branch to another.</summary>
public class StockTransfer : IPushSyncable, ISequenced
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid FromBranchId { get; set; }
    public Guid ToBranchId { get; set; }
    public TransferStatus Status { get; set; }
    public List<StockTransferItem> Items { get; set; } = [];

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }
    public long Seq { get; set; }
}
