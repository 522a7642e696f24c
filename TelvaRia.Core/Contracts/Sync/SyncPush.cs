/*
 * Records carrying one batch of entity lists from a terminal together with a timestamp, and a
 * reply giving an accepted count plus itemized rejections.
 */
using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Entities.Expenses;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Core.Entities.Stock;
using TelvaRia.Core.Entities.Users;

namespace TelvaRia.Core.Contracts.Sync;

/// <summary>
/// The nine lists through ProductCategories are required, while the last six default to null when
/// left out, so code reading them must handle null as well as empty.
/// </summary>
public record SyncPushRequest(
    Guid TerminalId,
    DateTime PushedAt,
    IReadOnlyList<LocalOrder> Orders,
    IReadOnlyList<StockMovement> StockMovements,
    IReadOnlyList<TerminalSession> TerminalSessions,
    IReadOnlyList<StockTransfer> StockTransfers,
    IReadOnlyList<LocalProduct> Products,
    IReadOnlyList<Category> Categories,
    IReadOnlyList<ProductCategory> ProductCategories,
    IReadOnlyList<SalesOrder>? SalesOrders = null,
    IReadOnlyList<ExpenseCategory>? ExpenseCategories = null,
    IReadOnlyList<Expense>? Expenses = null,
    IReadOnlyList<Shopper>? Shoppers = null,
    IReadOnlyList<ShopperPayment>? ShopperPayments = null);

/// <summary>
/// Code is optional and defaults to null.
/// </summary>
public record SyncRejectedItem(string EntityType, Guid Id, string Reason, string? Code = null);

/// <summary>
/// Accepted is only a count.
/// </summary>
public record SyncPushResponse(int Accepted, IReadOnlyList<SyncRejectedItem> Rejected);

/// <summary>
/// Quantity is decimal, so fractional amounts fit.
/// </summary>
public record BranchStockSnapshot(Guid ProductId, decimal QuantityOnHand);
