/*
 * Up creates the append-only sales debit note table, links fiscal documents to a debit note and
 * narrows the one-document-per-invoice index to documents of the invoice itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SELVOBEX.POS.Persistence;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261016003019_LinkedSalesDebitNotes")]
public partial class LinkedSalesDebitNotes : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "SalesDebitNotes",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Number = table.Column<string>(type: "TEXT", nullable: false),
                SalesInvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                CashShiftId = table.Column<Guid>(type: "TEXT", nullable: true),
                Reason = table.Column<string>(type: "TEXT", nullable: false),
                RequestHash = table.Column<string>(type: "TEXT", nullable: false),
                AdjustmentsJson = table.Column<string>(type: "TEXT", nullable: false),
                NetTotal = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                TaxTotal = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                GrandTotal = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                PaidTotal = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                DueTotal = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                PaymentsJson = table.Column<string>(type: "TEXT", nullable: false),
                ReceiptJson = table.Column<string>(type: "TEXT", nullable: false),
                ReceiptSha256 = table.Column<string>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SalesDebitNotes", x => x.Id);
                table.ForeignKey(
                    name: "FK_SalesDebitNotes_SalesInvoices_SalesInvoiceId",
                    column: x => x.SalesInvoiceId,
                    principalTable: "SalesInvoices",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex(
            name: "IX_SalesDebitNotes_Number",
            table: "SalesDebitNotes",
            column: "Number",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_SalesDebitNotes_SalesInvoiceId",
            table: "SalesDebitNotes",
            column: "SalesInvoiceId");

        migrationBuilder.AddColumn<Guid>(
            name: "SalesDebitNoteId",
            table: "FiscalDocuments",
            type: "TEXT", nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_FiscalDocuments_SalesDebitNoteId",
            table: "FiscalDocuments",
            column: "SalesDebitNoteId",
            unique: true,
            filter: "\"SalesDebitNoteId\" IS NOT NULL AND \"ReplacesDocumentId\" IS NULL");

        migrationBuilder.DropIndex(
            name: "IX_FiscalDocuments_SalesInvoiceId",
            table: "FiscalDocuments");

        migrationBuilder.CreateIndex(
            name: "IX_FiscalDocuments_SalesInvoiceId",
            table: "FiscalDocuments",
            column: "SalesInvoiceId",
            unique: true,
            filter: "\"SalesCreditNoteId\" IS NULL AND \"SalesDebitNoteId\" IS NULL AND \"ReplacesDocumentId\" IS NULL");

        // Issued debit notes are append-only, and a fiscal document keeps the debit note it
        // was issued for.
        migrationBuilder.Sql("CREATE TRIGGER Protect_SalesDebitNotes_UPDATE BEFORE UPDATE ON SalesDebitNotes BEGIN SELECT RAISE(ABORT, 'Issued debit notes are immutable'); END;");
        migrationBuilder.Sql("CREATE TRIGGER Protect_SalesDebitNotes_DELETE BEFORE DELETE ON SalesDebitNotes BEGIN SELECT RAISE(ABORT, 'Issued debit notes are immutable'); END;");
        migrationBuilder.Sql("CREATE TRIGGER Protect_FiscalDocuments_DebitLink BEFORE UPDATE OF SalesDebitNoteId ON FiscalDocuments WHEN OLD.SalesDebitNoteId IS NOT NEW.SalesDebitNoteId BEGIN SELECT RAISE(ABORT, 'Fiscal debit note link is immutable'); END;");
    }
}
