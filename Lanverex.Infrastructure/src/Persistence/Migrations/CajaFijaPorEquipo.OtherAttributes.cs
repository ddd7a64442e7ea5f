#nullable disable
namespace Lanverex.Infrastructure.Persistence.Migrations {
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(LanverexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261205151319_CajaFijaPorEquipo")]
    public partial class CajaFijaPorEquipo : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
