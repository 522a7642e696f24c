namespace TelvaRia.Core.Contracts.Sync;

/// <summary>
/// Per-client watermark. Client persists one of these locally and sends it with every
/// sync request. Server returns the next cursor alongside the data.
///
/// Zero (default) means "give me everything I have access to".
/// </summary>
public record SyncCursor(
    long Products = 0,
    long Categories = 0,
    long ProductCategories = 0,
    long Users = 0,
    long Transfers = 0,
    long ExpenseCategories = 0,
    long Expenses = 0,
    long Shoppers = 0,
    long ShopperPayments = 0);
