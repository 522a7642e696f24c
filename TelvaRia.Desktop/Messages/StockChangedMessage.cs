namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that this till wrote stock movements.
/// </summary>
public sealed record StockChangedMessage;
