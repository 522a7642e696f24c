/*
 * Creates ten tables in the local SQLite schema and removes them again on Down. Up builds each
 * table before any table whose foreign key points at it, then indexes those foreign key columns.
 * Down drops the linked tables in the opposite direction. Column types follow the SQLite
 * provider's mapping: Guid, DateTime and decimal as TEXT; int, long, bool and enums as INTEGER.
 * The id in the Migration attribute places this migration among the context's migrations by sort
 * order, and EF records that id once the migration has run.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TelvaRia.Infrastructure.Persistance.Migrations;

/// <summary>
/// Adds the tables the first local schema lacked: categories and their product links, order
/// charges, sales orders with their items and charges, shoppers and their payments, and expenses
/// with their categories.
/// </summary>
[DbContext(typeof(LocalDbContext))]
[Migration("20261214000000_AddSalesOrdersCreditAndExpenses")]
public class AddSalesOrdersCreditAndExpenses : Migration
{
    /// <summary>
    /// Order matters only for the linked tables. SalesOrders must exist before SalesOrderCharges
    /// and SalesOrderItems. Orders, which this migration does not create, must already exist before
    /// OrderCharges. The standalone tables could come in any order.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Product categories per business unit. IsDeleted is stored as INTEGER 0 or 1, and the
        // dates as TEXT. Only the two sync timestamps, the last error and the pushing terminal may
        // be null.
        migrationBuilder.CreateTable(
            name: "Categories",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                BusinessUnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                LastModified = table.Column<DateTime>(type: "TEXT", nullable: false),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastSyncError = table.Column<string>(type: "TEXT", nullable: true),
                CloudReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                PushedByTerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                Seq = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // The key is Id alone and the schema sets no uniqueness on Name, so duplicate
                // category names are checked in the app.
                table.PrimaryKey("PK_Categories", x => x.Id);
            });

        // Expense categories have IsActive as well as IsDeleted, and no LastModified column,
        // matching the ExpenseCategory entity.
        migrationBuilder.CreateTable(
            name: "ExpenseCategories",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                BusinessUnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastSyncError = table.Column<string>(type: "TEXT", nullable: true),
                CloudReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                PushedByTerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                Seq = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ExpenseCategories", x => x.Id);
            });

        // Expenses keep ExpenseCategoryId together with the category's name, and no foreign key
        // links them to ExpenseCategories. TerminalId, SessionId and the receipt path may be null,
        // while BranchId and UserId may not. PaymentMethod holds the enum's integer value.
        migrationBuilder.CreateTable(
            name: "Expenses",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                TerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                SessionId = table.Column<Guid>(type: "TEXT", nullable: true),
                UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                ExpenseCategoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                CategoryName = table.Column<string>(type: "TEXT", nullable: false),
                Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                PaymentMethod = table.Column<int>(type: "INTEGER", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: false),
                ReceiptImageUrl = table.Column<string>(type: "TEXT", nullable: true),
                ExpenseDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                IsVoided = table.Column<bool>(type: "INTEGER", nullable: false),
                LastModified = table.Column<DateTime>(type: "TEXT", nullable: false),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastSyncError = table.Column<string>(type: "TEXT", nullable: true),
                CloudReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                PushedByTerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                Seq = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // Like the other sync tables here except SalesOrders, Expenses ends with a
                // non-null Seq INTEGER.
                table.PrimaryKey("PK_Expenses", x => x.Id);
            });

        // Links a product to a category through ProductId and CategoryId, plain columns with no
        // foreign key or index here. Each link row has its own Id, deleted flag, modification time
        // and sync columns.
        migrationBuilder.CreateTable(
            name: "ProductCategories",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                CategoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                LastModified = table.Column<DateTime>(type: "TEXT", nullable: false),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastSyncError = table.Column<string>(type: "TEXT", nullable: true),
                CloudReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                PushedByTerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                Seq = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ProductCategories", x => x.Id);
            });

        // Sales orders carry an int OrderSequence and a text OrderCode, a CreatedAt and ExpiresAt
        // pair, an INTEGER status and five money totals. The totals are decimals stored as TEXT,
        // which keeps their exact digits, though SQLite itself compares TEXT as strings.
        // TerminalId, SessionId and ClerkId are required, while the customer details and the three
        // completion columns may be null.
        migrationBuilder.CreateTable(
            name: "SalesOrders",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                ClerkId = table.Column<Guid>(type: "TEXT", nullable: false),
                OrderSequence = table.Column<int>(type: "INTEGER", nullable: false),
                OrderCode = table.Column<string>(type: "TEXT", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                ExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                Status = table.Column<int>(type: "INTEGER", nullable: false),
                SubtotalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                VatAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                ChargesAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                GrandTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                CustomerName = table.Column<string>(type: "TEXT", nullable: true),
                CustomerPhone = table.Column<string>(type: "TEXT", nullable: true),
                CompletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                CompletedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                CompletedOrderId = table.Column<Guid>(type: "TEXT", nullable: true),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastSyncError = table.Column<string>(type: "TEXT", nullable: true),
                CloudReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                PushedByTerminalId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SalesOrders", x => x.Id);
            });

        // A payment from a shopper at a branch. OrderId and SessionId may be null, so a payment
        // need not belong to an order or a session. Mode is an INTEGER enum, and the two mobile
        // money fields and Notes are optional text.
        migrationBuilder.CreateTable(
            name: "ShopperPayments",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ShopperId = table.Column<Guid>(type: "TEXT", nullable: false),
                BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                OrderId = table.Column<Guid>(type: "TEXT", nullable: true),
                SessionId = table.Column<Guid>(type: "TEXT", nullable: true),
                ReceivedByUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                Mode = table.Column<int>(type: "INTEGER", nullable: false),
                MobileMoneyReference = table.Column<string>(type: "TEXT", nullable: true),
                MobileMoneyPhone = table.Column<string>(type: "TEXT", nullable: true),
                Notes = table.Column<string>(type: "TEXT", nullable: true),
                ReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                IsVoided = table.Column<bool>(type: "INTEGER", nullable: false),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastSyncError = table.Column<string>(type: "TEXT", nullable: true),
                CloudReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                PushedByTerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                Seq = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ShopperPayments", x => x.Id);
            });

        // Shoppers of a business unit, with a name and a phone that are both required.
        // PulledBalance may be null, while CreditLimit may not.
        migrationBuilder.CreateTable(
            name: "Shoppers",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                BusinessUnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Phone = table.Column<string>(type: "TEXT", nullable: false),
                IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                PulledBalance = table.Column<decimal>(type: "TEXT", nullable: true),
                CreditLimit = table.Column<decimal>(type: "TEXT", nullable: false),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastSyncError = table.Column<string>(type: "TEXT", nullable: true),
                CloudReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                PushedByTerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                Seq = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Shoppers", x => x.Id);
            });

        // Charges reference Orders through a cascading foreign key, so deleting an order row also
        // deletes its charges.
        migrationBuilder.CreateTable(
            name: "OrderCharges",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                OrderId = table.Column<Guid>(type: "TEXT", nullable: false),
                Label = table.Column<string>(type: "TEXT", nullable: false),
                Amount = table.Column<decimal>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_OrderCharges", x => x.Id);
                table.ForeignKey(
                    name: "FK_OrderCharges_Orders_OrderId",
                    column: x => x.OrderId,
                    principalTable: "Orders",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // SalesOrderCharges has the same shape as OrderCharges, but it hangs off SalesOrders, with
        // the same cascade.
        migrationBuilder.CreateTable(
            name: "SalesOrderCharges",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                SalesOrderId = table.Column<Guid>(type: "TEXT", nullable: false),
                Label = table.Column<string>(type: "TEXT", nullable: false),
                Amount = table.Column<decimal>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SalesOrderCharges", x => x.Id);
                table.ForeignKey(
                    name: "FK_SalesOrderCharges_SalesOrders_SalesOrderId",
                    column: x => x.SalesOrderId,
                    principalTable: "SalesOrders",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Sales order lines keep a ProductName next to the ProductId, plus the list and sale
        // prices per unit, the VAT rate and a LineTotal, all as decimal TEXT. ProductId has no
        // foreign key.
        migrationBuilder.CreateTable(
            name: "SalesOrderItems",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                SalesOrderId = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductName = table.Column<string>(type: "TEXT", nullable: false),
                Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                SalePricePerUnit = table.Column<decimal>(type: "TEXT", nullable: false),
                ListPricePerUnit = table.Column<decimal>(type: "TEXT", nullable: false),
                VatRate = table.Column<decimal>(type: "TEXT", nullable: false),
                LineTotal = table.Column<decimal>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SalesOrderItems", x => x.Id);
                // Removing a sales order removes its lines here as well as its charges.
                table.ForeignKey(
                    name: "FK_SalesOrderItems_SalesOrders_SalesOrderId",
                    column: x => x.SalesOrderId,
                    principalTable: "SalesOrders",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Each child table's foreign key column gets an index, so fetching the rows of one order
        // or sales order need not scan the whole table.
        migrationBuilder.CreateIndex(
            name: "IX_OrderCharges_OrderId",
            table: "OrderCharges",
            column: "OrderId");

        migrationBuilder.CreateIndex(
            name: "IX_SalesOrderCharges_SalesOrderId",
            table: "SalesOrderCharges",
            column: "SalesOrderId");

        // A later migration that drops or renames any of these indexes must use these exact names.
        migrationBuilder.CreateIndex(
            name: "IX_SalesOrderItems_SalesOrderId",
            table: "SalesOrderItems",
            column: "SalesOrderId");
    }

    /// <summary>Drops the added tables, each item table before the table its rows point to.</summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // OrderCharges can go first because its principal table, Orders, stays in place.
        // SalesOrderItems and SalesOrderCharges are dropped before SalesOrders. The remaining
        // tables have no foreign keys, so their relative order does not matter, and SQLite drops
        // each table's indexes along with it.
        migrationBuilder.DropTable("OrderCharges");
        migrationBuilder.DropTable("SalesOrderItems");
        migrationBuilder.DropTable("SalesOrderCharges");
        migrationBuilder.DropTable("ProductCategories");
        migrationBuilder.DropTable("ShopperPayments");
        migrationBuilder.DropTable("Expenses");
        migrationBuilder.DropTable("SalesOrders");
        migrationBuilder.DropTable("Categories");
        migrationBuilder.DropTable("Shoppers");
        migrationBuilder.DropTable("ExpenseCategories");
    }
}
