/*
 * Reverses the product-model schema change when this migration is rolled back.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Persistence.Migrations
{
    public partial class ProductModels : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards every stored row, so rolling back loses all product model data.
            migrationBuilder.DropTable(name: "ProductModels");
            migrationBuilder.DropTable(name: "ProductModelVariants");
        }
    }
}
