using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(LanverexDbContext))]
[Migration("20261209213235_ClienteYListaEnCuenta")]
public partial class ClienteYListaEnCuenta : Migration
{
}
