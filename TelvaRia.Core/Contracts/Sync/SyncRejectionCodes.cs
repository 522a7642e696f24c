namespace TelvaRia.Core.Contracts.Sync;

/// <summary>
/// Conflict codes returned in SyncRejectedItem.Code.
/// Stable strings so a newer terminal can recognise an older peer's rejection.
/// </summary>
public static class SyncRejectionCodes
{
    /// <summary>
    /// A sales order's ReceiptNumber is already held by a sales order of the SAME shop with a DIFFERENT id.
    /// </summary>
    public const string ReceiptNumberTaken = "receipt-number-taken";
}
