using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations;

public partial class MovingWeightedAverageCosts : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
                CREATE TABLE __CostRollbackGuard (
                    Value INTEGER NOT NULL CONSTRAINT CK_PreserveInventoryCostHistory CHECK (Value = 0)
                );
                INSERT INTO __CostRollbackGuard
                SELECT CASE WHEN EXISTS (SELECT 1 FROM InventoryCostEvents) THEN 1 ELSE 0 END;
                DROP TABLE __CostRollbackGuard;
                """);
        migrationBuilder.DropTable(name: "InventoryCostEvents");
    }
}
