using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Lanverex.Infrastructure.Persistence.Migrations;

internal partial class LanverexDbContextModelSnapshot : ModelSnapshot
{
    // Sin modelo: Inicial crea el esquema desde el modelo vivo (ver LanverexMigrationsAssembly).
    protected override void BuildModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
