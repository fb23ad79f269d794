using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations

{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
    }
}
