/*
 * Adds an optional decimal discount limit to users and two optional, indexed Guid account links to
 * cashier terminals; Down drops the indexes before the columns they cover.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261027094637_OptionalCashierPaymentAndDiscountControls")]
    public partial class OptionalCashierPaymentAndDiscountControls : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Precision 5 and scale 2 describe values with up to three integer and two decimal
            // digits, such as 100.00; the value is stored as TEXT.
            migrationBuilder.AddColumn<decimal>(
                name: "MaxDiscountPercent",
                table: "Users",
                type: "TEXT",
                nullable: true,
                precision: 5,
                scale: 2);

            // Nullable, so existing terminals get NULL here, meaning no bank account is linked.
            migrationBuilder.AddColumn<Guid>(
                name: "BankAccountId",
                table: "CashierTerminals",
                type: "TEXT",
                nullable: true);

            // Independent of BankAccountId, so a terminal may link either account, both or
            // neither.
            migrationBuilder.AddColumn<Guid>(
                name: "CardAccountId",
                table: "CashierTerminals",
                type: "TEXT",
                nullable: true);

            // Must follow the AddColumn calls, because it names a new column.
            migrationBuilder.CreateIndex(
                name: "IX_CashierTerminals_BankAccountId",
                table: "CashierTerminals",
                column: "BankAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_CashierTerminals_CardAccountId",
                table: "CashierTerminals",
                column: "CardAccountId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because each index covers a column removed below.
            migrationBuilder.DropIndex(
                name: "IX_CashierTerminals_BankAccountId",
                table: "CashierTerminals");

            migrationBuilder.DropIndex(
                name: "IX_CashierTerminals_CardAccountId",
                table: "CashierTerminals");

            // Every stored discount limit is lost; running Up again does not restore it.
            migrationBuilder.DropColumn(
                name: "MaxDiscountPercent",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "BankAccountId",
                table: "CashierTerminals");

            migrationBuilder.DropColumn(
                name: "CardAccountId",
                table: "CashierTerminals");
        }
    }
}
