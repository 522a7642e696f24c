// Stands in for the TelvaRia portal's sync API, which is not part of this repo: the endpoints a
// terminal calls, answered from seed.json and from what terminals push. Nothing is kept on disk.
// Start: dotnet run --project stubs/SyncApi --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using TelvaRia.Core.Contracts.Sync;
using TelvaRia.Core.DTOs.Tenants;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Core.Enums;
using TelvaRia.Core.Sync;
using TelvaRia.Stubs.SyncApi;

const int PageSize = 200;

var store = SyncStore.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/api/health/live", () => Results.Ok());

// Exchanges a setup code for an API key, once; only the key's hash is kept.
app.MapPost("/api/terminals/provision", (ProvisionTerminalRequest request) =>
{
    lock (store.Gate)
    {
        var now = DateTime.UtcNow;
        var hash = SyncStore.Hash(request.SetupCode?.Trim() ?? string.Empty);
        var terminal = store.Terminals.FirstOrDefault(t => t.SetupCodeHash == hash);
        var refusal = terminal is null ? "This setup code is not known. Check it and try again."
            : !(terminal.SetupCodeExpiresAt > now) ? "This setup code has expired. Ask for a new one in the portal."
            : !terminal.IsActive ? "This terminal has been deactivated in the portal."
            : terminal.ProvisionedAt is not null ? "This setup code has already been used."
            : null;
        if (refusal is not null)
            return Results.Text(refusal, "text/plain", statusCode: StatusCodes.Status400BadRequest);

        var branch = store.BranchOf(terminal!);
        var unit = store.UnitOf(branch);
        var customer = store.Customers.First(c => c.Id == unit.CustomerId);
        var key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        store.ApiKeys.Add(new TerminalApiKey { TerminalId = terminal!.Id, CustomerId = customer.Id, KeyHash = SyncStore.Hash(key) });
        terminal.ProvisionedAt = terminal.LastModified = now;
        terminal.ProvisionedMachineId = request.MachineId;
        if (!string.IsNullOrWhiteSpace(request.MachineLabel))
            terminal.Label = request.MachineLabel.Trim();
        return Results.Ok(new ProvisionTerminalResponse(key, terminal.TerminalNumber, terminal, branch, unit, customer));
    }
});

// Rows of the caller's business unit past the cursor, per domain, plus the branch's whole stock.
app.MapPost("/api/sync/pull", (HttpRequest http, SyncCursor cursor) => store.Locked(http, t =>
{
    var branch = store.BranchOf(t);
    var unitId = branch.BusinessUnitId;
    var unitProducts = store.Products.Where(p => p.BusinessUnitId == unitId).Select(p => p.Id).ToHashSet();
    var unitShoppers = store.Shoppers.Where(s => s.BusinessUnitId == unitId).Select(s => s.Id).ToHashSet();
    var hasMore = false;

    List<T> Page<T>(IEnumerable<T> rows, long after) where T : ISequenced
    {
        var page = rows.Where(r => r.Seq > after).OrderBy(r => r.Seq).Take(PageSize + 1).ToList();
        if (page.Count > PageSize)
        {
            hasMore = true;
            page.RemoveAt(PageSize);
        }
        return page;
    }
    static long Next<T>(List<T> page, long after) where T : ISequenced => page.Count > 0 ? page[^1].Seq : after;

    var products = Page(store.Products.Where(p => p.BusinessUnitId == unitId), cursor.Products);
    var categories = Page(store.Categories.Where(c => c.BusinessUnitId == unitId), cursor.Categories);
    var links = Page(store.ProductCategories.Where(l => unitProducts.Contains(l.ProductId)), cursor.ProductCategories);
    var users = Page(store.Users.Where(u => u.BusinessUnitId is null || u.BusinessUnitId == unitId), cursor.Users);
    var transfers = Page(store.StockTransfers.Where(x => x.ToBranchId == branch.Id), cursor.Transfers);
    var expenseCategories = Page(store.ExpenseCategories.Where(c => c.BusinessUnitId == unitId), cursor.ExpenseCategories);
    var expenses = Page(store.Expenses.Where(e => store.UnitIdOf(e.BranchId) == unitId), cursor.Expenses);
    var shoppers = Page(store.Shoppers.Where(s => s.BusinessUnitId == unitId), cursor.Shoppers);
    var payments = Page(store.ShopperPayments.Where(p => unitShoppers.Contains(p.ShopperId)), cursor.ShopperPayments);
    foreach (var shopper in shoppers)
        shopper.PulledBalance = store.BalanceOf(shopper.Id);

    var stock = store.StockMovements.Where(m => m.BranchId == branch.Id).GroupBy(m => m.ProductId)
        .Select(g => new BranchStockSnapshot(g.Key, g.Sum(m => m.QuantityDelta))).ToList();
    var next = new SyncCursor(Next(products, cursor.Products), Next(categories, cursor.Categories),
        Next(links, cursor.ProductCategories), Next(users, cursor.Users), Next(transfers, cursor.Transfers),
        Next(expenseCategories, cursor.ExpenseCategories), Next(expenses, cursor.Expenses),
        Next(shoppers, cursor.Shoppers), Next(payments, cursor.ShopperPayments));
    return Results.Ok(new SyncPullResponse(products, categories, links, users, stock, store.ResolveSettings(branch),
        transfers, t.TerminalNumber, t.Settings ?? new TerminalSettings(), DateTime.UtcNow, next, hasMore,
        expenseCategories, expenses, shoppers, payments));
}));

