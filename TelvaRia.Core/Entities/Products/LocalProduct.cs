using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Products;

/// <summary>
/// A product of a business unit. ExtendedPropertiesJson holds the fields of one kind of business
/// (a pharmacy's batch and expiry); "{}" means none.
/// </summary>
public class LocalProduct : IPushSyncable, ISequenced
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessUnitId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public decimal CostPrice { get; set; }
    public string UnitOfMeasure { get; set; } = "Pcs";
    public decimal ReorderLevel { get; set; }
    public bool IsVatExempt { get; set; }
    public string ExtendedPropertiesJson { get; set; } = "{}";
    public bool IsDeleted { get; set; }
    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }
    public long Seq { get; set; }
}
