using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace Lanverex.Infrastructure.Persistence.Migrations { public partial class EliminarRegistrosMaestros : Migration { public EliminarRegistrosMaestros() { } } }
