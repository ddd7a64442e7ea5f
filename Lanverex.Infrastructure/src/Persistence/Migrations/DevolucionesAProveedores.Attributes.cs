#nullable disable
namespace Lanverex.Infrastructure.Persistence.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Lanverex.Infrastructure.Persistence.LanverexDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261202033450_DevolucionesAProveedores")]
public partial class DevolucionesAProveedores : Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
