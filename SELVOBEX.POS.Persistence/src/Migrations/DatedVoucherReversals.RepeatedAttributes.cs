using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261102053626_DatedVoucherReversals")]
    public partial class DatedVoucherReversals : Migration
    {
    }
}
