using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SELVOBEX.POS.Persistence;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261024223729_ImmutablePurchaseReturns")]
    public partial class ImmutablePurchaseReturns : Migration
    {
    }
}
