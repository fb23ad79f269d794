using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using SELVOBEX.POS.Persistence;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    public partial class SelectedDataTransferHistory : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("CREATE TABLE __DataTransferRollback(Value INTEGER CHECK(Value=0)); INSERT INTO __DataTransferRollback SELECT CASE WHEN EXISTS(SELECT 1 FROM DataTransferMappings) OR EXISTS(SELECT 1 FROM DataTransferBatches) THEN 1 ELSE 0 END; DROP TABLE __DataTransferRollback;");

            migrationBuilder.DropTable(
                name: "DataTransferBatches");

            migrationBuilder.DropTable(
                name: "DataTransferMappings");
        }
    }
}
