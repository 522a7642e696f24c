using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Products;

/// <summary>Links a product to a category; a removed link is soft-deleted so the removal syncs.</summary>
public class ProductCategory : IPushSyncable, ISequenced
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProductId { get; set; }
    public Guid CategoryId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }
    public long Seq { get; set; }
}
