/*
 * Creates the OpeningBalanceCorrections table: dated corrections of an opening balance posting,
 * one per operation id, with the approved amount and reason. Down drops the table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261102213010_DatedOpeningCorrections")]
public partial class DatedOpeningCorrections : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every column is TEXT, including the Guid, decimal and DateTime values, because that is
        // how the SQLite provider stores those types. Delta and ApprovedAmount are declared with
        // precision 18 and scale 4, and Reason is required and limited to 500 characters. Only the
        // audit columns UpdatedAtUtc, CreatedById and UpdatedById accept null, so a new row needs
        // its posting, operation, reason, amounts and both dates.
        migrationBuilder.CreateTable(
            name: "OpeningBalanceCorrections",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                PostingId = table.Column<Guid>(type: "TEXT", nullable: false),
                OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                Reason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                Delta = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                ApprovedAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                EffectiveAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_OpeningBalanceCorrections", x => x.Id);
                // With Restrict, an opening balance posting cannot be deleted while any correction
                // points to it, so its corrections must be removed first. A posting may have many
                // corrections, since PostingId is not unique.
                table.ForeignKey(
                    name: "FK_OpeningBalanceCorrections_OpeningBalancePostings_PostingId",
                    column: x => x.PostingId,
                    principalTable: "OpeningBalancePostings",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Because this index is unique, a second correction with the same OperationId fails with a
        // constraint error. Repeating one operation therefore cannot record its correction twice.
        migrationBuilder.CreateIndex(
            name: "IX_OpeningBalanceCorrections_OperationId",
            table: "OpeningBalanceCorrections",
            column: "OperationId",
            unique: true);

        // This non-unique index serves lookups of a posting's corrections and the foreign-key
        // checks. Several rows may share one PostingId.
        migrationBuilder.CreateIndex(
            name: "IX_OpeningBalanceCorrections_PostingId",
            table: "OpeningBalanceCorrections",
            column: "PostingId");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also drops its indexes and every correction row stored in it.
        migrationBuilder.DropTable(name: "OpeningBalanceCorrections");
    }
}
