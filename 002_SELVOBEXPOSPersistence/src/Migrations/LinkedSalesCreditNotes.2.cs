using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations;

public partial class LinkedSalesCreditNotes : Migration
{
}
