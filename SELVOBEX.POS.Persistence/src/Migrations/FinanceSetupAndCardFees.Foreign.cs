/*
 * Adds six columns across the Settings, SalesReceipts and Payments tables in Up, and drops exactly
 * those six in Down, so applying then reverting leaves the schema as before. Every non-nullable
 * column carries a default so it can be added to tables that already hold rows. EF Core identifies
 * this step by the Migration attribute id and runs it against PosDbContext.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261102204629_FinanceSetupAndCardFees")]
    public partial class FinanceSetupAndCardFees : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing Settings rows get false, so the new flag starts off without a separate data
            // update.
            migrationBuilder.AddColumn<bool>(
                name: "CardOnline",
                table: "Settings",
                type: "bool",
                nullable: false,
                defaultValue: false);

            // Two decimal places of 18 digits total; existing receipts get 0 so the non-nullable
            // column can be added to filled tables.
            migrationBuilder.AddColumn<decimal>(
                name: "ExpenseAmount",
                table: "SalesReceipts",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Nullable, so receipts without an expense keep null instead of a default date.
            migrationBuilder.AddColumn<DateTime>(
                name: "ExpenseDate",
                table: "SalesReceipts",
                type: "datetime(6)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExpenseDescription",
                table: "SalesReceipts",
                type: "longtext",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExpenseReceiptNo",
                table: "SalesReceipts",
                type: "longtext",
                nullable: true);

            // Same precision as ExpenseAmount; payments recorded earlier get a commission of 0.
            migrationBuilder.AddColumn<decimal>(
                name: "CardCommissionAmount",
                table: "Payments",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping removes stored values too, so running Up again restores only defaults, not
            // the earlier data.
            migrationBuilder.DropColumn(
                name: "CardOnline",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "ExpenseAmount",
                table: "SalesReceipts");

            migrationBuilder.DropColumn(
                name: "ExpenseDate",
                table: "SalesReceipts");

            migrationBuilder.DropColumn(
                name: "ExpenseDescription",
                table: "SalesReceipts");

            migrationBuilder.DropColumn(
                name: "ExpenseReceiptNo",
                table: "SalesReceipts");

            migrationBuilder.DropColumn(
                name: "CardCommissionAmount",
                table: "Payments");
        }
    }
}
