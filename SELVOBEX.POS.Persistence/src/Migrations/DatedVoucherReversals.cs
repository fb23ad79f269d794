/*
 * Adds a VoucherReversals table to the SQLite schema, with triggers that make reversals
 * append-only, reject reversals dated in a closed period, and freeze a reversed voucher and its
 * ledger entries. Up creates the table, its unique indexes and the triggers. Down first aborts if
 * any reversal row exists. It then drops the triggers on other tables and finally the table, whose
 * own triggers and indexes go with it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261102053626_DatedVoucherReversals")]
    public partial class DatedVoucherReversals : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "VoucherReversals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    VoucherId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Number = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VoucherReversals", x => x.Id);
                    // Restrict keeps a voucher from being deleted while a reversal points at it.
                    table.ForeignKey(
                        name: "FK_VoucherReversals_Vouchers_VoucherId",
                        column: x => x.VoucherId,
                        principalTable: "Vouchers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_VoucherReversals_Number",
                table: "VoucherReversals",
                column: "Number",
                unique: true);

            migrationBuilder.Sql("CREATE TRIGGER VoucherReversal_NoUpdate BEFORE UPDATE ON VoucherReversals BEGIN SELECT RAISE(ABORT,'Voucher reversal is append-only'); END;");
            migrationBuilder.Sql("CREATE TRIGGER VoucherReversal_NoDelete BEFORE DELETE ON VoucherReversals BEGIN SELECT RAISE(ABORT,'Voucher reversal is append-only'); END;");
            // A reversal is refused when its CreatedAtUtc falls in the half-open range [StartUtc,
            // EndUtc) of a Close event that no later event reopens. julianday compares the stored
            // text as points in time, so a reversal stamped exactly at EndUtc is accepted.
            migrationBuilder.Sql("CREATE TRIGGER VoucherReversal_Period BEFORE INSERT ON VoucherReversals WHEN EXISTS(SELECT 1 FROM AccountingPeriodEvents c WHERE c.Action='Close' AND julianday(NEW.CreatedAtUtc)>=julianday(c.StartUtc) AND julianday(NEW.CreatedAtUtc)<julianday(c.EndUtc) AND NOT EXISTS(SELECT 1 FROM AccountingPeriodEvents r WHERE r.ReopensId=c.Id)) BEGIN SELECT RAISE(ABORT,'Accounting period is closed'); END;");
            // Once any reversal references a voucher, every update to that voucher row aborts.
            migrationBuilder.Sql("CREATE TRIGGER VoucherReversal_OriginalUpdate BEFORE UPDATE ON Vouchers WHEN EXISTS(SELECT 1 FROM VoucherReversals r WHERE r.VoucherId=OLD.Id) BEGIN SELECT RAISE(ABORT,'Reversed voucher is immutable'); END;");
            // Each trigger name ends in the action, giving VoucherReversal_Ledger_UPDATE and
            // VoucherReversal_Ledger_DELETE, the names Down drops. Entries of type VoucherReversal
            // are always locked, while entries of type Voucher are locked only after their voucher
            // has been reversed.
            foreach (var action in new[] { "UPDATE", "DELETE" })
                migrationBuilder.Sql($"CREATE TRIGGER VoucherReversal_Ledger_{action} BEFORE {action} ON AccountEntries WHEN OLD.ReferenceType='VoucherReversal' OR (OLD.ReferenceType='Voucher' AND EXISTS(SELECT 1 FROM VoucherReversals r WHERE r.VoucherId=OLD.ReferenceId)) BEGIN SELECT RAISE(ABORT,'Voucher correction ledger is immutable'); END;");

            // Being unique, this index allows one reversal per voucher, so a second insert for the
            // same VoucherId fails.
            migrationBuilder.CreateIndex(
                name: "IX_VoucherReversals_VoucherId",
                table: "VoucherReversals",
                column: "VoucherId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The inserted value is 1 when any reversal exists, which breaks the CHECK and aborts
            // the rollback before anything is dropped.
            migrationBuilder.Sql("CREATE TABLE __VoucherReversalRollback(Value INTEGER CHECK(Value=0)); INSERT INTO __VoucherReversalRollback SELECT CASE WHEN EXISTS(SELECT 1 FROM VoucherReversals) THEN 1 ELSE 0 END; DROP TABLE __VoucherReversalRollback;");
            migrationBuilder.Sql("DROP TRIGGER VoucherReversal_OriginalUpdate;"); migrationBuilder.Sql("DROP TRIGGER VoucherReversal_Ledger_UPDATE; DROP TRIGGER VoucherReversal_Ledger_DELETE;");
            migrationBuilder.DropTable(
                name: "VoucherReversals");
        }
    }
}
