using TelvaRia.Core.Entities.Users;

namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that a user signed in and opened a shift.
/// </summary>
public sealed record UserLoggedInMessage(LocalUser User);
