using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SELVOBEX.POS.Persistence;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261126230402_InstallmentFeeVat")]
    public partial class InstallmentFeeVat : Migration
    {
    }
}
