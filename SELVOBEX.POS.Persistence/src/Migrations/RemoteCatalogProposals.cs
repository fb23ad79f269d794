/*
 * Reverting the migration removes the RemoteCatalogRequests table, but only after a guard
 * statement passes.
 * Up creates the table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

/// <inheritdoc />
public partial class RemoteCatalogProposals : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "RemoteCatalogRequests",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                ExternalId = table.Column<string>(type: "TEXT", maxLength: 96, nullable: false),
                SourceId = table.Column<string>(type: "TEXT", maxLength: 96, nullable: false),
                PolicyStamp = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                SubmitterId = table.Column<Guid>(type: "TEXT", nullable: false),
                PayloadJson = table.Column<string>(type: "TEXT", maxLength: 131072, nullable: false),
                PayloadSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                State = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                Result = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                ProductsJson = table.Column<string>(type: "TEXT", nullable: false),
                ReviewedById = table.Column<Guid>(type: "TEXT", nullable: true),
                ReviewedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                AcknowledgedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RemoteCatalogRequests", x => x.Id);
                table.ForeignKey(
                    name: "FK_RemoteCatalogRequests_Users_SubmitterId",
                    column: x => x.SubmitterId,
                    principalTable: "Users",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex(
            name: "IX_RemoteCatalogRequests_SourceId_ExternalId",
            table: "RemoteCatalogRequests",
            columns: new[] { "SourceId", "ExternalId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_RemoteCatalogRequests_SourceId_State",
            table: "RemoteCatalogRequests",
            columns: new[] { "SourceId", "State" });

        migrationBuilder.CreateIndex(
            name: "IX_RemoteCatalogRequests_SubmitterId",
            table: "RemoteCatalogRequests",
            column: "SubmitterId");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // A stored request makes the inserted value 1, which violates CHECK(Value=0) and aborts
        // the rollback; an empty table inserts 0, which passes, and the scratch table is dropped.
        migrationBuilder.Sql(
            "CREATE TABLE __RemoteCatalogRollback(Value INTEGER CHECK(Value=0)); " +
            "INSERT INTO __RemoteCatalogRollback SELECT CASE WHEN EXISTS(SELECT 1 FROM RemoteCatalogRequests) THEN 1 ELSE 0 END; " +
            "DROP TABLE __RemoteCatalogRollback;",
            suppressTransaction: false);
        // This step is reached only after the guard passes.
        migrationBuilder.DropTable(
            name: "RemoteCatalogRequests");
    }
}
