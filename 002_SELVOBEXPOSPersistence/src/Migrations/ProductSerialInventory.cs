/*
 * Reverses the serial-tracking schema change: it drops both serial tables, then removes the
 * invoice-line serial columns and the product flag with raw SQLite statements.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    public partial class ProductSerialInventory : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("ProductSerialEvents", null);
            migrationBuilder.DropTable("ProductSerials", null);
            // With suppressTransaction false, each ALTER TABLE runs inside the migration
            // transaction, so a failed drop rolls back the whole Down step.
            migrationBuilder.Sql("ALTER TABLE \"SalesInvoiceLines\" DROP COLUMN \"SerialNumbersJson\";", suppressTransaction: false);
            migrationBuilder.Sql("ALTER TABLE \"PurchaseInvoiceLines\" DROP COLUMN \"SerialNumbersJson\";", suppressTransaction: false);
            migrationBuilder.Sql("ALTER TABLE \"Products\" DROP COLUMN \"TracksSerialNumbers\";", suppressTransaction: false);
        }
    }
}
