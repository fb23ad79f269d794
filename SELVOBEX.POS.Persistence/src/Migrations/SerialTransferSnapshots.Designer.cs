using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations;

public partial class SerialTransferSnapshots : Migration { }
