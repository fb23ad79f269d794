using Microsoft.EntityFrameworkCore.Infrastructure;

namespace SELVOBEX.POS.Persistence.Migrations;

internal partial class PosDbContextModelSnapshot : ModelSnapshot
{
}
