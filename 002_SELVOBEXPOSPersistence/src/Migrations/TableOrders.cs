/*
 * Rolls back an Entity Framework Core migration by having Down remove the TableOrders table from
 * the database.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SELVOBEX.POS.Persistence;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    public partial class TableOrders : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every order row stored in it.
            migrationBuilder.DropTable(
                name: "TableOrders");
        }
    }
}
