/*
 * Schema migration where Up adds four nullable columns, two on PurchaseInvoices and two on
 * PurchaseInvoiceLines, and Down drops the same four with one raw SQL statement per column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations;

// Adds the input-tax basis of a purchase document (whether entered prices
// include tax, and the VAT recovery percent) and, per line, the inventory
// cost and recoverable tax amounts. All four columns are added as nullable
// without a default.
[DbContext(typeof(PosDbContext))]
[Migration("20261024222812_PurchaseInputTaxBasis")]
public partial class PurchaseInputTaxBasis : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Stored as a SQLite INTEGER, and rows that already exist read NULL, which is distinct
        // from false.
        migrationBuilder.AddColumn<bool>(
            name: "InputPricesIncludeTax",
            table: "PurchaseInvoices",
            type: "INTEGER",
            nullable: true);

        // Decimal values go into TEXT columns, which keeps their exact digits instead of the
        // rounding a REAL column would apply.
        migrationBuilder.AddColumn<decimal>(
            name: "VatRecoveryPercent",
            table: "PurchaseInvoices",
            type: "TEXT",
            nullable: true);

        // Older invoice lines stay NULL here, so a SQL sum over lines skips them rather than
        // counting zero.
        migrationBuilder.AddColumn<decimal>(
            name: "InventoryCostAmount",
            table: "PurchaseInvoiceLines",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "RecoverableTaxAmount",
            table: "PurchaseInvoiceLines",
            type: "TEXT",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Symmetric rollback through raw DROP COLUMN statements.
        migrationBuilder.Sql("ALTER TABLE \"PurchaseInvoices\" DROP COLUMN \"InputPricesIncludeTax\";");
        migrationBuilder.Sql("ALTER TABLE \"PurchaseInvoices\" DROP COLUMN \"VatRecoveryPercent\";");
        // Dropping a column discards its stored values, so re-applying Up brings the column back
        // only as NULL.
        migrationBuilder.Sql("ALTER TABLE \"PurchaseInvoiceLines\" DROP COLUMN \"InventoryCostAmount\";");
        migrationBuilder.Sql("ALTER TABLE \"PurchaseInvoiceLines\" DROP COLUMN \"RecoverableTaxAmount\";");
    }
}
