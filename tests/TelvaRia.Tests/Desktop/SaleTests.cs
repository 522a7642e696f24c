/*
 * Runs a whole sale and a sales-order round trip against a local database. SignedInTillAsync
 * provisions a till with a customer, business unit, branch, terminal and cashier, then loads the
 * context and signs the cashier in. The order and sales-order services share the same store,
 * context and config, so the config's receipt sequence and the cashier's session carry through
 * into what is saved. Results are read back through a fresh context, so they reflect what was
 * written rather than what is tracked.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Core.Entities.Users;
using TelvaRia.Core.Enums;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Checkout;
using Xunit;

namespace TelvaRia.Tests.Desktop;

[Collection(nameof(AppDataFiles))]
public class SaleTests
{
    /// <summary>A provisioned till of "Kampala General Store" with a cashier signed in.</summary>
    private static async Task<(TestDb Store, TerminalContextService Context, LocalTerminalConfig Config)> SignedInTillAsync()
    {
        var store = new TestDb();
        var customer = new Customer();
        var unit = new BusinessUnit { CustomerId = customer.Id, Name = "Kampala General Store" };
        var branch = new Branch { BusinessUnitId = unit.Id };
        // SHA-256 of "1234", lowercase hex.
        var user = new LocalUser { FullName = "Cashier", PinHash = "03ac674216f3e15c761ee1a5e255f067953623c8b388b4459e13f978d7c846f4" };
        await using (var db = store.CreateDbContext())
        {
            // The rows are seeded before the terminal context is created, so LoadAsync finds them.
            db.AddRange(customer, unit, branch, new Terminal { BranchId = branch.Id }, user);
            await db.SaveChangesAsync();
        }
        var context = new TerminalContextService(store, new ResolvedSettingsCache(), new SettingsCascadeService(), new StrongReferenceMessenger());
        await context.LoadAsync();
        await context.SignInAsync(user, "1234", 0);
        // A LastReceiptSequence of 41 means the next sale takes 42.
        return (store, context, new LocalTerminalConfig { TerminalNumber = 1, LastReceiptSequence = 41 });
    }

    /// <summary>
    /// One line of 2 at 5000 plus a 2000 delivery charge, with the totals pre-filled to match. The
    /// second charge has a blank label and is left out of the totals, and the single saved charge
    /// checks that it is skipped.
    /// </summary>
    private static SaleViewModel Basket(Guid productId) => new()
    {
        CartItems = { new CartItemViewModel { ProductId = productId, ProductName = "Sugar 1kg", ListPrice = 5000m, UnitPrice = 5000m, Quantity = 2m } },
        Charges = { new SaleChargeViewModel { Label = "Delivery", Amount = 2000m }, new SaleChargeViewModel { Label = " ", Amount = 500m } },
        SubtotalAmount = 10000m, ChargesAmount = 2000m, GrandTotal = 12000m,
    };

    [Fact]
    public async Task A_credit_sale_part_paid_now_records_the_order_its_stock_and_the_payment()
    {
        var (store, context, config) = await SignedInTillAsync();
        using var _ = store;
        var shopper = new Shopper { BusinessUnitId = context.BusinessUnit!.Id, Name = "Sarah", Phone = "771234567" };
        await using (var db = store.CreateDbContext())
        {
            db.Shoppers.Add(shopper);
            await db.SaveChangesAsync();
        }
        var productId = Guid.NewGuid();

        var order = await new OrderService(store, context, config).CompleteSaleAsync(
            Basket(productId), PaymentMode.Split, shopper: shopper, amountPaidNow: 4000m, splitTenderMode: PaymentMode.Cash);

        // The branch code comes from the unit name, and the config's sequence is advanced to the
        // number used.
        Assert.Equal(("KGS1-42", 42), (order.ReceiptNumber, config.LastReceiptSequence));
        await using var check = store.CreateDbContext();
        var saved = await check.Orders.Include(o => o.Items).Include(o => o.Charges).SingleAsync();
        Assert.Equal((context.ActiveSession!.Id, 2m, "Delivery"), (saved.SessionId, saved.Items.Single().QuantitySold, saved.Charges.Single().Label));
        var movement = await check.StockMovements.SingleAsync();
        // A sale writes a negative movement for the quantity sold.
        Assert.Equal((productId, -2m, StockMovementType.Sale), (movement.ProductId, movement.QuantityDelta, movement.MovementType));
        var payment = await check.ShopperPayments.SingleAsync();
        // For a split sale, the amount paid now is saved as a shopper payment linked to the order,
        // with the split tender mode.
        Assert.Equal((order.Id, 4000m, PaymentMode.Cash), (payment.OrderId, payment.Amount, payment.Mode));
        // What the shopper owes now: the whole bill less what was paid at the till.
        Assert.Equal(8000m, (await new ShopperLookupService(store).GetBalanceReadingAsync(shopper.Id)).Total);
    }

    [Fact]
    public async Task A_saved_sales_order_is_recalled_by_its_code_as_typed()
    {
        var (store, context, config) = await SignedInTillAsync();
        using var _ = store;
        // Both HttpClients are plain, with no server address, and CheckAsync is never called
        // before the save and the recall.
        var salesOrders = new SalesOrderService(store, context, config,
            new ConnectivityService(NullLogger<ConnectivityService>.Instance, new HttpClient(), new StrongReferenceMessenger(), context, new SyncStateStore(), config),
            new HttpClient(), NullLogger<SalesOrderService>.Instance);

        var saved = await salesOrders.SaveAsync(Basket(Guid.NewGuid()));
        // The recall text is lower case, with spaces and padding, so it must normalise to SO-1-1,
        // the first sales-order sequence on terminal 1.
        var recalled = await salesOrders.RecallAsync(" so 1 1 ");

        Assert.Equal("SO-1-1", saved.OrderCode);
        Assert.Equal(saved.Id, recalled.Order?.Id);
        // The recalled order brings back its items and its charges, again without the
        // blank-labelled one.
        Assert.Equal((1, "Delivery"), (recalled.Order!.Items.Count, recalled.Order.Charges.Single().Label));
    }
}
