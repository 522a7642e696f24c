namespace TelvaRia.Core.Enums;

// Values never renumber; new roles append at the end.
public enum UserRole
{
    /// <summary>
    /// A renumbered role would silently change every stored user's permissions.
    /// </summary>
    PlatformAdmin = 0,
    CustomerAdmin = 1,
    BranchManager = 2,
    Cashier = 3
}
