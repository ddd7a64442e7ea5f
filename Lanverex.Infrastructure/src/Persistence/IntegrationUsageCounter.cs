using Microsoft.EntityFrameworkCore;
using Lanverex.Application.Integrations;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>Contador diario de lecturas y escrituras de cada integración. La acumulación del día se hace en la base -crear o sumar en
/// un mismo movimiento- para que varias llamadas a la vez no se pisen entre sí.</summary>
internal sealed class IntegrationUsageCounter : IIntegrationUsageCounter
{
    private readonly LanverexDbContext db;

    public IntegrationUsageCounter(LanverexDbContext db) => this.db = db;

    /// <summary>
    /// Each call adds exactly one to one counter. A day's first read inserts (1, 0), and a later
    /// write turns it into (1, 1).
    /// </summary>
    public Task CountAsync(Guid integrationId, DateOnly day, bool write, CancellationToken ct = default)
    {
        var reads = write ? 0 : 1;
        var writes = write ? 1 : 0;
        // Interpolated values are sent as parameters. ON CONFLICT needs a unique constraint or
        // index on (integracion_id, dia).
        return db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            INSERT INTO lanverex.integracion_uso_diario (integracion_id, dia, lecturas, escrituras)
            VALUES ({integrationId}, {day}, {reads}, {writes})
            ON CONFLICT (integracion_id, dia) DO UPDATE
            SET lecturas = integracion_uso_diario.lecturas + EXCLUDED.lecturas,
                escrituras = integracion_uso_diario.escrituras + EXCLUDED.escrituras
            """, ct);
    }
}
