#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(LanverexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261205232637_PromocionesPorMarca")]
    public partial class PromocionesPorMarca : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
