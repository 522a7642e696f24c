// Stands in for the TelvaRia portal, which is not part of this repo: the portal's data, held in
// memory, loaded from seed.json at start and grown by what terminals push. Lock Gate around every use.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelvaRia.Core.Contracts;
using TelvaRia.Core.Contracts.Sync;
using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Entities.Expenses;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Core.Entities.Stock;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Core.Entities.Users;
using TelvaRia.Core.Enums;
using TelvaRia.Core.Sync;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Stubs.SyncApi;

public class SyncStore
{
    public readonly object Gate = new();
    private long _seq;

    public List<Customer> Customers { get; set; } = [];
    public List<BusinessUnit> BusinessUnits { get; set; } = [];
    public List<Branch> Branches { get; set; } = [];
    public List<Terminal> Terminals { get; set; } = [];
    public List<TerminalApiKey> ApiKeys { get; set; } = [];
    public List<LocalUser> Users { get; set; } = [];
    public List<Category> Categories { get; set; } = [];
    public List<LocalProduct> Products { get; set; } = [];
    public List<ProductCategory> ProductCategories { get; set; } = [];
    public List<StockMovement> StockMovements { get; set; } = [];
    public List<StockTransfer> StockTransfers { get; set; } = [];
    public List<LocalOrder> Orders { get; set; } = [];
    public List<SalesOrder> SalesOrders { get; set; } = [];
    public List<TerminalSession> Sessions { get; set; } = [];
    public List<Shopper> Shoppers { get; set; } = [];
    public List<ShopperPayment> ShopperPayments { get; set; } = [];
    public List<ExpenseCategory> ExpenseCategories { get; set; } = [];
    public List<Expense> Expenses { get; set; } = [];
    public UpdateManifestResponse? UpdateManifest { get; set; }

    /// <summary>Reads the seed (web JSON: camelCase, enums as numbers) and numbers its pulled rows.</summary>
    public static SyncStore Load(string path)
    {
        var store = JsonSerializer.Deserialize<SyncStore>(File.ReadAllText(path), JsonSerializerOptions.Web)!;
        IEnumerable<ISequenced> rows = [.. store.Products, .. store.Categories, .. store.ProductCategories,
            .. store.Users, .. store.StockTransfers, .. store.ExpenseCategories, .. store.Expenses,
            .. store.Shoppers, .. store.ShopperPayments];
        foreach (var row in rows)
            row.Seq = store.NextSeq();
        return store;
    }

    /// <summary>One counter for every domain, so a row's Seq only ever grows when it changes.</summary>
    public long NextSeq() => ++_seq;

    /// <summary>Lowercase hex SHA-256 of the UTF-8 text: how keys, setup codes and PINs are kept.</summary>
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Runs <paramref name="answer"/> under the lock for the terminal whose bearer key this is; an
    /// unknown or revoked key, or an inactive terminal, gets 401.
    /// </summary>
    public IResult Locked(HttpRequest request, Func<Terminal, IResult> answer)
    {
        lock (Gate)
        {
            var header = request.Headers.Authorization.ToString();
            var hash = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Hash(header[7..].Trim()) : null;
            var key = ApiKeys.FirstOrDefault(k => k.KeyHash == hash && k.RevokedAt is null);
            var terminal = Terminals.FirstOrDefault(t => t.Id == key?.TerminalId);
            return terminal is { IsActive: true } ? answer(terminal) : Results.Unauthorized();
        }
    }

    public Branch BranchOf(Terminal terminal) => Branches.First(b => b.Id == terminal.BranchId);

    public BusinessUnit UnitOf(Branch branch) => BusinessUnits.First(u => u.Id == branch.BusinessUnitId);

    public Guid? UnitIdOf(Guid branchId) => Branches.FirstOrDefault(b => b.Id == branchId)?.BusinessUnitId;

    /// <summary>The stock on hand: the sum of every movement held for the product at the branch.</summary>
    public decimal OnHand(Guid branchId, Guid productId) =>
        StockMovements.Where(m => m.BranchId == branchId && m.ProductId == productId).Sum(m => m.QuantityDelta);

    /// <summary>What a shopper owes: credit sales (Credit, and Split = part paid now) less payments.</summary>
    public decimal BalanceOf(Guid shopperId) =>
        Orders.Where(o => o.ShopperId == shopperId && !o.IsVoided && o.ModeOfPayment is PaymentMode.Credit or PaymentMode.Split)
            .Sum(o => o.GrandTotal)
        - ShopperPayments.Where(p => p.ShopperId == shopperId && !p.IsVoided).Sum(p => p.Amount);

    /// <summary>The customer's settings with the unit's, then the branch's, non-null overrides on top.</summary>
    public CustomerSettings ResolveSettings(Branch branch)
    {
        var unit = UnitOf(branch);
        return new SettingsCascadeService().Resolve(Customers.First(c => c.Id == unit.CustomerId), unit, branch);
    }

    /// <summary>A sale as another branch's till would print it: names joined in from the portal's rows.</summary>
    public RemoteReceipt Receipt(LocalOrder o, BusinessUnit unit)
    {
        var branch = Branches.First(b => b.Id == o.BranchId);
        return new RemoteReceipt(o.Id, o.ReceiptNumber, o.TransactionDate, branch.Id, branch.Name, branch.Location,
            unit.Name, Terminals.FirstOrDefault(t => t.Id == o.TerminalId)?.Label ?? string.Empty,
            Users.FirstOrDefault(u => u.Id == o.CashierId)?.FullName ?? string.Empty,
            o.SubtotalAmount, o.VatAmount, o.DiscountAmount, o.ChargesAmount, o.GrandTotal, o.ModeOfPayment,
            o.CustomerName, o.CustomerPhone, o.MobileMoneyReference, o.MobileMoneyPhone, o.IsVoided,
            o.Items.Select(i => new RemoteReceiptLine(Products.FirstOrDefault(p => p.Id == i.ProductId)?.Name ?? string.Empty,
                i.QuantitySold, i.SalePricePerUnit, i.ListPricePerUnit, i.VatRate, i.ItemLineTotal)).ToList(),
            o.Charges.Select(c => new RemoteReceiptCharge(c.Label, c.Amount)).ToList());
    }
}
