/*
 * Up adds a required work-date column to opening corrections and then builds a partial unique
 * index on register, workstation and that date. Down removes the index before the column. Only
 * rows with a null DateClosed are indexed, so closed corrections may repeat freely.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <summary>
    /// Migration: adds WorkDate to OpeningCorrections and a partial unique index
    /// enforcing at most ONE open (DateClosed IS NULL) correction per
    /// (Register, Workstation) per work day. EF Core's Fluent HasIndex cannot express
    /// this index here, so the UX_OpeningCorrections_OpenPerDay index
    /// is created with raw SQL.
    /// Idempotent: the raw SQL uses IF NOT EXISTS so re-running
    /// the migration on a database that has the index is a safe no-op.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20261102213010_DatedOpeningCorrections")]
    public partial class DatedOpeningCorrections : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows have no work date of their own, so the non-null column fills them from
            // DATE('now') rather than from their actual opening day.
            migrationBuilder.AddColumn<DateTime>(
                name: "WorkDate",
                table: "OpeningCorrections",
                type: "DATEONLY",
                nullable: false,
                defaultValue: DateTime.MinValue);

            migrationBuilder.Sql("""UPDATE "OpeningCorrections" SET "WorkDate" = DATE('now');""");

            // One open (DateClosed IS NULL) correction per register/workstation/work-day.
            migrationBuilder.Sql(
                """
                CREATE UNIQUE INDEX IF NOT EXISTS "UX_OpeningCorrections_OpenPerDay"
                ON "OpeningCorrections" ("RegisterId", "WorkstationId", "WorkDate")
                WHERE "DateClosed" IS NULL;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index references WorkDate, so it must go before the column does.
            migrationBuilder.Sql("""DROP INDEX IF EXISTS "UX_OpeningCorrections_OpenPerDay";""");

            // Stored work dates are lost here, and a later Up refills them from the default.
            migrationBuilder.DropColumn(
                name: "WorkDate",
                table: "OpeningCorrections");
        }
    }
}
