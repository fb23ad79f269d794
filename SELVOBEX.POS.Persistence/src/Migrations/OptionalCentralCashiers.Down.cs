/*
 * Undoes the central cashier schema only when it holds no data, checking this in SQL before any
 * drop runs so that a refused rollback leaves everything in place.
 */
namespace SELVOBEX.POS.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
public partial class OptionalCentralCashiers : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Any matching row makes the SELECT yield 1, which breaks the CHECK(Value=0) constraint
        // and fails the migration; with no rows nothing is inserted and the scratch table is
        // dropped again.
        migrationBuilder.Sql(
            "CREATE TABLE Central_DowngradeGuard (Value INTEGER NOT NULL CHECK(Value=0));\r\n" +
            "INSERT INTO Central_DowngradeGuard SELECT 1 WHERE EXISTS(SELECT 1 FROM CashierOperations) OR EXISTS(SELECT 1 FROM OperationOrigins) OR EXISTS(SELECT 1 FROM CashierTerminals) OR EXISTS(SELECT 1 FROM Users WHERE WarehouseId IS NOT NULL);\r\n" +
            "DROP TABLE Central_DowngradeGuard;\r\n" +
            "DROP TRIGGER IF EXISTS Protect_OperationOrigins_Update;\r\n" +
            "DROP TRIGGER IF EXISTS Protect_OperationOrigins_Delete;\r\n" +
            "DROP TRIGGER IF EXISTS Protect_CashierOperations_Update;\r\n" +
            "DROP TRIGGER IF EXISTS Protect_CashierOperations_Delete;");
        // The foreign key is removed first so the index and WarehouseId column it relies on can be
        // dropped afterwards.
        migrationBuilder.DropForeignKey(name: "FK_Users_Warehouses_WarehouseId", table: "Users");
        migrationBuilder.DropTable(name: "CashierOperations");
        migrationBuilder.DropTable(name: "CashierTerminals");
        migrationBuilder.DropTable(name: "OperationOrigins");
        migrationBuilder.DropTable(name: "BusinessBranches");
        migrationBuilder.DropIndex(name: "IX_Users_WarehouseId", table: "Users");
        migrationBuilder.DropColumn(name: "WarehouseId", table: "Users");
    }
}
