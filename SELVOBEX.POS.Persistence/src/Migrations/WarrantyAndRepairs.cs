/*
 * Undoes the warranty and repair schema step in Down by dropping its five tables in a fixed order.
 * Up creates the five tables.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace SELVOBEX.POS.Persistence.Migrations;

public partial class WarrantyAndRepairs : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "WarrantyTemplates",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                NameEn = table.Column<string>(type: "TEXT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", nullable: false),
                Provider = table.Column<string>(type: "TEXT", nullable: true),
                Months = table.Column<int>(type: "INTEGER", nullable: false),
                Start = table.Column<int>(type: "INTEGER", nullable: false),
                ClaimMethod = table.Column<string>(type: "TEXT", nullable: true),
                Terms = table.Column<string>(type: "TEXT", nullable: true),
                ShowOnInvoice = table.Column<bool>(type: "INTEGER", nullable: false),
                IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WarrantyTemplates", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "ProductWarrantyOptions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                TemplateId = table.Column<Guid>(type: "TEXT", nullable: false),
                IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ProductWarrantyOptions", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "WarrantyGrants",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                SalesInvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                SaleLineId = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                SerialNumber = table.Column<string>(type: "TEXT", nullable: false),
                TemplateId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                NameEn = table.Column<string>(type: "TEXT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", nullable: false),
                Provider = table.Column<string>(type: "TEXT", nullable: false),
                Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                Months = table.Column<int>(type: "INTEGER", nullable: false),
                Start = table.Column<int>(type: "INTEGER", nullable: false),
                StartsOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                EndsOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                ClaimMethod = table.Column<string>(type: "TEXT", nullable: false),
                Terms = table.Column<string>(type: "TEXT", nullable: false),
                ShowOnInvoice = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WarrantyGrants", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "RepairOrders",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Number = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                CustomerId = table.Column<Guid>(type: "TEXT", nullable: true),
                CustomerName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Phone = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                Device = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SerialNumber = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                Problem = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                Accessories = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                Condition = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                EstimatedCost = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                Technician = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                Diagnosis = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                ReadyAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                ClosedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                SalesInvoiceNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RepairOrders", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "RepairOrderEvents",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                RepairOrderId = table.Column<Guid>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                Note = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RepairOrderEvents", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_RepairOrders_Number",
            table: "RepairOrders",
            column: "Number",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_RepairOrders_Phone",
            table: "RepairOrders",
            column: "Phone");

        migrationBuilder.CreateIndex(
            name: "IX_RepairOrders_SerialNumber",
            table: "RepairOrders",
            column: "SerialNumber");

        migrationBuilder.CreateIndex(
            name: "IX_RepairOrders_Status_CreatedAtUtc",
            table: "RepairOrders",
            columns: new[] { "Status", "CreatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_RepairOrderEvents_RepairOrderId",
            table: "RepairOrderEvents",
            column: "RepairOrderId");
    }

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
