namespace TelvaRia.Core.Enums;

// Lifecycle of a stock transfer between shops.
public enum TransferStatus
{
    /// <summary>
    /// Numbered explicitly so stored transfer states survive edits to this list.
    /// </summary>
    Draft = 0,
    Dispatched = 1,
    PartiallyReceived = 2,
    Received = 3,
    Cancelled = 4
}
