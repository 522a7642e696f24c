/*
 * Exercises the desktop's local store through a throwaway database from TestDb. It covers stock
 * readings that combine a pulled branch snapshot with local movements, category links that are
 * soft-deleted and revived, and shopper balances that add unsynced activity to the pulled balance.
 * Each test seeds rows through one context, disposes it, then reads through the service under
 * test, so nothing is served from the seeding context's tracker. The class sits in the
 * AppDataFiles collection because the stock cache writes a file.
 */
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Contracts.Sync;
using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Entities.Stock;
using TelvaRia.Core.Enums;
using TelvaRia.Desktop.Models;
using TelvaRia.Desktop.Services;
using Xunit;

namespace TelvaRia.Tests.Desktop;

[Collection(nameof(AppDataFiles))] // BranchStockCache.Replace writes its file
public class LocalStoreTests
{
    // A movement 5 min before the snapshot is inside its baseline; one at another branch never counts.
    [Theory]
    [InlineData(false, 0, -5)]
    [InlineData(true, 10, -3)]
    public async Task Stock_reading_adds_the_movements_since_the_branch_snapshot(bool snapshot, int baseline, int pending)
    {
        using var store = new TestDb();
        // The snapshot time is set an hour back so movements can be placed on either side of it.
        var (product, branch, pulledAt) = (Guid.NewGuid(), Guid.NewGuid(), DateTime.UtcNow.AddHours(-1));
        await using (var db = store.CreateDbContext())
        {
            db.StockMovements.AddRange(
                new StockMovement { ProductId = product, BranchId = branch, QuantityDelta = -2, OccurredAt = pulledAt.AddMinutes(-5) },
                new StockMovement { ProductId = product, BranchId = branch, QuantityDelta = -3, OccurredAt = pulledAt.AddMinutes(5) },
                new StockMovement { ProductId = product, BranchId = Guid.NewGuid(), QuantityDelta = -7 });
            await db.SaveChangesAsync();
        }
        var cache = new BranchStockCache();
        // Without a snapshot the baseline is 0, and both local movements (−2 and −3) are pending.
        // With a snapshot of 10, only the movement after pulledAt (−3) is pending. The −7 at the
        // other branch counts in neither case.
        if (snapshot) cache.Replace([new BranchStockSnapshot(product, 10)], pulledAt);
        var lookup = new ProductLookupService(store, cache);

        var reading = await lookup.GetStockReadingAsync(product, branch);

        Assert.Equal(new StockReading(baseline, pending), reading);
        // The sale check and the Products grid read the same figure.
        Assert.Equal(reading, (await lookup.GetBranchStockReadingsAsync(branch))[product]);
        // Reset clears the shared cache so a later test does not start with this snapshot.
        cache.Reset();
    }

    [Fact]
    public async Task Reselected_category_revives_its_link_and_only_changed_links_are_resent()
    {
        using var store = new TestDb();
        var catalog = new CatalogManagementService(store);
        var (product, a, b, c) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // After these two calls the link to b must still exist as a soft-deleted row, which the
        // revival below depends on.
        await catalog.SetProductCategoriesAsync(product, [a, b]);
        await catalog.SetProductCategoriesAsync(product, [a]);
        await using (var db = store.CreateDbContext())
            await db.ProductCategories.ExecuteUpdateAsync(s => s.SetProperty(pc => pc.SyncedAt, DateTime.UtcNow));

        // Selecting b again must revive its existing row rather than add a second one, c is
        // inserted, and a is left untouched.
        await catalog.SetProductCategoriesAsync(product, [a, b, c]);

        await using var check = store.CreateDbContext();
        var links = await check.ProductCategories.Where(pc => pc.ProductId == product).ToDictionaryAsync(pc => pc.CategoryId);
        Assert.Equal(3, links.Count);
        Assert.False(links[b].IsDeleted);
        Assert.NotNull(links[a].SyncedAt); // unchanged: not resent
        Assert.Null(links[b].SyncedAt);
        Assert.Null(links[c].SyncedAt);
        // The read-back goes through the service, so soft-deleted links must not be returned.
        Assert.True((await catalog.GetCategoryIdsForProductAsync(product)).SetEquals([a, b, c]));
    }

    [Fact]
    public async Task Shopper_balance_adds_unsynced_credit_sales_less_unsynced_payments()
    {
        using var store = new TestDb();
        var shopper = new Shopper { Name = "Amina", Phone = "772000001", PulledBalance = 100_000 };
        // Builds one order per case; only unsynced, unvoided credit and split orders should count
        // toward the balance.
        LocalOrder Sale(PaymentMode mode, decimal total, bool synced = false, bool voided = false) => new()
        {
            ShopperId = shopper.Id, ModeOfPayment = mode, GrandTotal = total, IsVoided = voided,
            SyncedAt = synced ? DateTime.UtcNow : null
        };
        await using (var db = store.CreateDbContext())
        {
            db.Shoppers.Add(shopper);
            db.Orders.AddRange(
                Sale(PaymentMode.Credit, 50_000),
                Sale(PaymentMode.Split, 30_000),               // credit sale with 10,000 paid now
                Sale(PaymentMode.Credit, 40_000, synced: true), // already in the pulled balance
                Sale(PaymentMode.Credit, 20_000, voided: true),
                Sale(PaymentMode.Cash, 15_000));
            db.ShopperPayments.AddRange(
                new ShopperPayment { ShopperId = shopper.Id, Amount = 10_000, Mode = PaymentMode.Cash },
                new ShopperPayment { ShopperId = shopper.Id, Amount = 25_000, Mode = PaymentMode.MtnMomo, SyncedAt = DateTime.UtcNow },
                new ShopperPayment { ShopperId = shopper.Id, Amount = 5_000, Mode = PaymentMode.Cash, IsVoided = true });
            await db.SaveChangesAsync();
        }

        var reading = await new ShopperLookupService(store).GetBalanceReadingAsync(shopper.Id);

        // Traced: the pending amount is 50,000 + 30,000 from the two unsynced credit-type sales,
        // less the unsynced 10,000 cash payment, giving 70,000. The synced sale and payment are
        // already in the pulled 100,000, and the voided rows and the cash sale add nothing.
        Assert.Equal(new ShopperBalanceReading(100_000, 70_000), reading);
    }
}
