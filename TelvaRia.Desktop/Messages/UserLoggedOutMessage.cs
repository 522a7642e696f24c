using TelvaRia.Core.Entities.Users;

namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that the signed-in user closed the shift.
/// </summary>
public sealed record UserLoggedOutMessage(LocalUser? User);
