using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Entities.Expenses;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Core.Entities.Stock;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Core.Entities.Users;

namespace TelvaRia.Core.Contracts.Sync;

/// <summary>
/// Response envelope for sync pull.
/// </summary>
public record SyncPullResponse(
    IReadOnlyList<LocalProduct> Products,
    IReadOnlyList<Category> Categories,
    IReadOnlyList<ProductCategory> ProductCategories,
    IReadOnlyList<LocalUser> Users,
    IReadOnlyList<BranchStockSnapshot> BranchStock,
    CustomerSettings Settings,
    IReadOnlyList<StockTransfer> TransfersInbound,
    int TerminalNumber,
    TerminalSettings TerminalSettings,
    DateTime PulledAt,
    SyncCursor NextCursor,
    bool HasMore,
    IReadOnlyList<ExpenseCategory>? ExpenseCategories = null,
    IReadOnlyList<Expense>? Expenses = null,
    IReadOnlyList<Shopper>? Shoppers = null,
    IReadOnlyList<ShopperPayment>? ShopperPayments = null);
