/*
 * Adds tables for fees invoiced by installment providers and a table that ties each provider
 * settlement to at most one such invoice. Up creates the tables and indexes, then installs SQLite
 * triggers that make both tables insert-only, check invoice amounts, keep each supplier VAT number
 * and invoice key pair in one place only, and allow a link only within one provider.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261126230727_InstallmentFeeInvoiceDocuments")]
    public partial class InstallmentFeeInvoiceDocuments : Migration
    {
        /// <summary>
        /// The triggers read FeeSupplierVatNumber, FeeInvoiceKey, Fee and ProviderId from
        /// InstallmentSettlements, so that table must have these columns when they fire.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Amounts are decimals stored in TEXT columns, so the triggers cast them before
            // comparing.
            migrationBuilder.CreateTable(
                name: "InstallmentFeeInvoices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProviderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceReference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    InvoiceKey = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    SupplierVatNumber = table.Column<string>(type: "TEXT", maxLength: 15, nullable: false),
                    FeeVat = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    RecoverableVat = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InstallmentFeeInvoices", x => x.Id);
                    // Restrict stops a provider from being deleted while fee invoices reference
                    // it.
                    table.ForeignKey("FK_InstallmentFeeInvoices_InstallmentProviders_ProviderId",
                        x => x.ProviderId, "InstallmentProviders", "Id", onDelete: ReferentialAction.Restrict);
                });
            migrationBuilder.CreateTable(
                name: "InstallmentFeeInvoiceLinks",
                columns: table => new
                {
                    SettlementId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FeeInvoiceId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Keying the link on SettlementId alone allows one invoice per settlement. One
                    // invoice may still cover many settlements, so FeeInvoiceId gets the
                    // non-unique index below.
                    table.PrimaryKey("PK_InstallmentFeeInvoiceLinks", x => x.SettlementId);
                    table.ForeignKey("FK_InstallmentFeeInvoiceLinks_InstallmentFeeInvoices_FeeInvoiceId",
                        x => x.FeeInvoiceId, "InstallmentFeeInvoices", "Id", onDelete: ReferentialAction.Restrict);
                    table.ForeignKey("FK_InstallmentFeeInvoiceLinks_InstallmentSettlements_SettlementId",
                        x => x.SettlementId, "InstallmentSettlements", "Id", onDelete: ReferentialAction.Restrict);
                });
            migrationBuilder.CreateIndex("IX_InstallmentFeeInvoiceLinks_FeeInvoiceId", "InstallmentFeeInvoiceLinks", "FeeInvoiceId");
            migrationBuilder.CreateIndex("IX_InstallmentFeeInvoices_ProviderId", "InstallmentFeeInvoices", "ProviderId");
            // Blocks a repeated VAT number and key pair within this table, while the triggers
            // cover keys stored directly on settlements.
            migrationBuilder.CreateIndex("IX_InstallmentFeeInvoices_SupplierVatNumber_InvoiceKey",
                "InstallmentFeeInvoices", new[] { "SupplierVatNumber", "InvoiceKey" }, unique: true);
            // Creates four triggers, such as Protect_InstallmentFeeInvoices_DELETE, that abort
            // every UPDATE or DELETE, so UpdatedAtUtc and UpdatedById can only be set at insert.
            foreach (var table in new[] { "InstallmentFeeInvoices", "InstallmentFeeInvoiceLinks" })
                foreach (var operation in new[] { "UPDATE", "DELETE" }) migrationBuilder.Sql(
                    $"CREATE TRIGGER Protect_{table}_{operation} BEFORE {operation} ON {table} BEGIN SELECT RAISE(ABORT,'Fee invoice history is append-only'); END;");
            // Stored as TEXT, '9.00' would sort above '10.00'. The casts make the comparisons
            // numeric. With FeeVat 15.00, a RecoverableVat from 0 to 15.00 passes, while 16.00
            // aborts, as does a FeeVat of zero. A link needs a shared ProviderId, a settlement
            // without its own FeeInvoiceKey and a Fee above zero. The last trigger checks the
            // reverse direction, and settlements with a NULL key never match.
            migrationBuilder.Sql(@"CREATE TRIGGER Protect_InstallmentFeeInvoices_Insert BEFORE INSERT ON InstallmentFeeInvoices
WHEN CAST(NEW.FeeVat AS NUMERIC)<=0 OR CAST(NEW.RecoverableVat AS NUMERIC)<0
  OR CAST(NEW.RecoverableVat AS NUMERIC)>CAST(NEW.FeeVat AS NUMERIC)
  OR EXISTS(SELECT 1 FROM InstallmentSettlements WHERE FeeSupplierVatNumber=NEW.SupplierVatNumber AND FeeInvoiceKey=NEW.InvoiceKey)
BEGIN SELECT RAISE(ABORT,'Invalid or duplicate fee invoice'); END;
CREATE TRIGGER Protect_InstallmentFeeInvoiceLinks_Insert BEFORE INSERT ON InstallmentFeeInvoiceLinks
WHEN NOT EXISTS (
    SELECT 1 FROM InstallmentSettlements s JOIN InstallmentFeeInvoices f ON f.ProviderId=s.ProviderId
    WHERE s.Id=NEW.SettlementId AND f.Id=NEW.FeeInvoiceId AND s.FeeInvoiceKey IS NULL AND CAST(s.Fee AS NUMERIC)>0
)
BEGIN SELECT RAISE(ABORT,'Invalid fee invoice settlement link'); END;
CREATE TRIGGER Protect_InstallmentSettlements_DuplicateFeeInvoice BEFORE INSERT ON InstallmentSettlements
WHEN EXISTS(SELECT 1 FROM InstallmentFeeInvoices WHERE SupplierVatNumber=NEW.FeeSupplierVatNumber AND InvoiceKey=NEW.FeeInvoiceKey)
BEGIN SELECT RAISE(ABORT,'Fee invoice already linked to settlements'); END;");
        }
    }
}
