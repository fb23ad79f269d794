/*
 * Extends the installment plan table with eight columns and the installment provider table with
 * one, and removes the same nine columns when rolled back. The commission and settlement columns
 * come in matching sets of four: an amount, a document number, a posting time and a sale id. Each
 * column type is written as a SQLite storage class, so decimals, dates and GUIDs are all stored as
 * TEXT.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SELVOBEX.POS.Persistence;

#nullable disable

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
            // The column is non-nullable, so the default of 0 is what every existing plan row
            // receives when the column is added. Without a default, adding the column to a table
            // that already has rows would fail.
            migrationBuilder.AddColumn<decimal>(
                name: "ProviderCommissionAmount",
                table: "InstallmentPlans",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            // The column is nullable and has no default, so existing plans get null here.
            migrationBuilder.AddColumn<string>(
                name: "ProviderCommissionDocumentNumber",
                table: "InstallmentPlans",
                type: "TEXT",
                nullable: true);

            // The DateTime is stored as TEXT, and existing rows get null.
            migrationBuilder.AddColumn<DateTime>(
                name: "ProviderCommissionPostedAtUtc",
                table: "InstallmentPlans",
                type: "TEXT",
                nullable: true);

            // The Guid is stored as TEXT, and no index or foreign key is created for it here.
            migrationBuilder.AddColumn<Guid>(
                name: "ProviderCommissionSaleId",
                table: "InstallmentPlans",
                type: "TEXT",
                nullable: true);

            // This follows the same rule as the commission amount: it is non-nullable, so existing
            // rows are filled with 0.
            migrationBuilder.AddColumn<decimal>(
                name: "ProviderSettlementAmount",
                table: "InstallmentPlans",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<string>(
                name: "ProviderSettlementDocumentNumber",
                table: "InstallmentPlans",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ProviderSettlementPostedAtUtc",
                table: "InstallmentPlans",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ProviderSettlementSaleId",
                table: "InstallmentPlans",
                type: "TEXT",
                nullable: true);

            // The bool is stored as INTEGER (0 or 1). The default of false means every existing
            // provider starts out not exempt.
            migrationBuilder.AddColumn<bool>(
                name: "ProviderCommissionExempt",
                table: "InstallmentProviders",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop discards any values stored in that column, so running Up again restores
            // only the defaults, never the earlier data.
            migrationBuilder.DropColumn(
                name: "ProviderCommissionAmount",
                table: "InstallmentPlans");

            migrationBuilder.DropColumn(
                name: "ProviderCommissionDocumentNumber",
                table: "InstallmentPlans");

            migrationBuilder.DropColumn(
                name: "ProviderCommissionPostedAtUtc",
                table: "InstallmentPlans");

            migrationBuilder.DropColumn(
                name: "ProviderCommissionSaleId",
                table: "InstallmentPlans");

            migrationBuilder.DropColumn(
                name: "ProviderSettlementAmount",
                table: "InstallmentPlans");

            migrationBuilder.DropColumn(
                name: "ProviderSettlementDocumentNumber",
                table: "InstallmentPlans");

            migrationBuilder.DropColumn(
                name: "ProviderSettlementPostedAtUtc",
                table: "InstallmentPlans");

            migrationBuilder.DropColumn(
                name: "ProviderSettlementSaleId",
                table: "InstallmentPlans");

            // The provider flag is dropped last, matching its place in Up.
            migrationBuilder.DropColumn(
                name: "ProviderCommissionExempt",
                table: "InstallmentProviders");
        }
    }
}
