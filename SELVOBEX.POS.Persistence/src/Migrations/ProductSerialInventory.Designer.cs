using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Persistence.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261024213305_ProductSerialInventory")]
    public partial class ProductSerialInventory : Migration
    {
        public ProductSerialInventory() { }
    }
}
