namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that a sync pass finished and the local store holds what the portal sent.
/// </summary>
public sealed record SyncCompletedMessage;
