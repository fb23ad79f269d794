using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    public partial class InstallmentFeeInvoiceDocuments : Migration
    {
    }
}
