/*
 * Up creates the vehicle fitment table, searched by make and model; Down drops it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Persistence.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261110170000_ProductFitments")]
public partial class ProductFitments : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "ProductFitments",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                Make = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false, collation: "NOCASE"),
                Model = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false, collation: "NOCASE"),
                YearFrom = table.Column<int>(type: "INTEGER", nullable: true),
                YearTo = table.Column<int>(type: "INTEGER", nullable: true),
                Note = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ProductFitments", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_ProductFitments_Make_Model",
            table: "ProductFitments",
            columns: new[] { "Make", "Model" });

        migrationBuilder.CreateIndex(
            name: "IX_ProductFitments_ProductId",
            table: "ProductFitments",
            column: "ProductId");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "ProductFitments");
    }

}
