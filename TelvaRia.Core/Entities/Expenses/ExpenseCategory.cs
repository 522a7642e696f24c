/*
 * A business unit's expense category, placed by SortOrder, with active and deleted flags and the
 * same sync fields as the other IPushSyncable and ISequenced entities; new categories start
 * active.
 */
using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Expenses;

public class ExpenseCategory : IPushSyncable, ISequenced
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessUnitId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }
    public long Seq { get; set; }
}
