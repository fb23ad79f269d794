/*
 * Adds refund movements to installment receivables. A row without a credit note is the invoice's
 * original receivable, and a row with one is a negative refund against the same invoice. Up adds
 * filtered unique indexes and an insert trigger. Down first checks that no refunds exist, then
 * restores one row per invoice.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261126225004_InstallmentRefundMovements")]
    public partial class InstallmentRefundMovements : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unfiltered index is dropped first because its name is reused below for a
            // filtered version, which lets refund rows share the invoice's InvoiceId.
            migrationBuilder.DropIndex(
                name: "IX_InstallmentReceivables_InvoiceId",
                table: "InstallmentReceivables");

            migrationBuilder.AddColumn<Guid>(
                name: "CreditNoteId",
                table: "InstallmentReceivables",
                type: "TEXT",
                nullable: true);

            // Each credit note can back at most one refund movement.
            migrationBuilder.CreateIndex(
                name: "IX_InstallmentReceivables_CreditNoteId",
                table: "InstallmentReceivables",
                column: "CreditNoteId",
                unique: true,
                filter: "CreditNoteId IS NOT NULL");

            // Only the original row stays unique per invoice, so an invoice holds one original
            // plus any number of refunds.
            migrationBuilder.CreateIndex(
                name: "IX_InstallmentReceivables_InvoiceId",
                table: "InstallmentReceivables",
                column: "InvoiceId",
                unique: true,
                filter: "CreditNoteId IS NULL");

            // Aborts the insert if an original row's Gross is zero or less, or a refund's Gross is
            // zero or more, or its credit note was issued for another invoice. A refund of -30
            // passes only when that note's SalesInvoiceId equals the row's InvoiceId. CAST makes
            // the sign test numeric.
            migrationBuilder.Sql("""
CREATE TRIGGER InstallmentReceivables_RequireValidMovement
BEFORE INSERT ON InstallmentReceivables
WHEN (NEW.CreditNoteId IS NULL AND CAST(NEW.Gross AS NUMERIC) <= 0)
  OR (NEW.CreditNoteId IS NOT NULL AND
    (CAST(NEW.Gross AS NUMERIC) >= 0 OR NOT EXISTS (
        SELECT 1 FROM SalesCreditNotes
        WHERE Id = NEW.CreditNoteId AND SalesInvoiceId = NEW.InvoiceId
    )))
BEGIN
    SELECT RAISE(ABORT, 'Invalid installment movement');
END;
""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any refund row makes the count nonzero, so the CHECK fails and the rollback aborts
            // before anything is dropped.
            migrationBuilder.Sql("""
CREATE TEMP TABLE InstallmentDowngradeGuard (IssuedRefunds INTEGER CHECK (IssuedRefunds = 0));
INSERT INTO InstallmentDowngradeGuard SELECT COUNT(*) FROM InstallmentReceivables WHERE CreditNoteId IS NOT NULL;
DROP TABLE InstallmentDowngradeGuard;
DROP TRIGGER InstallmentReceivables_RequireValidMovement;
""");
            migrationBuilder.DropIndex(
                name: "IX_InstallmentReceivables_CreditNoteId",
                table: "InstallmentReceivables");

            migrationBuilder.DropIndex(
                name: "IX_InstallmentReceivables_InvoiceId",
                table: "InstallmentReceivables");

            migrationBuilder.DropColumn(
                name: "CreditNoteId",
                table: "InstallmentReceivables");

            // Recreating this unfiltered unique index relies on the guard having left at most one
            // row per invoice.
            migrationBuilder.CreateIndex(
                name: "IX_InstallmentReceivables_InvoiceId",
                table: "InstallmentReceivables",
                column: "InvoiceId",
                unique: true);
        }
    }
}
