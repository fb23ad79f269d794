/*
 * Reverses the finance setup migration without losing data: a guard query first aborts the
 * rollback if any of the three finance tables holds rows, and only then are the tables dropped.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Migrations;

public partial class FinanceSetupAndCardFees : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The guard inserts 1 when any table has rows, which breaks the CHECK(Value=0) constraint
        // and throws before any DropTable runs; an insert of 0 passes, and the scratch table is
        // dropped again.
        migrationBuilder.Sql(@"CREATE TABLE __FinanceSetupRollback(Value INTEGER CHECK(Value=0)); INSERT INTO __FinanceSetupRollback SELECT CASE WHEN EXISTS(SELECT 1 FROM OpeningBalancePostings) OR EXISTS(SELECT 1 FROM CardFeeCharges) OR EXISTS(SELECT 1 FROM ShiftOpeningCounts) THEN 1 ELSE 0 END; DROP TABLE __FinanceSetupRollback;", suppressTransaction: false);

        migrationBuilder.DropTable(
            name: "CardFeeCharges");

        migrationBuilder.DropTable(
            name: "OpeningBalancePostings");

        migrationBuilder.DropTable(
            name: "ShiftOpeningCounts");
    }
}
