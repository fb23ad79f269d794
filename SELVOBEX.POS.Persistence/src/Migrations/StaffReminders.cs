/*
 * Adds four nullable columns to the UserReminders table when applied and drops the same four when
 * reverted, so Up and Down mirror each other column for column.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
    [Migration("20261113101000_StaffReminders")]
    public partial class StaffReminders : Migration
    {
        /// <summary>
        /// Existing reminder rows get NULL in each new column, so no default value or backfill is
        /// needed.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Per-reminder assignment tracking + snooze + read-history.
            // All nullable; additive.
            migrationBuilder.AddColumn<Guid>(
                name: "AssignedById",
                table: "UserReminders",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "DispatchId",
                table: "UserReminders",
                type: "TEXT",
                nullable: true);

            // SQLite has no native GUID or date type, so both kinds of value are stored with the
            // TEXT store type given here.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastReadUtc",
                table: "UserReminders",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "SnoozedUntilUtc",
                table: "UserReminders",
                type: "TEXT",
                nullable: true);
        }

        /// <summary>
        /// Reverting discards any values written to these columns since Up ran.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "AssignedById", table: "UserReminders");
            migrationBuilder.DropColumn(name: "DispatchId",   table: "UserReminders");
            migrationBuilder.DropColumn(name: "LastReadUtc",  table: "UserReminders");
            migrationBuilder.DropColumn(name: "SnoozedUntilUtc", table: "UserReminders");
        }
    }
}
