using TelvaRia.Core.Enums;
using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Users;

/// <summary>
/// A user who may sign in at this till, as pulled from the portal. PinHash is the lowercase hex
/// SHA-256 of the UTF-8 PIN. A null BusinessUnitId means the user is not tied to one unit.
/// </summary>
public class LocalUser : ISequenced
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FullName { get; set; } = string.Empty;
    public UserRole Role { get; set; }
    public string? PinHash { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
    public Guid? BusinessUnitId { get; set; }
    public long Seq { get; set; }
}
