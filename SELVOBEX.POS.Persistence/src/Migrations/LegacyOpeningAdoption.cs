/*
 * Adds a non-null legacy opening amount, defaulting to zero, to opening balance postings, and on
 * rollback drops it only after a guard query confirms every stored amount is zero.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable SA1649

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261102214758_LegacyOpeningAdoption")]
    public partial class LegacyOpeningAdoption : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 0 because the column is non-nullable; SQLite stores the decimal as
            // TEXT.
            migrationBuilder.AddColumn<decimal>(
                name: "LegacyOpeningAmount",
                table: "OpeningBalancePostings",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The CHECK(Value=0) table turns the guard into an error: one posting holding
            // "12.5000" makes the SELECT insert 1, the insert fails and the rollback stops; CAST
            // AS REAL compares the TEXT numerically.
            migrationBuilder.Sql("CREATE TABLE __LegacyOpeningRollback(Value INTEGER CHECK(Value=0)); INSERT INTO __LegacyOpeningRollback SELECT CASE WHEN EXISTS(SELECT 1 FROM OpeningBalancePostings WHERE CAST(LegacyOpeningAmount AS REAL)<>0) THEN 1 ELSE 0 END; DROP TABLE __LegacyOpeningRollback;");
            // Reached only when the guard statement succeeded, so only all-zero amounts are
            // discarded.
            migrationBuilder.Sql("ALTER TABLE OpeningBalancePostings DROP COLUMN LegacyOpeningAmount;");
        }
    }
}
