/*
 * Creates the TransferReversals table: each account transfer can be reversed once, by one
 * reversing transfer, and the reason is kept. Down drops the table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261102205410_TransferReversalHistory")]
public partial class TransferReversalHistory : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Guid and DateTime values are declared as TEXT columns. Reason must be present and holds
        // up to 500 characters. UpdatedAtUtc, CreatedById and UpdatedById may stay null until they
        // are set.
        migrationBuilder.CreateTable(
            name: "TransferReversals",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                TransferId = table.Column<Guid>(type: "TEXT", nullable: false),
                ReversingTransferId = table.Column<Guid>(type: "TEXT", nullable: false),
                Reason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // Id is the only key. The one-reversal rules come from the two unique indexes
                // below, not from the key.
                table.PrimaryKey("PK_TransferReversals", x => x.Id);
                // Restrict means the transfer that carries out a reversal cannot be deleted while
                // a reversal row points at it.
                table.ForeignKey(
                    name: "FK_TransferReversals_AccountTransfers_ReversingTransferId",
                    column: x => x.ReversingTransferId,
                    principalTable: "AccountTransfers",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                // Both links target AccountTransfers.Id. So the original transfer is also
                // protected from deletion while its reversal is on record.
                table.ForeignKey(
                    name: "FK_TransferReversals_AccountTransfers_TransferId",
                    column: x => x.TransferId,
                    principalTable: "AccountTransfers",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Unique: one reversing transfer can be recorded against at most one original transfer. A
        // second row naming the same ReversingTransferId fails on insert.
        migrationBuilder.CreateIndex(
            name: "IX_TransferReversals_ReversingTransferId",
            table: "TransferReversals",
            column: "ReversingTransferId",
            unique: true);

        // This unique index is what holds each transfer to a single reversal. A second reversal
        // row for the same TransferId is rejected by the database, not by application code.
        migrationBuilder.CreateIndex(
            name: "IX_TransferReversals_TransferId",
            table: "TransferReversals",
            column: "TransferId",
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its indexes and foreign keys, so no separate index steps
        // are needed. The AccountTransfers rows it referenced are left untouched.
        migrationBuilder.DropTable(name: "TransferReversals");
    }
}
