#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(LanverexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261208182050_BusquedaSinTildesYCuentaPorPrefijo")]
    public partial class BusquedaSinTildesYCuentaPorPrefijo : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
