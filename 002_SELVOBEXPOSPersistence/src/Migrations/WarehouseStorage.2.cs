using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SELVOBEX.POS.Persistence;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261019050009_WarehouseStorage")]
    /// <inheritdoc />
    public partial class WarehouseStorage : Migration
    {
    }
}
