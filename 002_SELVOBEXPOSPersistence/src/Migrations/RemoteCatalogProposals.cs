/*
 * Reverting the migration removes the RemoteCatalogRequests table, but only after a guard
 * statement passes.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

/// <inheritdoc />
public partial class RemoteCatalogProposals : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // A stored request makes the inserted value 1, which violates CHECK(Value=0) and aborts
        // the rollback; an empty table inserts 0, which passes, and the scratch table is dropped.
        migrationBuilder.Sql(
            "CREATE TABLE __RemoteCatalogRollback(Value INTEGER CHECK(Value=0)); " +
            "INSERT INTO __RemoteCatalogRollback SELECT CASE WHEN EXISTS(SELECT 1 FROM RemoteCatalogRequests) THEN 1 ELSE 0 END; " +
            "DROP TABLE __RemoteCatalogRollback;",
            suppressTransaction: false);
        // This step is reached only after the guard passes.
        migrationBuilder.DropTable(
            name: "RemoteCatalogRequests");
    }
}
