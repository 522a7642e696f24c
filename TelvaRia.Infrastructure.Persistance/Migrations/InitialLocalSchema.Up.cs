/*
 * Builds the terminal's local SQLite schema in one pass when Entity Framework Core applies this
 * migration. Each CreateTable call lists its columns with store types and a single Guid primary
 * key. Guid, string, decimal and DateTime values go into TEXT columns, and int, long and bool
 * values into INTEGER columns. Only the two item tables carry foreign keys, each cascading from
 * its header table, and only they get extra indexes, created after all tables exist. Every other
 * Id column (branch, terminal, session, user, product and so on) is a plain value the database
 * does not check.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TelvaRia.Infrastructure.Persistance.Migrations;

/// <inheritdoc />
public partial class InitialLocalSchema : Migration
{
    /// <summary>
    /// Creates the twelve tables of the first local schema, each item table after the table its
    /// rows point to.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Branch rows keep BusinessUnitId as a bare Guid with no foreign key, so a branch can be
        // inserted before or without its business unit. The SettingsOverride_ columns hold one
        // owned value flattened into this table, and all of them are nullable, so any single
        // setting can be left unset.
        migrationBuilder.CreateTable(
            name: "Branches",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                BusinessUnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Location = table.Column<string>(type: "TEXT", nullable: true),
                SettingsOverride_OfflineLimitHours = table.Column<int>(type: "INTEGER", nullable: true),
                SettingsOverride_DefaultVatRate = table.Column<decimal>(type: "TEXT", nullable: true),
                SettingsOverride_MtnMomoEnabled = table.Column<bool>(type: "INTEGER", nullable: true),
                SettingsOverride_AirtelMoneyEnabled = table.Column<bool>(type: "INTEGER", nullable: true),
                SettingsOverride_CreditSalesEnabled = table.Column<bool>(type: "INTEGER", nullable: true),
                SettingsOverride_AllowCashierDiscounts = table.Column<bool>(type: "INTEGER", nullable: true),
                SettingsOverride_AllowCashierCredit = table.Column<bool>(type: "INTEGER", nullable: true),
                SettingsOverride_ReceiptFooterText = table.Column<string>(type: "TEXT", nullable: true),
                SettingsOverride_LogoPath = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // The key is a caller-supplied Guid with no database default, so every insert must
                // carry its own Id.
                table.PrimaryKey("PK_Branches", x => x.Id);
            });

        // Business units have the same override columns as Branches, with the same nullability.
        // CustomerId is unchecked, like BusinessUnitId on Branches. Type is an INTEGER with no
        // check constraint, so any int value is stored.
        migrationBuilder.CreateTable(
            name: "BusinessUnits",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CustomerId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Type = table.Column<int>(type: "INTEGER", nullable: false),
                SettingsOverride_OfflineLimitHours = table.Column<int>(type: "INTEGER", nullable: true),
                SettingsOverride_DefaultVatRate = table.Column<decimal>(type: "TEXT", nullable: true),
                SettingsOverride_MtnMomoEnabled = table.Column<bool>(type: "INTEGER", nullable: true),
                SettingsOverride_AirtelMoneyEnabled = table.Column<bool>(type: "INTEGER", nullable: true),
                SettingsOverride_CreditSalesEnabled = table.Column<bool>(type: "INTEGER", nullable: true),
                SettingsOverride_AllowCashierDiscounts = table.Column<bool>(type: "INTEGER", nullable: true),
                SettingsOverride_AllowCashierCredit = table.Column<bool>(type: "INTEGER", nullable: true),
                SettingsOverride_ReceiptFooterText = table.Column<string>(type: "TEXT", nullable: true),
                SettingsOverride_LogoPath = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // As in every table here, the primary key is the only constraint, so nothing
                // checks CustomerId against Customers.
                table.PrimaryKey("PK_BusinessUnits", x => x.Id);
            });

        // Customer rows carry the full settings set. Unlike the override columns on Branches and
        // BusinessUnits, every Settings_ column except the footer text and logo path is NOT NULL,
        // so inserting a customer needs a value for each number and flag.
        migrationBuilder.CreateTable(
            name: "Customers",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Settings_OfflineLimitHours = table.Column<int>(type: "INTEGER", nullable: false),
                Settings_DefaultVatRate = table.Column<decimal>(type: "TEXT", nullable: false),
                Settings_MtnMomoEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                Settings_AirtelMoneyEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                Settings_CreditSalesEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                Settings_AllowCashierDiscounts = table.Column<bool>(type: "INTEGER", nullable: false),
                Settings_AllowCashierCredit = table.Column<bool>(type: "INTEGER", nullable: false),
                Settings_ReceiptFooterText = table.Column<string>(type: "TEXT", nullable: true),
                Settings_LogoPath = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Customers", x => x.Id);
            });

        // An order stores its totals as separate amounts, and nothing in the schema ties
        // GrandTotal to SubtotalAmount, VatAmount, DiscountAmount and ChargesAmount, so the code
        // that writes them must keep them consistent. Decimal amounts go into TEXT, which keeps
        // their exact digits instead of rounding them to a floating value. The trailing columns
        // from SyncedAt to PushedByTerminalId recur on Products, Sessions, StockMovements and
        // StockTransfers, and only SyncAttempts among them is required.
        migrationBuilder.CreateTable(
            name: "Orders",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                CashierId = table.Column<Guid>(type: "TEXT", nullable: false),
                ReceiptSequence = table.Column<int>(type: "INTEGER", nullable: false),
                ReceiptNumber = table.Column<string>(type: "TEXT", nullable: false),
                TransactionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                SubtotalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                VatAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                ChargesAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                GrandTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                ModeOfPayment = table.Column<int>(type: "INTEGER", nullable: false),
                MobileMoneyReference = table.Column<string>(type: "TEXT", nullable: true),
                MobileMoneyPhone = table.Column<string>(type: "TEXT", nullable: true),
                CustomerName = table.Column<string>(type: "TEXT", nullable: true),
                CustomerPhone = table.Column<string>(type: "TEXT", nullable: true),
                ShopperId = table.Column<Guid>(type: "TEXT", nullable: true),
                AmountPaidNow = table.Column<decimal>(type: "TEXT", nullable: false),
                SplitTenderMode = table.Column<int>(type: "INTEGER", nullable: true),
                IsVoided = table.Column<bool>(type: "INTEGER", nullable: false),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastSyncError = table.Column<string>(type: "TEXT", nullable: true),
                CloudReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                PushedByTerminalId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // ReceiptNumber and ReceiptSequence get no unique index or constraint, so this
                // table accepts duplicate receipt numbers and any uniqueness has to be enforced in
                // code.
                table.PrimaryKey("PK_Orders", x => x.Id);
            });

        // Products are scoped by BusinessUnitId, not by branch. Barcode is NOT NULL but neither
        // indexed nor unique, so two products may share one. Seq is a 64-bit INTEGER with no
        // default or autoincrement, so its value must come from the code that writes the row.
        migrationBuilder.CreateTable(
            name: "Products",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                BusinessUnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Barcode = table.Column<string>(type: "TEXT", nullable: false),
                UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                CostPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                UnitOfMeasure = table.Column<string>(type: "TEXT", nullable: false),
                ReorderLevel = table.Column<decimal>(type: "TEXT", nullable: false),
                IsVatExempt = table.Column<bool>(type: "INTEGER", nullable: false),
                ExtendedPropertiesJson = table.Column<string>(type: "TEXT", nullable: false),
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
                // ExtendedPropertiesJson is NOT NULL, so a product with no extra properties still
                // needs a non-null string. IsDeleted and LastModified are plain columns that the
                // schema itself never acts on.
                table.PrimaryKey("PK_Products", x => x.Id);
            });

        // LoginAt and OpeningFloat are required while LogoutAt and ClosingFloat are nullable, so a
        // session row can exist with only its opening values set.
        migrationBuilder.CreateTable(
            name: "Sessions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                LoginAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                LogoutAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                OpeningFloat = table.Column<decimal>(type: "TEXT", nullable: false),
                ClosingFloat = table.Column<decimal>(type: "TEXT", nullable: true),
                ShiftNote = table.Column<string>(type: "TEXT", nullable: true),
                HandedOverToUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastSyncError = table.Column<string>(type: "TEXT", nullable: true),
                CloudReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                PushedByTerminalId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // UserId, TerminalId and HandedOverToUserId refer to other rows by value only;
                // none of them is checked against another table.
                table.PrimaryKey("PK_Sessions", x => x.Id);
            });

        // This table has no quantity-on-hand column, so a stock level has to be derived from the
        // QuantityDelta rows. For example, summing +10, -3 and -2 for one product at one branch
        // gives 5.
        migrationBuilder.CreateTable(
            name: "StockMovements",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                QuantityDelta = table.Column<decimal>(type: "TEXT", nullable: false),
                MovementType = table.Column<int>(type: "INTEGER", nullable: false),
                OrderId = table.Column<Guid>(type: "TEXT", nullable: true),
                OccurredAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastSyncError = table.Column<string>(type: "TEXT", nullable: true),
                CloudReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                PushedByTerminalId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // OrderId is nullable and, unlike OrderItems.OrderId, has no foreign key. Deleting
                // an order therefore leaves its movements in place, and a movement may name an
                // order that is not stored.
                table.PrimaryKey("PK_StockMovements", x => x.Id);
            });

        // A transfer header names its source and destination branches by plain Guid. Its lines
        // live in StockTransferItems, which is created later because its foreign key points here.
        // Seq is the same required 64-bit number as on Products and Users.
        migrationBuilder.CreateTable(
            name: "StockTransfers",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                FromBranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                ToBranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                Status = table.Column<int>(type: "INTEGER", nullable: false),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastSyncError = table.Column<string>(type: "TEXT", nullable: true),
                CloudReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                PushedByTerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                Seq = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_StockTransfers", x => x.Id);
            });

        // Terminals hold two parallel groups of receipt and layout settings, Settings_ and
        // ObservedSettings_, with identical columns. Every column of both groups is nullable, so
        // either group may be wholly absent, and ObservedSettingsAt is kept outside both groups.
        migrationBuilder.CreateTable(
            name: "Terminals",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                TerminalNumber = table.Column<int>(type: "INTEGER", nullable: false),
                Label = table.Column<string>(type: "TEXT", nullable: false),
                SyncTarget = table.Column<int>(type: "INTEGER", nullable: false),
                BranchServiceUrl = table.Column<string>(type: "TEXT", nullable: true),
                SetupCodeHash = table.Column<string>(type: "TEXT", nullable: true),
                SetupCodeExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                ProvisionedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                ProvisionedMachineId = table.Column<string>(type: "TEXT", nullable: true),
                IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                LastModified = table.Column<DateTime>(type: "TEXT", nullable: false),
                Settings_AutoPrintReceipt = table.Column<bool>(type: "INTEGER", nullable: true),
                Settings_ReceiptPaperWidth = table.Column<string>(type: "TEXT", nullable: true),
                Settings_ReceiptPrinterName = table.Column<string>(type: "TEXT", nullable: true),
                Settings_ReceiptHeaderNote = table.Column<string>(type: "TEXT", nullable: true),
                Settings_ReceiptFooterTextOverride = table.Column<string>(type: "TEXT", nullable: true),
                Settings_ReceiptLineStyle = table.Column<string>(type: "TEXT", nullable: true),
                Settings_ShowReceiptBarcode = table.Column<bool>(type: "INTEGER", nullable: true),
                Settings_ShowCashierName = table.Column<bool>(type: "INTEGER", nullable: true),
                Settings_ShowTaxBreakdown = table.Column<bool>(type: "INTEGER", nullable: true),
                Settings_LayoutOverride = table.Column<string>(type: "TEXT", nullable: true),
                ObservedSettings_AutoPrintReceipt = table.Column<bool>(type: "INTEGER", nullable: true),
                ObservedSettings_ReceiptPaperWidth = table.Column<string>(type: "TEXT", nullable: true),
                ObservedSettings_ReceiptPrinterName = table.Column<string>(type: "TEXT", nullable: true),
                ObservedSettings_ReceiptHeaderNote = table.Column<string>(type: "TEXT", nullable: true),
                ObservedSettings_ReceiptFooterTextOverride = table.Column<string>(type: "TEXT", nullable: true),
                ObservedSettings_ReceiptLineStyle = table.Column<string>(type: "TEXT", nullable: true),
                ObservedSettings_ShowReceiptBarcode = table.Column<bool>(type: "INTEGER", nullable: true),
                ObservedSettings_ShowCashierName = table.Column<bool>(type: "INTEGER", nullable: true),
                ObservedSettings_ShowTaxBreakdown = table.Column<bool>(type: "INTEGER", nullable: true),
                ObservedSettings_LayoutOverride = table.Column<string>(type: "TEXT", nullable: true),
                ObservedSettingsAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // Terminals have SyncedAt but none of SyncAttempts, LastSyncError, CloudReceivedAt
                // or PushedByTerminalId, and neither TerminalNumber nor ProvisionedMachineId is
                // unique.
                table.PrimaryKey("PK_Terminals", x => x.Id);
            });

        // BusinessUnitId is optional, so a user can be stored with no unit at all. PinHash is
        // optional too, and Role is an INTEGER with no check constraint.
        migrationBuilder.CreateTable(
            name: "Users",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                FullName = table.Column<string>(type: "TEXT", nullable: false),
                Role = table.Column<int>(type: "INTEGER", nullable: false),
                PinHash = table.Column<string>(type: "TEXT", nullable: true),
                IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                BusinessUnitId = table.Column<Guid>(type: "TEXT", nullable: true),
                Seq = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // Users keep no sync bookkeeping columns; Seq is the only one, and it must be
                // supplied on every insert.
                table.PrimaryKey("PK_Users", x => x.Id);
            });

        // Each line stores SalePricePerUnit, ListPricePerUnit and VatRate itself rather than
        // reading them from Products, so a later change to a product's UnitPrice leaves existing
        // lines unchanged. Nothing computes ItemLineTotal from QuantitySold and SalePricePerUnit;
        // a line of 3 at 1500 holds 4500 only because the writer stored it.
        migrationBuilder.CreateTable(
            name: "OrderItems",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                OrderId = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                QuantitySold = table.Column<decimal>(type: "TEXT", nullable: false),
                SalePricePerUnit = table.Column<decimal>(type: "TEXT", nullable: false),
                ListPricePerUnit = table.Column<decimal>(type: "TEXT", nullable: false),
                VatRate = table.Column<decimal>(type: "TEXT", nullable: false),
                ItemLineTotal = table.Column<decimal>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_OrderItems", x => x.Id);
                // Removing an Orders row also removes its OrderItems rows. This table must be
                // created after Orders because the constraint names Orders as principal. ProductId
                // has no such key.
                table.ForeignKey(
                    name: "FK_OrderItems_Orders_OrderId",
                    column: x => x.OrderId,
                    principalTable: "Orders",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Transfer lines hold a Quantity per ProductId under one StockTransferId, and ProductId is
        // not checked against Products.
        migrationBuilder.CreateTable(
            name: "StockTransferItems",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                StockTransferId = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                Quantity = table.Column<decimal>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_StockTransferItems", x => x.Id);
                // Deleting a StockTransfers row removes all its lines through this cascade. The
                // same ordering rule as for OrderItems applies, so this table follows
                // StockTransfers.
                table.ForeignKey(
                    name: "FK_StockTransferItems_StockTransfers_StockTransferId",
                    column: x => x.StockTransferId,
                    principalTable: "StockTransfers",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // SQLite does not index a foreign-key column by itself. This index lets both loading one
        // order's items and the cascade from Orders find the child rows without scanning the whole
        // table. It is not unique, since an order has many lines.
        migrationBuilder.CreateIndex(
            name: "IX_OrderItems_OrderId",
            table: "OrderItems",
            column: "OrderId");

        // Serves transfer lines the same way. Both indexes come last because an index needs its
        // table to exist.
        migrationBuilder.CreateIndex(
            name: "IX_StockTransferItems_StockTransferId",
            table: "StockTransferItems",
            column: "StockTransferId");
        
    }
}
