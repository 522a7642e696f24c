/*
 * Tests the local SQLite store in two ways. The first builds a real temp file from the migrations
 * and writes one sale across orders, items, charges and stock movements in a single transaction,
 * then reads it back through a fresh context. The second checks that product search leaves out
 * soft-deleted rows.
 */
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Core.Entities.Stock;
using TelvaRia.Core.Enums;
using TelvaRia.Desktop.Services;
using TelvaRia.Infrastructure.Persistance;
using Xunit;

namespace TelvaRia.Tests.Store;

public class LocalStoreTests
{
    [Fact]
    public async Task Migrations_create_a_new_file_and_a_sale_is_written_in_one_transaction()
    {
        // A new GUID per run gives each run its own file; the finally block deletes it even when
        // an assertion fails.
        var file = Path.Combine(Path.GetTempPath(), $"telvaria-{Guid.NewGuid():N}.db");
        var options = new DbContextOptionsBuilder<LocalDbContext>()
            .UseSqlite($"Data Source={file};Pooling=False").Options;
        try
        {
            await using (var db = new LocalDbContext(options))
            {
                db.Database.Migrate();
                // The test expects exactly two applied migrations, so adding a migration means
                // changing this count.
                Assert.Equal(2, (await db.Database.GetAppliedMigrationsAsync()).Count());

                // GrandTotal 11800 is the item line of 10000 plus the 1800 delivery charge added
                // below.
                var order = new LocalOrder { ReceiptNumber = "KGS1-1", GrandTotal = 11800m, ModeOfPayment = PaymentMode.Cash };
                // The four rows go into one SaveChanges inside an explicit transaction that is
                // committed before the context is disposed.
                await using var tx = await db.Database.BeginTransactionAsync();
                db.Orders.Add(order);
                db.OrderItems.Add(new LocalOrderItem { OrderId = order.Id, ProductId = Guid.NewGuid(), QuantitySold = 2m, ItemLineTotal = 10000m });
                db.OrderCharges.Add(new OrderCharge { OrderId = order.Id, Label = "Delivery", Amount = 1800m });
                // The -2 delta matches the 2 units sold on the item line.
                db.StockMovements.Add(new StockMovement { OrderId = order.Id, QuantityDelta = -2m, MovementType = StockMovementType.Sale });
                await db.SaveChangesAsync();
                await tx.CommitAsync();
            }

            // A new context has an empty change tracker, so everything read here comes from the
            // file.
            await using (var db = new LocalDbContext(options))
            {
                var order = await db.Orders.Include(o => o.Items).Include(o => o.Charges).SingleAsync();
                Assert.Equal(("KGS1-1", 11800m, 2m, 1800m), (order.ReceiptNumber, order.GrandTotal, order.Items.Single().QuantitySold, order.Charges.Single().Amount));
                Assert.Equal(-2m, (await db.StockMovements.SingleAsync(m => m.OrderId == order.Id)).QuantityDelta);
                // A newly written order has no SyncedAt yet.
                Assert.Null(order.SyncedAt);
            }
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task A_soft_deleted_product_is_left_out_of_a_search()
    {
        using var store = new TestDb();
        // Both products share this unit, so IsDeleted is the only thing that can keep the second
        // one out of the results.
        var unit = Guid.NewGuid();
        await using (var db = store.CreateDbContext())
        {
            db.Products.AddRange(
                new LocalProduct { BusinessUnitId = unit, Name = "Sugar 1kg", Barcode = "6001" },
                new LocalProduct { BusinessUnitId = unit, Name = "Sugar 2kg", Barcode = "6002", IsDeleted = true });
            await db.SaveChangesAsync();
        }

        // The lowercase "sugar" matches both names, so the single result shows the deleted row was
        // left out, not missed by the text match.
        var found = await new ProductLookupService(store, new BranchStockCache()).SearchAsync("sugar", unit);

        Assert.Equal("Sugar 1kg", Assert.Single(found).Name);
    }
}
