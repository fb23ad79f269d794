/*
 * Declares a schema migration for PosDbContext, which EF Core finds through its attributes and
 * orders by the identifier.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261110081626_SupervisorApprovals")]
    public partial class SupervisorApprovals : Migration
    {
        /// <summary>
        /// Parameterless, since EF Core must construct each migration it finds.
        /// </summary>
        public SupervisorApprovals() : base()
        {
        }
    }
}
