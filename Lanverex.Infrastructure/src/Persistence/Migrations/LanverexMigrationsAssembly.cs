using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;

namespace Lanverex.Infrastructure.Persistence.Migrations;

/// <summary>
/// Las migraciones que se aplican: Inicial, que crea el esquema entero del modelo, y las que vengan después de la última
/// que ese esquema ya contiene. Las de en medio siguen en el ensamblado, pero parten del esquema anterior en inglés que
/// el primer Inicial creaba y cuyos pasos no están (ver README).
/// </summary>
#pragma warning disable EF1001 // MigrationsAssembly is EF's own discovery, extended here.
internal sealed class LanverexMigrationsAssembly(
    ICurrentDbContext currentContext, IDbContextOptions options, IMigrationsIdGenerator idGenerator,
    IDiagnosticsLogger<DbLoggerCategory.Migrations> logger)
    : MigrationsAssembly(currentContext, options, idGenerator, logger)
{
    private const string LastContained = "20261210045655_DisenosDeDocumentos";

    public override IReadOnlyDictionary<string, TypeInfo> Migrations
        => base.Migrations.Where(m => m.Value.AsType() == typeof(Inicial) || string.CompareOrdinal(m.Key, LastContained) > 0)
            .ToDictionary();
}
#pragma warning restore EF1001
