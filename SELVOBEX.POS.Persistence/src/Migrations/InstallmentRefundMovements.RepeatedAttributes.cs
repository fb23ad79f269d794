/*
 * Binds this migration to PosDbContext; EF Core sorts migrations by their id, so the timestamp
 * prefix fixes when it runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace SELVOBEX.POS.Persistence.Migrations {
    [DbContext(typeof(PosDbContext))]
    [Migration("20261126225004_InstallmentRefundMovements")]
    public partial class InstallmentRefundMovements : Migration {
        /// <summary>
        /// Parameterless, because EF Core creates migration instances through reflection.
        /// </summary>
        public InstallmentRefundMovements() {
        }
    }
}
