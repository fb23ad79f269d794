/*
 * Up adds a nullable TEXT column named SerialNumbersJson to SalesCreditNoteLines. Down removes
 * that column with a raw SQL statement.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore;
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261024221207_SerialReturnSnapshots")]
    public partial class SerialReturnSnapshots : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing credit note lines need no default value and
            // read back as null.
            migrationBuilder.AddColumn<string>( name: "SerialNumbersJson", table: "SalesCreditNoteLines", type: "TEXT", nullable: true );
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any serial numbers stored in this column.
            migrationBuilder.Sql( "ALTER TABLE \"SalesCreditNoteLines\" DROP COLUMN \"SerialNumbersJson\";" );
        }
    }
}
