/*
 * Reverses the optional financial-control migration by clearing the guards first, then dropping
 * six tables one at a time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class OptionalFinancialControls : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This runs before any DropTable call, so the guards are removed while their tables
            // still exist.
            RemoveGuards(migrationBuilder);
            migrationBuilder.DropTable(name: "AccountingPeriodEvents");
            migrationBuilder.DropTable(name: "BankReconciliationEvents");
            migrationBuilder.DropTable(name: "BankStatementLines");
            migrationBuilder.DropTable(name: "InvoiceDueTerms");
            migrationBuilder.DropTable(name: "SettlementAllocations");
            // BankStatements goes last, after BankStatementLines has already been dropped.
            migrationBuilder.DropTable(name: "BankStatements");
        }
    }
}
