namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that the branch stock snapshot was replaced by a fresh one from the portal.
/// </summary>
public sealed record StockBaselineRefreshedMessage;
