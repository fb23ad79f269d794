/*
 * Holds the rollback step that Entity Framework Core runs when the database is migrated back below
 * this migration.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class SupervisorApprovals : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored rows are lost with the table, since nothing copies them out first.
            migrationBuilder.DropTable(
                name: "SupervisorApprovals");
        }
    }
}
