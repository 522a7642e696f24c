namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that an update is downloaded and waits for a restart.
/// </summary>
public sealed record UpdateReadyMessage(bool IsCritical, string? ReleaseMessage, string? Version);
