/*
 * Reverts the schema that LocalDbContext uses by dropping twelve tables, one DropTable call each,
 * in the order Down lists them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using TelvaRia.Infrastructure.Persistance;

#nullable disable

namespace TelvaRia.Infrastructure.Persistance.Migrations
{
    [DbContext(typeof(LocalDbContext))]
    [Migration("20250101000000_InitialLocalSchema")]
    public partial class InitialLocalSchema : Migration
    {
        /// <summary>
        /// Rolling back through this migration deletes every row in these tables along with the
        /// tables themselves.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("Branches");
            migrationBuilder.DropTable("BusinessUnits");
            migrationBuilder.DropTable("Customers");
            migrationBuilder.DropTable("OrderItems");
            migrationBuilder.DropTable("Products");
            migrationBuilder.DropTable("Sessions");
            migrationBuilder.DropTable("StockMovements");
            migrationBuilder.DropTable("StockTransferItems");
            migrationBuilder.DropTable("Terminals");
            migrationBuilder.DropTable("Users");
            // Orders and StockTransfers are dropped after OrderItems and StockTransferItems, so if
            // the item tables hold foreign keys to them, those references are already gone.
            migrationBuilder.DropTable("Orders");
            migrationBuilder.DropTable("StockTransfers");
        }
    }
}
