using TelvaRia.Core.Entities.Orders;

namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals a completed sale. AutoPrintOk is null when auto-print is off, else whether it printed.
/// </summary>
public sealed record SaleCompletedMessage(LocalOrder Order, bool? AutoPrintOk);
