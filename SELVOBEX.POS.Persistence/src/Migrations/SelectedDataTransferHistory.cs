/*
 * Creates the tables that remember imported data: a mapping from each source record to the
 * record made from it, and one batch row per import with its source digest and selection. The
 * Down in SelectedDataTransferHistory.Down.cs refuses to drop them while they hold rows.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261102220000_SelectedDataTransferHistory")]
public partial class SelectedDataTransferHistory : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each mapping row links a record identified by SourceIdentity, Kind and SourceId to the
        // TargetId of the record made from it. SourceIdentity is limited to 64 characters and Kind
        // to 16.
        migrationBuilder.CreateTable(
            name: "DataTransferMappings",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                SourceIdentity = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                SourceId = table.Column<Guid>(type: "TEXT", nullable: false),
                TargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // The key is a separate Id. Uniqueness of a source record is enforced by the
                // composite index at the end of Up.
                table.PrimaryKey("PK_DataTransferMappings", x => x.Id);
            });

        // Each import adds one batch row. SourceSha256 is sized for a 64-character hexadecimal
        // SHA-256 digest, and SelectionJson holds the chosen selection in at most 2000 characters.
        // This table has no index other than its key.
        migrationBuilder.CreateTable(
            name: "DataTransferBatches",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                SourceIdentity = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                SourceSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                SelectionJson = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_DataTransferBatches", x => x.Id);
            });

        // This unique index allows at most one mapping for each combination of source, kind and
        // source id, so a second insert for the same triple fails. The same SourceId under another
        // Kind or another SourceIdentity is still allowed.
        migrationBuilder.CreateIndex(
            name: "IX_DataTransferMappings_SourceIdentity_Kind_SourceId",
            table: "DataTransferMappings",
            columns: new[] { "SourceIdentity", "Kind", "SourceId" },
            unique: true);
    }
}
