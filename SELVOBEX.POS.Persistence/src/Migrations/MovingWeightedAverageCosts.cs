/*
 * Up creates the append-only inventory cost history, one numbered event per item cost change.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261025192556_MovingWeightedAverageCosts")]
    public partial class MovingWeightedAverageCosts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "InventoryCostEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    PostedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    QuantityBefore = table.Column<decimal>(type: "TEXT", precision: 28, scale: 12, nullable: false),
                    QuantityAfter = table.Column<decimal>(type: "TEXT", precision: 28, scale: 12, nullable: false),
                    CostBefore = table.Column<decimal>(type: "TEXT", precision: 28, scale: 10, nullable: false),
                    CostAfter = table.Column<decimal>(type: "TEXT", precision: 28, scale: 10, nullable: false),
                    ValueBefore = table.Column<decimal>(type: "TEXT", precision: 28, scale: 10, nullable: false),
                    ValueAfter = table.Column<decimal>(type: "TEXT", precision: 28, scale: 10, nullable: false),
                    InventoryValueChange = table.Column<decimal>(type: "TEXT", precision: 28, scale: 10, nullable: false),
                    RealizedCostVariance = table.Column<decimal>(type: "TEXT", precision: 28, scale: 10, nullable: false),
                    ReferenceType = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ReferenceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ProvisionalOpening = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReviewsOpening = table.Column<bool>(type: "INTEGER", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InventoryCostEvents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InventoryCostEvents_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_InventoryCostEvents_ProductId_Kind",
                table: "InventoryCostEvents",
                columns: new[] { "ProductId", "Kind" });

            migrationBuilder.CreateIndex(
                name: "IX_InventoryCostEvents_ProductId_PostedAtUtc",
                table: "InventoryCostEvents",
                columns: new[] { "ProductId", "PostedAtUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_InventoryCostEvents_ProductId_Sequence",
                table: "InventoryCostEvents",
                columns: new[] { "ProductId", "Sequence" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InventoryCostEvents_ReferenceType_ReferenceId",
                table: "InventoryCostEvents",
                columns: new[] { "ReferenceType", "ReferenceId" });
        }

    }
}
