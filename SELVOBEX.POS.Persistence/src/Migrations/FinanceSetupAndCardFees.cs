/*
 * Reverses the finance setup migration without losing data: a guard query first aborts the
 * rollback if any of the three finance tables holds rows, and only then are the tables dropped.
 * Up creates the three tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261102204629_FinanceSetupAndCardFees")]
public partial class FinanceSetupAndCardFees : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "CardFeeCharges",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                DocumentType = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                ShiftId = table.Column<Guid>(type: "TEXT", nullable: true),
                CardAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                RatePercent = table.Column<decimal>(type: "TEXT", precision: 7, scale: 4, nullable: false),
                Fee = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CardFeeCharges", x => x.Id);
                table.ForeignKey(
                    name: "FK_CardFeeCharges_CashShifts_ShiftId",
                    column: x => x.ShiftId,
                    principalTable: "CashShifts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_CardFeeCharges_FinancialAccounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "FinancialAccounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "OpeningBalancePostings",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                OperationId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                Kind = table.Column<string>(type: "TEXT", nullable: false),
                TargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                TransferId = table.Column<Guid>(type: "TEXT", nullable: true),
                Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                EffectiveAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Reason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_OpeningBalancePostings", x => x.Id);
                table.ForeignKey(
                    name: "FK_OpeningBalancePostings_AccountTransfers_TransferId",
                    column: x => x.TransferId,
                    principalTable: "AccountTransfers",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_OpeningBalancePostings_FinancialAccounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "FinancialAccounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "ShiftOpeningCounts",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ShiftId = table.Column<Guid>(type: "TEXT", nullable: false),
                BookBalance = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                Counted = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ShiftOpeningCounts", x => x.Id);
                table.ForeignKey(
                    name: "FK_ShiftOpeningCounts_CashShifts_ShiftId",
                    column: x => x.ShiftId,
                    principalTable: "CashShifts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex(
            name: "IX_CardFeeCharges_AccountId",
            table: "CardFeeCharges",
            column: "AccountId");

        migrationBuilder.CreateIndex(
            name: "IX_CardFeeCharges_DocumentType_DocumentId_AccountId",
            table: "CardFeeCharges",
            columns: new[] { "DocumentType", "DocumentId", "AccountId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_CardFeeCharges_ShiftId",
            table: "CardFeeCharges",
            column: "ShiftId");

        migrationBuilder.CreateIndex(
            name: "IX_OpeningBalancePostings_AccountId",
            table: "OpeningBalancePostings",
            column: "AccountId");

        migrationBuilder.CreateIndex(
            name: "IX_OpeningBalancePostings_OperationId",
            table: "OpeningBalancePostings",
            column: "OperationId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_OpeningBalancePostings_TransferId",
            table: "OpeningBalancePostings",
            column: "TransferId");

        migrationBuilder.CreateIndex(
            name: "IX_ShiftOpeningCounts_ShiftId",
            table: "ShiftOpeningCounts",
            column: "ShiftId",
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The guard inserts 1 when any table has rows, which breaks the CHECK(Value=0) constraint
        // and throws before any DropTable runs; an insert of 0 passes, and the scratch table is
        // dropped again.
        migrationBuilder.Sql(@"CREATE TABLE __FinanceSetupRollback(Value INTEGER CHECK(Value=0)); INSERT INTO __FinanceSetupRollback SELECT CASE WHEN EXISTS(SELECT 1 FROM OpeningBalancePostings) OR EXISTS(SELECT 1 FROM CardFeeCharges) OR EXISTS(SELECT 1 FROM ShiftOpeningCounts) THEN 1 ELSE 0 END; DROP TABLE __FinanceSetupRollback;", suppressTransaction: false);

        migrationBuilder.DropTable(
            name: "CardFeeCharges");

        migrationBuilder.DropTable(
            name: "OpeningBalancePostings");

        migrationBuilder.DropTable(
            name: "ShiftOpeningCounts");
    }
}
