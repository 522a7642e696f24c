namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that the resolved customer settings changed.
/// </summary>
public sealed record ResolvedSettingsChangedMessage;
