namespace TelvaRia.Core.Enums;

/// <summary>
/// The lifecycle of an order.
/// </summary>
public enum SalesOrderStatus
{
    /// <summary>Held, not sold.</summary>
    Pending = 0,
    /// <summary>The normal, sold order.</summary>
    Completed = 1
}
