/*
 * Undoes the warranty and repair schema step in Down by dropping its five tables in a fixed order.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace SELVOBEX.POS.Persistence.Migrations;

public partial class WarrantyAndRepairs : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each drop also deletes every stored row, so rolling back this step loses all warranty
        // and repair data.
        migrationBuilder.DropTable(
            name: "ProductWarrantyOptions");

        migrationBuilder.DropTable(
            name: "RepairOrderEvents");

        migrationBuilder.DropTable(
            name: "RepairOrders");

        migrationBuilder.DropTable(
            name: "WarrantyGrants");

        migrationBuilder.DropTable(
            name: "WarrantyTemplates");
    }
}
