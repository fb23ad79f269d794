using Microsoft.EntityFrameworkCore.Migrations;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Persistence.Migrations;

public partial class ProductFitments : Migration
{
}
