/*
 * Tags this migration with PosDbContext and an identifier, so EF Core can find it, order it among
 * that context's migrations and apply it.
 * Up creates the one-row-per-terminal presence table; Down drops it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(PosDbContext))]
[Migration("20261027170844_TerminalPresence")]
public partial class TerminalPresence : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "TerminalPresences",
            columns: table => new
            {
                TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                LastSeenUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                ClientVersion = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                Address = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TerminalPresences", x => x.TerminalId);
            });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "TerminalPresences");
    }

    /// <summary>
    /// EF Core creates migrations by reflection, so a public parameterless constructor must exist.
    /// </summary>
    public TerminalPresence()
    {
    }
}
