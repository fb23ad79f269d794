/*
 * Schema step that adds a nullable TEXT column, SerialNumbersJson, to WarehouseTransferLines in Up
 * and removes it in Down with a raw ALTER TABLE statement.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <summary>
    /// Adds SerialNumbersJson to WarehouseTransferLines so a transfer line
    /// can record the exact serial set that was moved.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20261025034004_SerialTransferSnapshots")]
    public partial class SerialTransferSnapshots : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing transfer lines simply hold NULL after the
            // upgrade.
            migrationBuilder.AddColumn<string>(
                name: "SerialNumbersJson",
                table: "WarehouseTransferLines",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Identifiers must match those created in Up; rollback discards any serial data
            // already stored.
            migrationBuilder.Sql("ALTER TABLE \"WarehouseTransferLines\" DROP COLUMN \"SerialNumbersJson\";");
        }
    }
}
