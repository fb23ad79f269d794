/*
 * Reverses the serial-tracking schema change: it drops both serial tables, then removes the
 * invoice-line serial columns and the product flag with raw SQLite statements.
 * Up creates the serial and serial event tables and adds the serial columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    public partial class ProductSerialInventory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ProductSerials",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Number = table.Column<string>(type: "TEXT", nullable: false),
                    NormalizedNumber = table.Column<string>(type: "TEXT", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    PurchaseLineId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SaleLineId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AcquisitionCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductSerials", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ProductSerialEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SerialId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    ReferenceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReferenceLineId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AcquisitionCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductSerialEvents", x => x.Id);
                });

            migrationBuilder.AddColumn<bool>(
                name: "TracksSerialNumbers",
                table: "Products",
                type: "INTEGER", nullable: false, defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SerialNumbersJson",
                table: "SalesInvoiceLines",
                type: "TEXT", nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SerialNumbersJson",
                table: "PurchaseInvoiceLines",
                type: "TEXT", nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("ProductSerialEvents", null);
            migrationBuilder.DropTable("ProductSerials", null);
            // With suppressTransaction false, each ALTER TABLE runs inside the migration
            // transaction, so a failed drop rolls back the whole Down step.
            migrationBuilder.Sql("ALTER TABLE \"SalesInvoiceLines\" DROP COLUMN \"SerialNumbersJson\";", suppressTransaction: false);
            migrationBuilder.Sql("ALTER TABLE \"PurchaseInvoiceLines\" DROP COLUMN \"SerialNumbersJson\";", suppressTransaction: false);
            migrationBuilder.Sql("ALTER TABLE \"Products\" DROP COLUMN \"TracksSerialNumbers\";", suppressTransaction: false);
        }
    }
}
