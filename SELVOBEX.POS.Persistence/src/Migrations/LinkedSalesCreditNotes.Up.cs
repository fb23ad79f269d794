/*
 * Up creates the sales credit note tables and links fiscal documents to a credit note; an
 * invoice then keeps one fiscal document apart from those of its credit notes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations;

public partial class LinkedSalesCreditNotes : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "SalesCreditNotes",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Number = table.Column<string>(type: "TEXT", nullable: false),
                CashShiftId = table.Column<Guid>(type: "TEXT", nullable: true),
                SourceDebitNoteId = table.Column<Guid>(type: "TEXT", nullable: true),
                SalesInvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                Reason = table.Column<string>(type: "TEXT", nullable: false),
                NetTotal = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                TaxTotal = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                GrandTotal = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                DueReduction = table.Column<decimal>(type: "TEXT", nullable: false),
                RefundTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                EarnedPointsReversed = table.Column<int>(type: "INTEGER", nullable: false),
                RedeemedPointsRestored = table.Column<int>(type: "INTEGER", nullable: false),
                RefundPaymentsJson = table.Column<string>(type: "TEXT", nullable: false),
                ReceiptJson = table.Column<string>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SalesCreditNotes", x => x.Id);
                table.ForeignKey(
                    name: "FK_SalesCreditNotes_SalesInvoices_SalesInvoiceId",
                    column: x => x.SalesInvoiceId,
                    principalTable: "SalesInvoices",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "SalesCreditNoteLines",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CreditNoteId = table.Column<Guid>(type: "TEXT", nullable: false),
                SourceLineId = table.Column<Guid>(type: "TEXT", nullable: false),
                Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                TaxAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                NetAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SalesCreditNoteLines", x => x.Id);
                table.ForeignKey(
                    name: "FK_SalesCreditNoteLines_SalesCreditNotes_CreditNoteId",
                    column: x => x.CreditNoteId,
                    principalTable: "SalesCreditNotes",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex(
            name: "IX_SalesCreditNotes_Number",
            table: "SalesCreditNotes",
            column: "Number",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_SalesCreditNotes_SalesInvoiceId",
            table: "SalesCreditNotes",
            column: "SalesInvoiceId");

        migrationBuilder.CreateIndex(
            name: "IX_SalesCreditNotes_SourceDebitNoteId",
            table: "SalesCreditNotes",
            column: "SourceDebitNoteId",
            unique: true,
            filter: "\"SourceDebitNoteId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_SalesCreditNoteLines_CreditNoteId",
            table: "SalesCreditNoteLines",
            column: "CreditNoteId");

        migrationBuilder.CreateIndex(
            name: "IX_SalesCreditNoteLines_SourceLineId",
            table: "SalesCreditNoteLines",
            column: "SourceLineId");

        migrationBuilder.AddColumn<Guid>(
            name: "SalesCreditNoteId",
            table: "FiscalDocuments",
            type: "TEXT", nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_FiscalDocuments_SalesCreditNoteId",
            table: "FiscalDocuments",
            column: "SalesCreditNoteId",
            unique: true,
            filter: "\"SalesCreditNoteId\" IS NOT NULL AND \"ReplacesDocumentId\" IS NULL");

        migrationBuilder.DropIndex(
            name: "IX_FiscalDocuments_SalesInvoiceId",
            table: "FiscalDocuments");

        migrationBuilder.CreateIndex(
            name: "IX_FiscalDocuments_SalesInvoiceId",
            table: "FiscalDocuments",
            column: "SalesInvoiceId",
            unique: true,
            filter: "\"SalesCreditNoteId\" IS NULL AND \"ReplacesDocumentId\" IS NULL");
    }

}
