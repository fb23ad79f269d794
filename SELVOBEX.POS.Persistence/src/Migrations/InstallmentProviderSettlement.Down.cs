/*
 * Rolls this migration back by dropping the four installment tables one after another, allocations
 * first and providers last.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

/// <inheritdoc />
public partial class InstallmentProviderSettlement : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each drop removes the table together with all its rows, so rolling back discards any
        // installment data stored in these tables.
        migrationBuilder.DropTable(
            name: "InstallmentAllocations");

        migrationBuilder.DropTable(
            name: "InstallmentReceivables");

        migrationBuilder.DropTable(
            name: "InstallmentSettlements");

        migrationBuilder.DropTable(
            name: "InstallmentProviders");
    }
}
