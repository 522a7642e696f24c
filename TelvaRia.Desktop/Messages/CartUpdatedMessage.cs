namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that the active bill changed: its item count and grand total.
/// </summary>
public sealed record CartUpdatedMessage(int TotalItemCount, decimal GrandTotal);
