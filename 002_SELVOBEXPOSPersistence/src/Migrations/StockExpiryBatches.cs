using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace SELVOBEX.POS.Persistence.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261110130408_StockExpiryBatches")]
    public partial class StockExpiryBatches : Migration
    {
    }
}
