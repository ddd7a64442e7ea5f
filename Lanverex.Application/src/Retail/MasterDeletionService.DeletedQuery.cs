using System.Text.Json;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Common;


namespace Lanverex.Application.Retail;

public sealed partial class MasterDeletionService
{

    /// <summary>Devuelve el primer registro ya eliminado (DeletedUtc != null) que cumpla la condición.</summary>
    public async Task<T> GetDeletedQuery<T>(IQueryable<T> query, CancellationToken ct)
        where T : class, IDeletable
    {
        // Busca el primero eliminado
        var entity = await _store.FirstOrDefaultAsync(query.Where(x => x.DeletedUtc != null), ct);
        // A record that matches the query but is not deleted also ends here, so restore reports
        // not found instead of acting on live data.
        if (entity is null)
            throw AppException.NotFound("restore.not_found", "No se encontró el registro eliminado.");

        // The result always has DeletedUtc set.
        return entity;
    }
}
