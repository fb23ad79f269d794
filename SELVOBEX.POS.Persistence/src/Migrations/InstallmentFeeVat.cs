/*
 * Adds fee VAT fields to InstallmentSettlements, along with a filtered unique index on supplier
 * VAT number plus invoice key and an insert trigger that aborts inconsistent fee VAT figures. Down
 * removes these in the opposite order. Before removing anything, it aborts if any settlement still
 * has a fee invoice key, so no recorded fee invoice is silently dropped.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261126230402_InstallmentFeeVat")]
public partial class InstallmentFeeVat : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            "FeeInvoiceKey",
            "InstallmentSettlements",
            "TEXT",
            maxLength: 100,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            "FeeInvoiceReference",
            "InstallmentSettlements",
            "TEXT",
            maxLength: 100,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            "FeeSupplierVatNumber",
            "InstallmentSettlements",
            "TEXT",
            maxLength: 15,
            nullable: true);

        // Existing rows receive 0 here and NULL in the three text columns, which is the
        // combination the trigger's zero-VAT branch accepts.
        migrationBuilder.AddColumn<decimal>(
            "FeeVat",
            "InstallmentSettlements",
            "TEXT",
            precision: 18,
            scale: 2,
            nullable: false,
            defaultValue: 0m);

        migrationBuilder.AddColumn<decimal>(
            "RecoverableFeeVat",
            "InstallmentSettlements",
            "TEXT",
            precision: 18,
            scale: 2,
            nullable: false,
            defaultValue: 0m);

        // The filter leaves keyless rows out, so any number of zero-VAT settlements may coexist,
        // while one supplier VAT number may not repeat the same invoice key.
        migrationBuilder.CreateIndex(
            "IX_InstallmentSettlements_FeeSupplierVatNumber_FeeInvoiceKey",
            "InstallmentSettlements",
            ["FeeSupplierVatNumber", "FeeInvoiceKey"],
            unique: true,
            filter: "FeeInvoiceKey IS NOT NULL");

        // The decimals are stored as TEXT, so each is cast to NUMERIC, because compared as text
        // '10.00' would sort below '9.00'. Example: Fee 50, FeeVat 7.50 and RecoverableFeeVat
        // 7.50, with a reference, a key and a 15-character number, passes, while RecoverableFeeVat
        // 8 aborts. Only inserts are checked, not updates.
        migrationBuilder.Sql(
            """
            CREATE TRIGGER InstallmentSettlements_RequireValidFeeVat
            BEFORE INSERT ON InstallmentSettlements
            WHEN CAST(NEW.FeeVat AS NUMERIC) < 0
              OR CAST(NEW.RecoverableFeeVat AS NUMERIC) < 0
              OR CAST(NEW.RecoverableFeeVat AS NUMERIC) > CAST(NEW.FeeVat AS NUMERIC)
              OR (CAST(NEW.FeeVat AS NUMERIC) > 0 AND
                  (CAST(NEW.FeeVat AS NUMERIC) >= CAST(NEW.Fee AS NUMERIC)
                   OR COALESCE(length(trim(NEW.FeeInvoiceReference)),0)=0
                   OR COALESCE(length(trim(NEW.FeeInvoiceKey)),0)=0
                   OR COALESCE(length(NEW.FeeSupplierVatNumber),0)<>15))
              OR (CAST(NEW.FeeVat AS NUMERIC) = 0 AND
                  (NEW.FeeInvoiceReference IS NOT NULL OR NEW.FeeInvoiceKey IS NOT NULL OR NEW.FeeSupplierVatNumber IS NOT NULL))
            BEGIN
                SELECT RAISE(ABORT, 'Invalid installment fee VAT');
            END;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Inserting a nonzero count breaks the CHECK, which aborts the script before the trigger,
        // index or columns are removed.
        migrationBuilder.Sql(
            """
            CREATE TEMP TABLE InstallmentFeeVatDowngradeGuard (Count INTEGER CHECK (Count=0));
            INSERT INTO InstallmentFeeVatDowngradeGuard SELECT COUNT(*) FROM InstallmentSettlements WHERE FeeInvoiceKey IS NOT NULL;
            DROP TABLE InstallmentFeeVatDowngradeGuard;
            DROP TRIGGER InstallmentSettlements_RequireValidFeeVat;
            """);

        migrationBuilder.DropIndex(
            "IX_InstallmentSettlements_FeeSupplierVatNumber_FeeInvoiceKey",
            "InstallmentSettlements");
        migrationBuilder.DropColumn("FeeInvoiceKey", "InstallmentSettlements");
        migrationBuilder.DropColumn("FeeInvoiceReference", "InstallmentSettlements");
        migrationBuilder.DropColumn("FeeSupplierVatNumber", "InstallmentSettlements");
        migrationBuilder.DropColumn("FeeVat", "InstallmentSettlements");
        migrationBuilder.DropColumn("RecoverableFeeVat", "InstallmentSettlements");
    }
}
