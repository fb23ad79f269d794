/*
 * Reverts the warehouse storage schema by dropping its five tables, finishing with Warehouses.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class WarehouseStorage : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "WarehouseBalances");

            migrationBuilder.DropTable(
                name: "WarehouseMovements");

            migrationBuilder.DropTable(
                name: "WarehouseTransferLines");

            // WarehouseTransfers goes only after WarehouseTransferLines, so any line referencing a
            // transfer is already gone.
            migrationBuilder.DropTable(
                name: "WarehouseTransfers");

            // Dropped last, after every other table this step removes.
            migrationBuilder.DropTable(
                name: "Warehouses");
        }
    }
}
