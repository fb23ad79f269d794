using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Migrations;

public partial class RepairTechniciansAndParts : Migration
{
}
