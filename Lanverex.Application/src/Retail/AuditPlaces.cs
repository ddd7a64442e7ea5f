using Lanverex.Application.Abstractions;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Dónde ocurre un hecho que hay que registrar.
///
/// Un hecho se registra en la caja en la que ocurre, si la hay. Pero no toda
/// operación tiene caja. La mercadería que entra o sale por recepción u ajuste no
/// pasa por ninguna; se registra igual, y de esa sede, que es donde ocurre y donde
/// un gerente debe poder encontrarlo.
/// </summary>
public static class AuditPlaces
{
    /// <summary>
    /// El lugar de un hecho, partiendo de la sesión en la que ocurrió (al venderse,
    /// al devolverse o al cobrarse, que ocurre siempre sobre una sesión abierta).
    /// </summary>
    public static async Task<Place> ForSessionAsync(IDataStore data, Guid sessionId, CancellationToken ct)
    {
        // If the session is not found, the place keeps the session id but has no register or
        // branch.
        var session = await data.FindAsync<CashSession>(sessionId, ct);
        return session is null
            ? new Place(null, sessionId, null)
            : new Place(session.RegisterId, session.Id, session.BranchId);
    }

    /// <summary>
    /// El lugar de un hecho que puede o no haber ocurrido en una caja, partiendo de
    /// la que se sepa o, cuando el proceso no tuvo ninguna, del usuario.
    /// </summary>
    public static async Task<Place> ForAsync(
        IDataStore data, Guid? registerId, Guid userId, CancellationToken ct)
    {
        // Only open sessions count. With a known register, this takes the newest open session on
        // it; without one, the newest session the user opened.
        var open = data.Query<CashSession>().Where(s => s.Status == CashSessionStatus.Open);
        var session = await data.FirstOrDefaultAsync((registerId is { } id
                ? open.Where(s => s.RegisterId == id)
                : open.Where(s => s.OpenedById == userId))
            .OrderByDescending(s => s.OpenedUtc), ct);

        // A register the caller passed is kept even if no open session was found. The branch comes
        // from the session, then from the register, and stays null when neither is known.
        registerId ??= session?.RegisterId;
        var sessionId = session?.Id;
        var branchId = session?.BranchId
            ?? (registerId is { } r ? await BranchAsync(data, r, ct) : null);

        return new Place(registerId, sessionId, branchId);
    }

    /// <summary>
    /// El lugar de un hecho del que solo se sabe la caja y un momento, no la sesión:
    /// se toma la sesión de esa caja que estaba abierta en ese momento.
    /// </summary>
    public static async Task<Place> AtAsync(
        IDataStore data, Guid registerId, DateTime whenUtc, CancellationToken ct)
    {
        // Both ends are inclusive, so a moment equal to one session's close and the next one's
        // open matches both; the ordering picks the later-opened session.
        var session = await data.FirstOrDefaultAsync(data.Query<CashSession>()
            .Where(s => s.RegisterId == registerId
                && s.OpenedUtc <= whenUtc && (s.ClosedUtc == null || s.ClosedUtc >= whenUtc))
            .OrderByDescending(s => s.OpenedUtc), ct);

        // The register is always kept, even with no matching session. The branch then falls back
        // to the register's own branch.
        return new Place(registerId, session?.Id, session?.BranchId
            ?? await BranchAsync(data, registerId, ct));
    }

    /// <summary>
    /// Arma el contexto del registro partiendo del lugar del hecho, que ya lleva
    /// puestos la caja, la sesión y la sede. Lo demás, lo que se cobró y el motivo,
    /// lo pasa quien llama.
    /// </summary>
    public static AuditContext Context(
        this Place place, Guid? sellerId = null, string? sellerName = null,
        decimal? amount = null, string? reference = null, string? reason = null,
        bool afterPreBill = false, IReadOnlyList<AuditItem>? items = null)
        => new(place.RegisterId, place.CashSessionId, place.BranchId,
            sellerId, sellerName, amount, reference, reason,
            Offline: false, AfterPreBill: afterPreBill, Items: items);

    /// <summary>
    /// Null when the register does not exist.
    /// </summary>
    private static async Task<Guid?> BranchAsync(IDataStore data, Guid registerId, CancellationToken ct)
        => (await data.FindAsync<CashRegister>(registerId, ct))?.BranchId;

    public sealed record Place(Guid? RegisterId, Guid? CashSessionId, Guid? BranchId);
}
