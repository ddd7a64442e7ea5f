using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>
/// Factoría usada por `dotnet ef` para generar migraciones sin arrancar el
/// host de ASP.NET. La cadena de conexión es un placeholder: las migraciones
/// solo necesitan el modelo, nunca se ejecutan en este modo.
/// </summary>
internal sealed class DesignTimeFactory : IDesignTimeDbContextFactory<LanverexDbContext>
{
    public LanverexDbContext CreateDbContext(string[] args)
    {
        // The environment variable takes precedence. The fallback is used only when it is unset
        // and carries no password.
        var cs = Environment.GetEnvironmentVariable("LANVEREX_DESIGN_CONNECTION")
                 ?? "Host=localhost;Database=lanverex;Username=postgres";
        var options = new DbContextOptionsBuilder<LanverexDbContext>();
        LanverexDbContext.Configure(options, cs);
        return new LanverexDbContext(options.Options, null);
    }
}
