using Lanverex.Application.Abstractions;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Validación de un alcance de sedes: cada sede elegida debe existir y no estar
/// dada de baja.
/// </summary>
public static class BranchScopes
{
    public static async Task<IReadOnlyList<Guid>> RequireAsync(
        IDataStore data, IReadOnlyList<Guid>? branchIds, CancellationToken ct)
    {
        // A null list counts as empty. Empty ids and duplicates are dropped so the count below can
        // be compared one-to-one.
        var ids = (branchIds ?? [])
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        if (ids.Count == 0) return ids;

        var activeCount = await data.CountAsync(
            data.Query<Branch>().Where(b => ids.Contains(b.Id) && b.DeletedUtc == null), ct);

        // One missing or deleted branch rejects the whole selection.
        if (activeCount != ids.Count)
            throw AppException.NotFound("branch.not_found", "Una de las sedes elegidas ya no existe.");

        return ids;
    }
}
