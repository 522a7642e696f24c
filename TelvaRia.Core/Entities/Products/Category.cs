/*
 * A product category of one business unit, placed by SortOrder, with a deleted flag, a UTC
 * modification time defaulting to construction time, and the sync fields of IPushSyncable and
 * ISequenced.
 */
using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Products;

public class Category : IPushSyncable, ISequenced
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessUnitId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }
    public long Seq { get; set; }
}
