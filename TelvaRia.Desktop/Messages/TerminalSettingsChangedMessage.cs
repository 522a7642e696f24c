namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that a pull changed the portal-managed terminal settings.
/// </summary>
public sealed record TerminalSettingsChangedMessage;
