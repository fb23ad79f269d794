/*
 * Down runs a raw SQL guard first, so the table drops that follow happen only when the fee invoice
 * table is empty.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InstallmentFeeInvoiceDocuments : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The row count goes into a table whose CHECK demands zero, so any count above zero
            // (for example 3) makes the insert fail and stops the downgrade before the trigger is
            // dropped.
            migrationBuilder.Sql("""
                CREATE TEMP TABLE LinkedFeeInvoiceDowngradeGuard (Count INTEGER CHECK (Count=0));
                INSERT INTO LinkedFeeInvoiceDowngradeGuard SELECT COUNT(*) FROM InstallmentFeeInvoices;
                DROP TABLE LinkedFeeInvoiceDowngradeGuard;
                DROP TRIGGER Protect_InstallmentSettlements_DuplicateFeeInvoice;
                """);

            migrationBuilder.DropTable(
                name: "InstallmentFeeInvoiceLinks");

            migrationBuilder.DropTable(
                name: "InstallmentFeeInvoices");
        }
    }
}
