/*
 * Reads and writes categories, products and their category links in the local database. Each
 * method opens its own short-lived context from the factory and disposes it before returning, so
 * no tracked state is shared between calls. The two existence checks are standalone queries: the
 * create and update methods do not call them and do not enforce name or barcode uniqueness
 * themselves. Lookups filter out soft-deleted rows, but updates and deletes find rows by id alone,
 * so they also act on rows already marked deleted.
 */
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.Services;

// Local, terminal-scoped CRUD for the catalog-management capability. Deletes are
// soft (IsDeleted=true), and every write stamps LastModified and clears SyncedAt so
// the change is picked up by the next sync.
public class CatalogManagementService
{
    private readonly IDbContextFactory<LocalDbContext> _factory;

    public CatalogManagementService(IDbContextFactory<LocalDbContext> factory) => _factory = factory;

    // ----- categories -----
    public async Task<IList<Category>> GetCategoriesAsync(Guid businessUnitId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Returns an empty list when the unit has no live categories. Ordering by SortOrder and
        // then by Name puts categories with equal sort orders in alphabetical order.
        return await db.Categories.Where(c => c.BusinessUnitId == businessUnitId && !c.IsDeleted)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();
    }

    public async Task<bool> CategoryNameExistsAsync(Guid businessUnitId, string name, Guid? excludingCategoryId = null)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Both sides are lowercased, and stored names are trimmed on create and update, so "
        // Drinks " clashes with an existing "drinks". Passing the edited category's id stops it
        // from clashing with its own name. When no id is given, the comparison is against
        // Guid.Empty, so every row with a non-empty id counts.
        var normalized = name.Trim().ToLower();
        return await db.Categories.AnyAsync(c => c.BusinessUnitId == businessUnitId
            && !c.IsDeleted
            && c.Name.ToLower() == normalized
            && c.Id != (excludingCategoryId ?? Guid.Empty));
    }

    public async Task<Category> CreateCategoryAsync(Guid businessUnitId, string name, int sortOrder)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // The returned instance is the one the context tracked and saved, so values set during
        // saving are visible on it.
        var category = new Category
        {
            BusinessUnitId = businessUnitId,
            Name = name.Trim(),
            SortOrder = sortOrder,
            LastModified = DateTime.UtcNow,
            SyncedAt = null
        };
        db.Categories.Add(category);
        await db.SaveChangesAsync();
        return category;
    }

    public async Task UpdateCategoryAsync(Guid categoryId, string name, int sortOrder)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var c = await db.Categories.FirstOrDefaultAsync(x => x.Id == categoryId);
        // An unknown id is ignored silently, and the caller gets no signal that nothing changed.
        if (c == null) return;
        c.Name = name.Trim();
        c.SortOrder = sortOrder;
        c.LastModified = DateTime.UtcNow;
        c.SyncedAt = null;
        await db.SaveChangesAsync();
    }

    public async Task DeleteCategoryAsync(Guid categoryId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Only the category row is flagged. Its links in ProductCategories are left in their
        // current state.
        var c = await db.Categories.FirstOrDefaultAsync(x => x.Id == categoryId);
        if (c == null) return;
        c.IsDeleted = true;
        c.LastModified = DateTime.UtcNow;
        c.SyncedAt = null;
        await db.SaveChangesAsync();
    }

    // ----- products -----
    public async Task<bool> BarcodeExistsAsync(Guid businessUnitId, string barcode, Guid? excludingProductId = null)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // The barcode is compared as given, with no trimming or case folding, unlike category
        // names.
        return await db.Products.AnyAsync(p => p.BusinessUnitId == businessUnitId
            && p.Barcode == barcode
            && !p.IsDeleted
            && p.Id != (excludingProductId ?? Guid.Empty));
    }

    public async Task<LocalProduct> CreateProductAsync(LocalProduct product)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // The caller's own object is stamped, forced non-deleted and then inserted, and the same
        // instance is handed back.
        product.LastModified = DateTime.UtcNow;
        product.SyncedAt = null;
        product.IsDeleted = false;
        db.Products.Add(product);
        await db.SaveChangesAsync();
        return product;
    }

    public async Task UpdateProductAsync(LocalProduct product)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var p = await db.Products.FirstOrDefaultAsync(x => x.Id == product.Id);
        if (p == null) return;
        // Only the fields listed here are copied onto the tracked row. Others, such as
        // BusinessUnitId and IsDeleted, keep their stored values, so a soft-deleted product stays
        // deleted.
        p.Name = product.Name;
        p.Barcode = product.Barcode;
        p.UnitPrice = product.UnitPrice;
        p.CostPrice = product.CostPrice;
        p.UnitOfMeasure = product.UnitOfMeasure;
        p.ReorderLevel = product.ReorderLevel;
        p.IsVatExempt = product.IsVatExempt;
        p.ExtendedPropertiesJson = product.ExtendedPropertiesJson;
        p.LastModified = DateTime.UtcNow;
        p.SyncedAt = null;
        await db.SaveChangesAsync();
    }

    public async Task DeleteProductAsync(Guid productId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var p = await db.Products.FirstOrDefaultAsync(x => x.Id == productId);
        if (p == null) return;
        p.IsDeleted = true;
        p.LastModified = DateTime.UtcNow;
        p.SyncedAt = null;
        await db.SaveChangesAsync();
    }

    public async Task<HashSet<Guid>> GetCategoryIdsForProductAsync(Guid productId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var ids = await db.ProductCategories.Where(pc => pc.ProductId == productId && !pc.IsDeleted)
            .Select(pc => pc.CategoryId).ToListAsync();
        // Returns an empty set when the product has no live links.
        return ids.ToHashSet();
    }

    // Full-selection save: adjust the junction so exactly the selected categories
    // are linked. Links removed from the selection are soft-deleted; previously-removed
    // links are revived (IsDeleted=false) rather than duplicated; brand-new selections
    // INSERT a fresh row.
    public async Task SetProductCategoriesAsync(Guid productId, IEnumerable<Guid> categoryIds)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Duplicate ids in the input collapse here, so each category gets at most one new row.
        var desired = categoryIds.ToHashSet();
        // Links in every state, deleted ones included, are loaded so that an earlier link can be
        // revived instead of inserted a second time.
        var existing = await db.ProductCategories.Where(pc => pc.ProductId == productId).ToListAsync();
        foreach (var link in existing)
        {
            var shouldExist = desired.Contains(link.CategoryId);
            // Links already in the wanted state are left untouched and keep their timestamps, so
            // saving the same selection again marks nothing for sync.
            if (shouldExist && link.IsDeleted)
            {
                link.IsDeleted = false;
                link.LastModified = DateTime.UtcNow;
                link.SyncedAt = null;
            }
            else if (!shouldExist && !link.IsDeleted)
            {
                link.IsDeleted = true;
                link.LastModified = DateTime.UtcNow;
                link.SyncedAt = null;
            }
        }

        // Example: with A live and B deleted, the selection {B, C} soft-deletes A, revives B and
        // inserts C.
        var existingIds = existing.Select(l => l.CategoryId).ToHashSet();
        foreach (var categoryId in desired.Except(existingIds))
        {
            db.ProductCategories.Add(new ProductCategory
            {
                ProductId = productId,
                CategoryId = categoryId,
                LastModified = DateTime.UtcNow,
                SyncedAt = null
            });
        }

        // The revivals, removals and inserts all go out in a single SaveChanges call.
        await db.SaveChangesAsync();
    }
}
