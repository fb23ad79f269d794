/*
 * Up adds a nullable ReversedAt date-time column to StockTransfers and Down drops it, so applying
 * then reverting leaves the table unchanged.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261102205410_TransferReversalHistory")]
    public partial class TransferReversalHistory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, existing transfer rows get no value and need no default.
            migrationBuilder.AddColumn<DateTime>(
                name: "ReversedAt",
                table: "StockTransfers",
                type: "datetime2",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any reversal times already stored.
            migrationBuilder.DropColumn(
                name: "ReversedAt",
                table: "StockTransfers");
        }
    }
}
