/*
 * Tags this migration with PosDbContext and an identifier, so EF Core can find it, order it among
 * that context's migrations and apply it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(PosDbContext))]
[Migration("20261027170844_TerminalPresence")]
public partial class TerminalPresence : Migration
{
    /// <summary>
    /// EF Core creates migrations by reflection, so a public parameterless constructor must exist.
    /// </summary>
    public TerminalPresence()
    {
    }
}
