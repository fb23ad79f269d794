/*
 * Adds a nullable supplier VAT column to purchase invoices plus a trigger aborting updates that
 * change it; Down drops both.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20261107010000_PurchaseVatEvidence")]
public partial class PurchaseVatEvidence : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            "SupplierVatSnapshot",
            "PurchaseInvoices",
            "TEXT",
            maxLength: 15,
            nullable: true);

        // IS treats two NULLs as equal, so rewriting the same value passes, while any other
        // change, including from NULL, aborts.
        migrationBuilder.Sql(
            "CREATE TRIGGER purchase_vat_evidence_immutable BEFORE UPDATE OF SupplierVatSnapshot ON PurchaseInvoices " +
            "WHEN NOT (NEW.SupplierVatSnapshot IS OLD.SupplierVatSnapshot) BEGIN " +
            "SELECT RAISE(ABORT,'Issued purchase VAT evidence is immutable'); END;");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The trigger goes first because SQLite refuses to drop a column a trigger references.
        migrationBuilder.Sql("DROP TRIGGER IF EXISTS purchase_vat_evidence_immutable;");
        migrationBuilder.Sql("ALTER TABLE PurchaseInvoices DROP COLUMN SupplierVatSnapshot;");
    }
}