// Upserts every row by Id; a sale whose receipt number another sale of the unit holds is refused,
// with its stock movements and payments.
app.MapPost("/api/sync/push", (HttpRequest http, SyncPushRequest push) => store.Locked(http, t =>
{
    if (push.TerminalId != t.Id)
        return Results.Text("The push names another terminal than the one this key belongs to.", "text/plain",
            statusCode: StatusCodes.Status403Forbidden);

    var now = DateTime.UtcNow;
    var accepted = 0;
    var rejected = new List<SyncRejectedItem>();
    void Put<T>(List<T> held, IEnumerable<T>? rows) where T : IPushSyncable
    {
        foreach (var row in rows ?? [])
        {
            row.CloudReceivedAt = now;
            row.PushedByTerminalId = t.Id;
            if (row is ISequenced sequenced)
                sequenced.Seq = store.NextSeq();
            held.RemoveAll(r => r.Id == row.Id);
            held.Add(row);
            accepted++;
        }
    }

    // Rows of a refused sale are refused with it, with its code and reason, under their own type and Id.
    var refused = new Dictionary<Guid, SyncRejectedItem>();
    IEnumerable<T> NotRefused<T>(IEnumerable<T>? rows, Func<T, Guid?> orderOf) where T : IPushSyncable
    {
        foreach (var row in rows ?? [])
            if (orderOf(row) is { } orderId && refused.TryGetValue(orderId, out var refusal))
                rejected.Add(refusal with { EntityType = typeof(T).Name, Id = row.Id });
            else
                yield return row;
    }

    Put(store.Shoppers, push.Shoppers);
    foreach (var order in push.Orders ?? [])
    {
        var unitId = store.UnitIdOf(order.BranchId);
        if (store.Orders.Any(o => o.Id != order.Id && o.ReceiptNumber == order.ReceiptNumber && store.UnitIdOf(o.BranchId) == unitId))
            rejected.Add(refused[order.Id] = new SyncRejectedItem(nameof(LocalOrder), order.Id,
                $"Receipt number {order.ReceiptNumber} is already held by another sale of this business unit.",
                SyncRejectionCodes.ReceiptNumberTaken));
        else
            Put(store.Orders, [order]);
    }
    Put(store.StockMovements, NotRefused(push.StockMovements, m => m.OrderId));
    Put(store.Sessions, push.TerminalSessions);
    Put(store.StockTransfers, push.StockTransfers);
    Put(store.Products, push.Products);
    Put(store.Categories, push.Categories);
    Put(store.ProductCategories, push.ProductCategories);
    Put(store.SalesOrders, push.SalesOrders);
    Put(store.ExpenseCategories, push.ExpenseCategories);
    Put(store.Expenses, push.Expenses);
    Put(store.ShopperPayments, NotRefused(push.ShopperPayments, p => p.OrderId));

    // A shopper whose balance moved is numbered again, so the next pull carries the new balance.
    var owing = (push.Orders ?? []).Select(o => o.ShopperId).Concat((push.ShopperPayments ?? []).Select(p => (Guid?)p.ShopperId)).ToHashSet();
    foreach (var shopper in store.Shoppers.Where(s => owing.Contains(s.Id)))
        shopper.Seq = store.NextSeq();

    t.SyncedAt = now;
    return Results.Ok(new SyncPushResponse(accepted, rejected));
}));

app.MapGet("/api/sync/stock", (HttpRequest http, [Microsoft.AspNetCore.Mvc.FromQuery] Guid[] productIds) => store.Locked(http, t =>
    Results.Ok(productIds.Distinct().Select(id => new BranchStockSnapshot(id, store.OnHand(t.BranchId, id))).ToList())));

app.MapGet("/api/sync/shopper-balance", (HttpRequest http, Guid shopperId) => store.Locked(http, t =>
{
    var shopper = store.Shoppers.FirstOrDefault(s => s.Id == shopperId && s.BusinessUnitId == store.BranchOf(t).BusinessUnitId);
    return shopper is null
        ? Results.NotFound()
        : Results.Ok(new ShopperBalanceSnapshot(shopper.Id, store.BalanceOf(shopper.Id), shopper.CreditLimit));
}));

app.MapGet("/api/sync/receipts", (HttpRequest http, string receiptNumber) => store.Locked(http, t =>
{
    var unit = store.UnitOf(store.BranchOf(t));
    return Results.Ok(store.Orders.Where(o => string.Equals(o.ReceiptNumber, receiptNumber.Trim(), StringComparison.OrdinalIgnoreCase) && store.UnitIdOf(o.BranchId) == unit.Id)
        .Select(o => store.Receipt(o, unit)).ToList());
}));

app.MapGet("/api/sync/sales-orders/{code}", (HttpRequest http, string code) => store.Locked(http, t =>
{
    var matches = store.SalesOrders.Where(s => s.BranchId == t.BranchId && s.OrderCode == code).ToList();
    if (matches.Count == 0)
        return Results.NotFound();
    var open = matches.FirstOrDefault(s => s.Status != SalesOrderStatus.Completed);
    if (open is not null)
        return Results.Ok(open);
    var receipt = store.Orders.FirstOrDefault(o => o.Id == matches[0].CompletedOrderId)?.ReceiptNumber;
    return Results.Text($"Sales order {code} has already been paid{(receipt is null ? "" : $" (receipt {receipt})")}.",
        "text/plain", statusCode: StatusCodes.Status409Conflict);
}));

app.MapPost("/api/sync/terminal-settings", (HttpRequest http, ReportObservedSettingsRequest report) => store.Locked(http, t =>
{
    t.ObservedSettings = report.Settings;
    t.ObservedSettingsAt = DateTime.UtcNow;
    return Results.NoContent();
}));

app.MapGet("/api/updates/latest", (HttpRequest http) => store.Locked(http, _ =>
    store.UpdateManifest is null ? Results.NotFound() : Results.Ok(store.UpdateManifest)));

app.Run();
