using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Users;

/// <summary>
/// A cashier's shift at a till, from sign-in with the opening float to the close with the counted
/// cash. LoginAt is assigned at construction (UTC); a null LogoutAt means the shift is open.
/// </summary>
public class TerminalSession : IPushSyncable
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TerminalId { get; set; }
    public Guid UserId { get; set; }
    public DateTime LoginAt { get; set; } = DateTime.UtcNow;
    public DateTime? LogoutAt { get; set; }
    public decimal OpeningFloat { get; set; }
    public decimal? ClosingFloat { get; set; }
    public string? ShiftNote { get; set; }
    public Guid? HandedOverToUserId { get; set; }

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }
}
