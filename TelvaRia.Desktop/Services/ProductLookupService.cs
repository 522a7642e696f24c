using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Desktop.Models;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Each call opens and disposes its own context from the factory, so calls share no tracked state
/// and can run at the same time.
/// </summary>
public class ProductLookupService
{
    private readonly IDbContextFactory<LocalDbContext> _factory;
    private readonly BranchStockCache _stockCache;

    public ProductLookupService(IDbContextFactory<LocalDbContext> factory, BranchStockCache stockCache)
    {
        _factory = factory;
        _stockCache = stockCache;
    }

    public async Task<LocalProduct?> FindByBarcodeAsync(string barcode, Guid businessUnitId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // When several live products in the unit share a barcode, the first row found is returned,
        // and no order is set.
        return await db.Products.FirstOrDefaultAsync(p =>
            p.Barcode == barcode && p.BusinessUnitId == businessUnitId && !p.IsDeleted);
    }

    public async Task<IList<LocalProduct>> SearchAsync(string query, Guid businessUnitId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var q = db.Products.Where(p => p.BusinessUnitId == businessUnitId && !p.IsDeleted);
        if (!string.IsNullOrWhiteSpace(query))
        {
            // The trimmed text is wrapped in % for a contains match. Any % or _ the user types
            // still acts as a LIKE wildcard.
            var pattern = $"%{query.Trim()}%";
            // Matching a category name makes all of that category's products match. The subquery
            // stays untranslated here, so it runs inside the product query as one statement.
            var productsInMatchingCategory =
                from pc in db.ProductCategories
                join c in db.Categories on pc.CategoryId equals c.Id
                where !pc.IsDeleted && !c.IsDeleted && EF.Functions.Like(c.Name, pattern)
                select pc.ProductId;
            q = q.Where(p => EF.Functions.Like(p.Name, pattern) || EF.Functions.Like(p.Barcode, pattern)
                             || EF.Functions.Like(p.UnitOfMeasure, pattern)
                             || productsInMatchingCategory.Contains(p.Id));
        }
        // A blank or whitespace query leaves only the business-unit and deletion filter, so every
        // active product in the unit comes back, sorted by name.
        return await q.OrderBy(p => p.Name).ToListAsync();
    }

    public async Task<IList<LocalProduct>> FindByNameOrBarcodeAsync(string query, Guid businessUnitId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var q = db.Products.Where(p => p.BusinessUnitId == businessUnitId && !p.IsDeleted);
        if (!string.IsNullOrWhiteSpace(query))
        {
            var pattern = $"%{query.Trim()}%";
            q = q.Where(p => EF.Functions.Like(p.Name, pattern) || EF.Functions.Like(p.Barcode, pattern));
        }
        return await q.OrderBy(p => p.Name).ToListAsync();
    }

    /// <summary>
    /// This lookup has no business-unit filter, so any non-deleted product with the id is returned.
    /// </summary>
    public async Task<LocalProduct?> GetByIdAsync(Guid productId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Products.FirstOrDefaultAsync(p => p.Id == productId && !p.IsDeleted);
    }

    // Active (non-deleted) category names per product for the BU, for the Products grid's Category column.
    // One query over the BU's categories (usually few) mapped onto their products; caller fetches once per load.
    public async Task<Dictionary<Guid, List<string>>> GetCategoryNamesByProductAsync(Guid businessUnitId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        var rows = await db.ProductCategories
            .Where(pc => !pc.IsDeleted)
            .Join(db.Categories.Where(c => c.BusinessUnitId == businessUnitId && !c.IsDeleted),
                  pc => pc.CategoryId,
                  c => c.Id,
                  (pc, c) => new { pc.ProductId, c.Name })
            .ToListAsync();

        // Distinct drops a repeated name when a product has more than one live link to categories
        // with the same name. Products with no active category have no key in the result.
        return rows.GroupBy(r => r.ProductId)
                   .ToDictionary(g => g.Key, g => g.Select(r => r.Name).Distinct().ToList());
    }

    public async Task<int> GetStockLevelAsync(Guid productId, Guid branchId)
    {
        var reading = await GetStockReadingAsync(productId, branchId);
        return reading.Total;
    }

