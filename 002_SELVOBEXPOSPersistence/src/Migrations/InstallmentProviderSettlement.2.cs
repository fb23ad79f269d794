/*
 * Applies an Entity Framework Core migration that creates the allocation table with its two-column
 * key and two foreign keys, and removes it again when rolled back.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261126223450_InstallmentProviderSettlement")]
    public partial class InstallmentProviderSettlement : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Amount is declared as TEXT because SQLite has no decimal type; the SQLite provider
            // converts decimal values to and from text.
            migrationBuilder.CreateTable(
                name: "InstallmentAllocations",
                columns: table => new
                {
                    SettlementId = table.Column<string>(type: "TEXT", nullable: false),
                    ReceivableId = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Only one row can exist for each settlement and receivable pair, so a
                    // repeated pair is rejected with a key violation rather than added.
                    table.PrimaryKey("PK_InstallmentAllocations", x => new { x.SettlementId, x.ReceivableId });
                    // Restrict means deleting a receivable fails while any allocation row still
                    // references it.
                    table.ForeignKey(
                        name: "FK_InstallmentAllocations_InstallmentReceivables_ReceivableId",
                        column: x => x.ReceivableId,
                        principalTable: "InstallmentReceivables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Both referenced tables must already exist when this migration runs.
                    table.ForeignKey(
                        name: "FK_InstallmentAllocations_InstallmentSettlements_SettlementId",
                        column: x => x.SettlementId,
                        principalTable: "InstallmentSettlements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops every allocation row along with the table.
            migrationBuilder.DropTable(
                name: "InstallmentAllocations");
        }
    }
}
