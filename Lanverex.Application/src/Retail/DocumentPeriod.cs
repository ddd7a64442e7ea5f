using Lanverex.Application.Abstractions;

namespace Lanverex.Application.Retail;

/// <summary>
/// El criterio de periodo y el cupo que comparten las búsquedas de documentos,
/// en un solo lugar para que los alcances se mantengan parejos.
/// </summary>
internal static class DocumentPeriod
{
    /// <summary>El mayor número de filas que una búsqueda puede pedir de una vez.</summary>
    public const int MaxTake = 500;

    /// <summary>
    /// Convierte el periodo local del negocio a instantes UTC. <c>hasta</c> es
    /// inclusivo: el día siguiente a cero horas queda fuera.
    /// </summary>
    public static async Task<(DateTime? From, DateTime? To)> UtcAsync(
        IClock clock, ReferenceData reference, DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        // With both ends open there is no filter, so the business time zone is never looked up.
        if (from is null && to is null) return (null, null);

        var zone = (await reference.BusinessAsync(ct)).TimeZoneId;
        var f = from is { } d ? clock.LocalToUtc(d.ToDateTime(TimeOnly.MinValue), zone) : (DateTime?)null;
        // The upper bound is local midnight of the following day, used as an exclusive limit, so
        // every instant of the last chosen day falls inside the range.
        var t = to is { } e ? clock.LocalToUtc(e.AddDays(1).ToDateTime(TimeOnly.MinValue), zone) : (DateTime?)null;
        return (f, t);
    }

    /// <summary>El cupo pedido, acotado a un rango seguro.</summary>
    public static int Take(int take, int fallback) => Math.Clamp(take <= 0 ? fallback : take, 1, MaxTake);
}
