/*
 * Applies an Entity Framework Core migration that creates the allocation table with its two-column
 * key and two foreign keys, and removes it again when rolled back.
 * Up first creates the provider, receivable and settlement tables the allocations point to.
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
            migrationBuilder.CreateTable(
                name: "InstallmentProviders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    NameKey = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    FeeRate = table.Column<decimal>(type: "TEXT", precision: 7, scale: 4, nullable: false),
                    FixedFee = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    ReceivableAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FeeAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InstallmentProviders", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InstallmentProviders_FinancialAccounts_FeeAccountId",
                        column: x => x.FeeAccountId,
                        principalTable: "FinancialAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_InstallmentProviders_FinancialAccounts_ReceivableAccountId",
                        column: x => x.ReceivableAccountId,
                        principalTable: "FinancialAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "InstallmentReceivables",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProviderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Gross = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    EstimatedFee = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    ProviderReference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    ProviderReferenceKey = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InstallmentReceivables", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InstallmentReceivables_InstallmentProviders_ProviderId",
                        column: x => x.ProviderId,
                        principalTable: "InstallmentProviders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_InstallmentReceivables_SalesInvoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "SalesInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "InstallmentSettlements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProviderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BankAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Gross = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    Fee = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    Net = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    StatementReference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    StatementReferenceKey = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InstallmentSettlements", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InstallmentSettlements_FinancialAccounts_BankAccountId",
                        column: x => x.BankAccountId,
                        principalTable: "FinancialAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_InstallmentSettlements_InstallmentProviders_ProviderId",
                        column: x => x.ProviderId,
                        principalTable: "InstallmentProviders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_InstallmentProviders_FeeAccountId",
                table: "InstallmentProviders",
                column: "FeeAccountId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InstallmentProviders_NameKey",
                table: "InstallmentProviders",
                column: "NameKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InstallmentProviders_ReceivableAccountId",
                table: "InstallmentProviders",
                column: "ReceivableAccountId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InstallmentReceivables_ProviderId_ProviderReferenceKey",
                table: "InstallmentReceivables",
                columns: new[] { "ProviderId", "ProviderReferenceKey" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InstallmentSettlements_BankAccountId",
                table: "InstallmentSettlements",
                column: "BankAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_InstallmentSettlements_ProviderId_StatementReferenceKey",
                table: "InstallmentSettlements",
                columns: new[] { "ProviderId", "StatementReferenceKey" },
                unique: true);

            // One receivable per invoice; InstallmentRefundMovements later limits this to rows
            // without a credit note.
            migrationBuilder.CreateIndex(
                name: "IX_InstallmentReceivables_InvoiceId",
                table: "InstallmentReceivables",
                column: "InvoiceId",
                unique: true);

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

            migrationBuilder.CreateIndex(
                name: "IX_InstallmentAllocations_ReceivableId",
                table: "InstallmentAllocations",
                column: "ReceivableId");
        }
    }
}
