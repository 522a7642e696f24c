namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that a manager lifted (Active) or ended the offline lock bypass.
/// </summary>
public sealed record ManagerBypassMessage(bool Active);
