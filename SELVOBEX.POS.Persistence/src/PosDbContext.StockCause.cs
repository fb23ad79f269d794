/*
 * Declares a private enumeration of stock movement causes nested inside the database context.
 */
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext : DbContext
{
    private enum StockCause
    {
        Sales,
        Purchases,
        Opening,
        Differences
    }
}
