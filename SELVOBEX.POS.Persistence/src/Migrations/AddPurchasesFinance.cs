/*
 * Undoes a schema migration by dropping six tables, one DropTable call each, in the listed order;
 * no Up method is shown here.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddPurchasesFinance : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "AccountEntries");
            migrationBuilder.DropTable(name: "AccountTransfers");
            migrationBuilder.DropTable(name: "PurchaseInvoiceLines");
            migrationBuilder.DropTable(name: "Vouchers");
            // Keep this after PurchaseInvoiceLines; dropping it first would remove a table the
            // invoice lines may still reference.
            migrationBuilder.DropTable(name: "PurchaseInvoices");
            migrationBuilder.DropTable(name: "FinancialAccounts");
        }
    }
}
