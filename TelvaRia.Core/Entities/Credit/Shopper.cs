using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Credit;

/// <summary>
/// A customer who buys on credit. Phone is stored in the canonical 9-digit form without the
/// leading 0. PulledBalance is what the portal last said the shopper owes; null until a pull has
/// carried one. A CreditLimit of 0 or less means no limit.
/// </summary>
public class Shopper : IPushSyncable, ISequenced
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessUnitId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
    public decimal? PulledBalance { get; set; }
    public decimal CreditLimit { get; set; }

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }
    public long Seq { get; set; }
}
