/*
 * Maps the till's entities to its local SQLite tables through EF Core. Each DbSet property calls
 * Set<T>() on every access. OnModelCreating stores the settings objects as owned types inside
 * their owners' tables. It also ties each order, sales order and transfer to its child rows
 * through a foreign key on the child, with no navigation from child to parent.
 */
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Entities.Expenses;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Core.Entities.Stock;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Core.Entities.Users;

namespace TelvaRia.Infrastructure.Persistance;

/// <summary>
/// The till's own SQLite store: what it sells from (pulled from the portal) and what it records
/// (pushed to the portal). Settings objects are stored inline on their owners as value objects.
/// </summary>
public class LocalDbContext : DbContext
{
    public LocalDbContext(DbContextOptions<LocalDbContext> options) : base(options)
    {
    }

    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<BusinessUnit> BusinessUnits => Set<BusinessUnit>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<Terminal> Terminals => Set<Terminal>();
    public DbSet<LocalUser> Users => Set<LocalUser>();
    public DbSet<TerminalSession> Sessions => Set<TerminalSession>();
    public DbSet<LocalProduct> Products => Set<LocalProduct>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
    public DbSet<LocalOrder> Orders => Set<LocalOrder>();
    public DbSet<LocalOrderItem> OrderItems => Set<LocalOrderItem>();
    public DbSet<OrderCharge> OrderCharges => Set<OrderCharge>();
    public DbSet<SalesOrder> SalesOrders => Set<SalesOrder>();
    public DbSet<SalesOrderItem> SalesOrderItems => Set<SalesOrderItem>();
    public DbSet<SalesOrderCharge> SalesOrderCharges => Set<SalesOrderCharge>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<StockTransferItem> StockTransferItems => Set<StockTransferItem>();
    public DbSet<Shopper> Shoppers => Set<Shopper>();
    public DbSet<ShopperPayment> ShopperPayments => Set<ShopperPayment>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Expense> Expenses => Set<Expense>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // An owned type is stored as extra columns on its owner's row, so a settings object has no
        // key and no table of its own.
        modelBuilder.Entity<Customer>().OwnsOne(c => c.Settings);
        modelBuilder.Entity<BusinessUnit>().OwnsOne(u => u.SettingsOverride);
        modelBuilder.Entity<Branch>().OwnsOne(b => b.SettingsOverride);
        modelBuilder.Entity<Terminal>(t =>
        {
            // A terminal owns two separate settings values, and each is mapped to its own set of
            // columns in the Terminals table.
            t.OwnsOne(x => x.Settings);
            t.OwnsOne(x => x.ObservedSettings);
        });

        modelBuilder.Entity<LocalOrder>(o =>
        {
            // The foreign key columns are non-null Guids, which makes the relationships required.
            // Deleting an order therefore deletes its items and charges, matching the cascade rule
            // the migration sets for charges.
            o.HasMany(x => x.Items).WithOne().HasForeignKey(i => i.OrderId);
            o.HasMany(x => x.Charges).WithOne().HasForeignKey(c => c.OrderId);
        });
        modelBuilder.Entity<SalesOrder>(o =>
        {
            o.HasMany(x => x.Items).WithOne().HasForeignKey(i => i.SalesOrderId);
            o.HasMany(x => x.Charges).WithOne().HasForeignKey(c => c.SalesOrderId);
        });
        // Transfer lines follow the same pattern, keyed on StockTransferId.
        modelBuilder.Entity<StockTransfer>()
            .HasMany(x => x.Items).WithOne().HasForeignKey(i => i.StockTransferId);
    }
}
