namespace TelvaRia.Core.Entities.Tenant;

/// <summary>
/// Key issued for a terminal, tied to a customer; stored as a hash and
/// optionally revoked.
/// </summary>
public class TerminalApiKey
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TerminalId { get; set; }
    public Guid CustomerId { get; set; }
    /// <summary>
    /// Holds the hash, not the raw key.
    /// </summary>
    public string KeyHash { get; set; } = string.Empty;
    public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null means the key is still active. A non-null value marks it revoked.
    /// </summary>
    public DateTime? RevokedAt { get; set; }
}
