#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    public partial class EnvioUnicoYVentasSinConexion : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
