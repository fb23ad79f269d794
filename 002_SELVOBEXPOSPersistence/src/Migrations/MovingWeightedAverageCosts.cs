#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261025192556_MovingWeightedAverageCosts")]
    public partial class MovingWeightedAverageCosts : Migration
    {
    }
}
