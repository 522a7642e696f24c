using TelvaRia.Core.Entities.Orders;

namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that a bill was saved as a sales order.
/// </summary>
public sealed record SalesOrderRaisedMessage(SalesOrder Order);
