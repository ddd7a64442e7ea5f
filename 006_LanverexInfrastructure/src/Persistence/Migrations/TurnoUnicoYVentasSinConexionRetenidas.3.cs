using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(LanverexDbContext))]
[Migration("20261207180330_TurnoUnicoYVentasSinConexionRetenidas")]
public partial class TurnoUnicoYVentasSinConexionRetenidas : Migration
{
}