    // Baseline + unsynced-delta breakdown for POS sale gating. Prefers the startup snapshot baseline under the
    // same `OccurredAt > PulledAt` filter as GetBranchStockReadingsAsync, so a single-product sale check agrees
    // with the Products-grid Stock column. When the snapshot cache is empty, the whole-history sum remains the
    // fallback.
    public async Task<StockReading> GetStockReadingAsync(Guid productId, Guid branchId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        // With a snapshot, only movements after PulledAt are added to the baseline, because
        // anything older is taken as already inside the pulled quantity. Example: baseline 10,
        // movements of -2 before PulledAt and -3 after give 10 + (-3) = 7, not 5.
        if (_stockCache.HasSnapshot)
        {
            var unsynced = await db.StockMovements
                .Where(m => m.ProductId == productId && m.BranchId == branchId
                            && m.OccurredAt > _stockCache.PulledAt)
                .SumAsync(m => (decimal?)m.QuantityDelta) ?? 0m;

            var baseline = _stockCache.GetBaseline(productId);
            // Both parts are truncated to int, so fractional quantities lose their fraction before
            // reaching the reading.
            return new StockReading((int)baseline, (int)unsynced);
        }

        var totalQuantity = await db.StockMovements
            .Where(m => m.ProductId == productId && m.BranchId == branchId)
            .SumAsync(m => (decimal?)m.QuantityDelta) ?? 0m;

        // With no snapshot the baseline is 0 and the whole movement history counts as the delta,
        // so Total is still the full sum.
        return new StockReading(0, (int)totalQuantity);
    }

    // Per-product sum of unsynced local deltas (SyncedAt == null) for a single branch, for the
    // Products management grid's Unsynced Deltas column. Unlike GetStockReadingAsync / GetBranchStockReadingsAsync,
    // deliberately does NOT filter on `OccurredAt > PulledAt`: that filter exists to avoid double-counting a
    // just-pulled remote baseline, but the management grid wants "what's still waiting to sync", which is exactly
    // SyncedAt == null regardless of when the row occurred. Same product Ids the caller just loaded, so one query
    // rather than one per product.
    public async Task<Dictionary<Guid, decimal>> GetUnsyncedDeltasAsync(Guid branchId, IReadOnlyCollection<Guid> productIds)
    {
        // An empty id list returns at once, without opening a context or sending an empty IN
        // clause.
        if (productIds.Count == 0) return new Dictionary<Guid, decimal>();

        await using var db = await _factory.CreateDbContextAsync();
        return await db.StockMovements
            .Where(m => m.BranchId == branchId && m.SyncedAt == null && productIds.Contains(m.ProductId))
            .GroupBy(m => m.ProductId)
            .Select(g => new { ProductId = g.Key, Delta = g.Sum(m => m.QuantityDelta) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Delta);
    }

    public async Task<Dictionary<Guid, int>> GetBranchStockLevelsAsync(Guid branchId)
    {
        var raw = await GetBranchStockReadingsAsync(branchId);
        return raw.ToDictionary(kv => kv.Key, kv => kv.Value.Total);
    }

    // Baseline + pending breakdown for the management grid's two-line Stock cell. Prefers the cached snapshot
    // baseline (stale server quantity at last full pull) and subtracts/adds unsynced local deltas. Falls back
    // to a whole-table sum when the cache is empty.
    public async Task<Dictionary<Guid, StockReading>> GetBranchStockReadingsAsync(Guid branchId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        if (_stockCache.HasSnapshot)
        {
            var pendingByProduct = await db.StockMovements
                .Where(m => m.BranchId == branchId
                            && m.OccurredAt > _stockCache.PulledAt)
                .GroupBy(m => m.ProductId)
                .Select(g => new { ProductId = g.Key, Total = g.Sum(m => m.QuantityDelta) })
                .ToDictionaryAsync(x => x.ProductId, x => (int)x.Total);

            // Ids come from both sources: a product in the snapshot with no new movements still
            // gets its baseline, and one with movements but no snapshot entry still gets its
            // pending delta.
            var allIds = _stockCache.Snapshot.Keys.Concat(pendingByProduct.Keys).Distinct();
            return allIds.ToDictionary(
                id => id,
                id => new StockReading(
                    (int)_stockCache.GetBaseline(id),
                    pendingByProduct.GetValueOrDefault(id, 0)));
        }

        return await db.StockMovements
            .Where(m => m.BranchId == branchId)
            .GroupBy(m => m.ProductId)
            .Select(g => new { ProductId = g.Key, Total = g.Sum(m => m.QuantityDelta) })
            .ToDictionaryAsync(x => x.ProductId, x => new StockReading(0, (int)x.Total));
    }
}
