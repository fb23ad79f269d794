/*
 * Reverts the repair technician and parts schema change. It drops the two added tables, then the
 * three RepairOrders indexes, then the added RepairOrders columns. The index drops must come
 * before the column drops because each index covers a column removed later.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <summary>
    /// Adds the assigned technician (<c>RepairTechnicians</c>) and the per-part breakdown
    /// (<c>RepairOrderParts</c>) of a repair order, plus the labour and commission split,
    /// the sales-invoice link, the warranty window, and the rework link.
    /// </summary>
    public partial class RepairTechniciansAndParts : Migration
    {
        /// <summary>
        /// Reverting is destructive: every row in the dropped tables and every value in the dropped
        /// columns is discarded, not copied anywhere.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a whole table also removes its own indexes, so these two tables need no
            // separate DropIndex calls.
            migrationBuilder.DropTable(
                name: "RepairOrderParts");

            migrationBuilder.DropTable(
                name: "RepairTechnicians");

            // SQLite refuses to drop a column that an index still uses, so these indexes are
            // removed before ReworkOfId, SalesInvoiceId and TechnicianId.
            migrationBuilder.DropIndex(
                name: "IX_RepairOrders_ReworkOfId",
                table: "RepairOrders");

            migrationBuilder.DropIndex(
                name: "IX_RepairOrders_SalesInvoiceId",
                table: "RepairOrders");

            // ClosedAtUtc stays on RepairOrders; only this composite index and the TechnicianId
            // column are removed.
            migrationBuilder.DropIndex(
                name: "IX_RepairOrders_TechnicianId_ClosedAtUtc",
                table: "RepairOrders");

            migrationBuilder.DropColumn(
                name: "CommissionBase",
                table: "RepairOrders");

            migrationBuilder.DropColumn(
                name: "CommissionCancelReason",
                table: "RepairOrders");

            migrationBuilder.DropColumn(
                name: "CommissionCancelledAtUtc",
                table: "RepairOrders");

            migrationBuilder.DropColumn(
                name: "CommissionCancelledById",
                table: "RepairOrders");

            migrationBuilder.DropColumn(
                name: "CommissionPercent",
                table: "RepairOrders");

            migrationBuilder.DropColumn(
                name: "LabourAmount",
                table: "RepairOrders");

            migrationBuilder.DropColumn(
                name: "ReworkOfId",
                table: "RepairOrders");

            migrationBuilder.DropColumn(
                name: "SalesInvoiceId",
                table: "RepairOrders");

            migrationBuilder.DropColumn(
                name: "TechnicianId",
                table: "RepairOrders");

            migrationBuilder.DropColumn(
                name: "WarrantyDays",
                table: "RepairOrders");

            migrationBuilder.DropColumn(
                name: "WarrantyUntilUtc",
                table: "RepairOrders");
        }
    }
}
