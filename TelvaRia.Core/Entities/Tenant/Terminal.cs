using TelvaRia.Core.Enums;
using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Tenant;

public class Terminal : ILocallySynced
{
    /// <summary>
    /// Assigned at construction, so a new terminal has an Id before it is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BranchId { get; set; }
    public int TerminalNumber { get; set; }
    public string Label { get; set; } = string.Empty;
    public SyncTarget SyncTarget { get; set; }
    public string? BranchServiceUrl { get; set; }
    /// <summary>
    /// Only a hash of the setup code is kept here, never the code itself. It is read together with
    /// SetupCodeExpiresAt.
    /// </summary>
    public string? SetupCodeHash { get; set; }
    public DateTime? SetupCodeExpiresAt { get; set; }

    /// <summary>
    /// When the setup code was exchanged for an API key. Null =
    /// provisioning pending (or no code has been generated yet).
    /// </summary>
    public DateTime? ProvisionedAt { get; set; }

    /// <summary>
    /// Optional machine identifier of the terminal that consumed the setup code.
    /// Purely informational.
    /// </summary>
    public string? ProvisionedMachineId { get; set; }

    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Set to UtcNow when the object is constructed. Nothing in this class updates it afterwards,
    /// so whoever edits the record must set it.
    /// </summary>
    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Per-(tenant, terminal) configuration overrides — receipt printing,
    /// layout, etc. Null / IsEmpty means "inherit everything from the
    /// tenant-wide defaults". Field-by-field patch semantics;
    /// see TerminalSettings.MergedWith.
    /// </summary>
    public TerminalSettings? Settings { get; set; }

    /// <summary>
    /// The last TerminalSettings reported by the device.
    /// </summary>
    public TerminalSettings? ObservedSettings { get; set; }
    /// <summary>
    /// Timestamp for ObservedSettings. Keep the two in step, since the settings object carries no
    /// time of its own.
    /// </summary>
    public DateTime? ObservedSettingsAt { get; set; }

    /// <summary>
    /// When the terminal last synced.
    /// </summary>
    public DateTime? SyncedAt { get; set; }
}
