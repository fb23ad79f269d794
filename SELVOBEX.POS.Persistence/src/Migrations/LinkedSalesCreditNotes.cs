/*
 * Rolls the credit note schema back by dropping its two tables, leaving every other table
 * untouched.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SELVOBEX.POS.Persistence;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261009212109_LinkedSalesCreditNotes")]
    public partial class LinkedSalesCreditNotes : Migration
    {
        /// <summary>
        /// EF Core runs this when the database is reverted past this migration's identifier.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SalesCreditNoteLines");

            // Dropping a table deletes its rows, so any stored credit notes are lost on rollback.
            migrationBuilder.DropTable(
                name: "SalesCreditNotes");
        }
    }
}
