/*
 * Up creates the technician list and repair parts tables and adds the labour, commission,
 * warranty, technician, rework and invoice columns to repair orders.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261111090000_RepairTechniciansAndParts")]
public partial class RepairTechniciansAndParts : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "RepairTechnicians",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                CommissionPercent = table.Column<decimal>(type: "TEXT", precision: 9, scale: 4, nullable: false),
                IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RepairTechnicians", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "RepairOrderParts",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                RepairOrderId = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                ProductName = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                UnitPrice = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RepairOrderParts", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_RepairTechnicians_UserId",
            table: "RepairTechnicians",
            column: "UserId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_RepairOrderParts_RepairOrderId",
            table: "RepairOrderParts",
            column: "RepairOrderId");

        migrationBuilder.AddColumn<string>(
            name: "CommissionBase",
            table: "RepairOrders",
            type: "TEXT", maxLength: 12, nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "CommissionCancelReason",
            table: "RepairOrders",
            type: "TEXT", maxLength: 500, nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "CommissionCancelledAtUtc",
            table: "RepairOrders",
            type: "TEXT", nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "CommissionCancelledById",
            table: "RepairOrders",
            type: "TEXT", nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "CommissionPercent",
            table: "RepairOrders",
            type: "TEXT", precision: 9, scale: 4, nullable: false, defaultValue: 0m);

        migrationBuilder.AddColumn<decimal>(
            name: "LabourAmount",
            table: "RepairOrders",
            type: "TEXT", precision: 18, scale: 4, nullable: false, defaultValue: 0m);

        migrationBuilder.AddColumn<Guid>(
            name: "ReworkOfId",
            table: "RepairOrders",
            type: "TEXT", nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "SalesInvoiceId",
            table: "RepairOrders",
            type: "TEXT", nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "TechnicianId",
            table: "RepairOrders",
            type: "TEXT", nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "WarrantyDays",
            table: "RepairOrders",
            type: "INTEGER", nullable: false, defaultValue: 0);

        migrationBuilder.AddColumn<DateTime>(
            name: "WarrantyUntilUtc",
            table: "RepairOrders",
            type: "TEXT", nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_RepairOrders_ReworkOfId",
            table: "RepairOrders",
            column: "ReworkOfId");

        migrationBuilder.CreateIndex(
            name: "IX_RepairOrders_SalesInvoiceId",
            table: "RepairOrders",
            column: "SalesInvoiceId");

        migrationBuilder.CreateIndex(
            name: "IX_RepairOrders_TechnicianId_ClosedAtUtc",
            table: "RepairOrders",
            columns: new[] { "TechnicianId", "ClosedAtUtc" });
    }

}
