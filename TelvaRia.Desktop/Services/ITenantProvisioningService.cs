using TelvaRia.Core.DTOs.Tenants;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Activates this terminal with a one-time setup code from the portal.
/// </summary>
public interface ITenantProvisioningService
{
    Task<ProvisionResult> ProvisionAsync(string setupCode, string machineLabel);
}

/// <summary>
/// Provision result record.
/// </summary>
public record ProvisionResult(bool Success, string? ErrorMessage);

/// <summary>
/// Unsynced data count record.
/// </summary>
public record UnsyncedDataCounts(int Orders, int StockMovements)
{
    /// <summary>
    /// Whether there are no unsynced records.
    /// </summary>
    public bool IsEmpty => Orders == 0 && StockMovements == 0;
}
