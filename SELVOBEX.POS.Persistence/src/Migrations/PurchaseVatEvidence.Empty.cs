/*
 * Registers a migration with EF Core, tied to PosDbContext by its attribute and ordered among the
 * other migrations by its id, so applying it adds a history entry while leaving the schema
 * untouched.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SELVOBEX.POS.Persistence.DataStore;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

/// <summary>
/// Buy-side VAT reclaim evidence on SupplierInvoices.
///
/// Up and Down are intentional no-ops: this migration only records the
/// step in the migration history and makes no schema changes itself.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20261107010000_PurchaseVatEvidence")]
public class PurchaseVatEvidence : Migration
{
    /// <summary>
    /// Applying runs no schema operations; EF Core still adds this id to the history table.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Intentionally empty — see class summary.
    }

    /// <summary>
    /// Reverting likewise only removes the history entry.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Intentionally empty — see class summary.
    }
}
