/*
 * Steps run in a fixed order, so that everything tied to SalesDebitNoteId is gone before that
 * column is dropped.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

public partial class LinkedSalesDebitNotes : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // IF EXISTS lets the rollback run even when the trigger is already absent.
        migrationBuilder.Sql(
            "DROP TRIGGER IF EXISTS Protect_FiscalDocuments_DebitLink;",
            suppressTransaction: false);

        migrationBuilder.DropTable(name: "SalesDebitNotes");

        migrationBuilder.DropIndex(
            name: "IX_FiscalDocuments_SalesDebitNoteId",
            table: "FiscalDocuments");

        migrationBuilder.DropIndex(
            name: "IX_FiscalDocuments_SalesInvoiceId",
            table: "FiscalDocuments");

        // SQLite refuses DROP COLUMN on an indexed column, so both indexes are dropped first.
        migrationBuilder.Sql("ALTER TABLE FiscalDocuments DROP COLUMN SalesDebitNoteId;");

        // The filter makes SalesInvoiceId unique only among rows where SalesCreditNoteId and
        // ReplacesDocumentId are both null.
        migrationBuilder.CreateIndex(
            name: "IX_FiscalDocuments_SalesInvoiceId",
            table: "FiscalDocuments",
            column: "SalesInvoiceId",
            unique: true,
            filter: "\"SalesCreditNoteId\" IS NULL AND \"ReplacesDocumentId\" IS NULL");
    }
}
