/*
 * Stores documents parked from the sale screens so they can be listed, reopened, replaced or
 * discarded. Each document's kind is persisted as an int and mapped by PermissionFor to the
 * permission the actor needs; RequireFor throws when it is missing, while Allowed only filters.
 * Listings omit the payload, which only GetAsync returns. User display names are loaded into a
 * dictionary on each call and attached by ToDto.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

/// <summary>
/// Documents put on hold from the sale screens. Per-kind permissions, no branch scope.
/// </summary>
public sealed class HeldDocumentService(IDataStore data, IUnitOfWork uow, IClock clock)
{
    private readonly IDataStore db = data;
    private readonly IUnitOfWork uow = uow;
    private readonly IClock clock = clock;

    /// <summary>List without payloads.</summary>
    public async Task<IReadOnlyList<HeldDocumentDto>> ListAsync(Actor actor, HeldDocumentKind? kind, CancellationToken ct = default)
    {
        var query = db.Query<HeldDocument>();
        if (kind is { } k)
        {
            // Asking for one kind checks its permission up front and filters in the query rather
            // than in memory.
            RequireFor(actor, k);
            query = query.Where(h => h.Kind == (int)k);
        }

        // The 200-item cap is applied before the in-memory permission filter, so with no kind
        // given the result can hold fewer than 200 documents even when more permitted ones exist.
        var items = await db.ListAsync(query.OrderByDescending(h => h.UpdatedUtc).Take(200), ct);
        var users = await UsersAsync(ct);
        return items.Where(h => Allowed(actor, (HeldDocumentKind)h.Kind)).Select(h => ToDto(h, users)).ToList();
    }

    /// <summary>Full document, payload included, to reopen it on its screen.</summary>
    public async Task<HeldDocumentDto> GetAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        var held = await RequireAsync(id, ct);
        RequireFor(actor, (HeldDocumentKind)held.Kind);
        var users = await UsersAsync(ct);
        return ToDto(held, users, withPayload: true);
    }

    /// <summary>
    /// Hold a document: create it (no <paramref name="id"/>) or replace an existing one of the same kind.
    /// </summary>
    public async Task<HeldDocumentDto> SaveAsync(Actor actor, Guid? id, SaveHeldDocumentRequest r, CancellationToken ct = default)
    {
        RequireFor(actor, r.Kind);
        HeldDocument held;
        if (id is { } existingId)
        {
            held = await RequireAsync(existingId, ct);
            // Replacing is limited to the same kind because the permission was checked against the
            // requested kind, not the stored one.
            if (held.Kind != (int)r.Kind)
                throw new AppException(AppErrorKind.Validation, "held.kind", "El documento en espera es de otro tipo.");
        }
        else
        {
            // The kind, the actor and the current time go to the constructor; Update below then
            // fills the contents and stamps the editor and time for new and existing documents
            // alike.
            held = new HeldDocument((int)r.Kind, actor.UserId, clock.UtcNow);
            db.Add(held);
        }

        held.Update(r.Title, r.Summary, r.Total, r.Lines, r.Payload, actor.UserId, clock.UtcNow);
        await uow.SaveChangesAsync(ct);
        var users = await UsersAsync(ct);
        return ToDto(held, users);
    }

    public async Task DeleteAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        var held = await RequireAsync(id, ct);
        RequireFor(actor, (HeldDocumentKind)held.Kind);
        db.Remove(held);
        await uow.SaveChangesAsync(ct);
    }

    private static bool Allowed(Actor actor, HeldDocumentKind kind) => actor.Has(PermissionFor(kind));

    private static void RequireFor(Actor actor, HeldDocumentKind kind) => actor.Require(PermissionFor(kind));

    /// <summary>
    /// Any kind not matched above falls back to sales.quotes.
    /// </summary>
    private static string PermissionFor(HeldDocumentKind kind) => kind switch
    {
        HeldDocumentKind.Purchase => "purchases.receive",
        HeldDocumentKind.PurchaseOrder => "purchases.orders",
        HeldDocumentKind.StockIn or HeldDocumentKind.StockOut => "inventory.manage",
        HeldDocumentKind.SalesOrder => "sales.orders",
        HeldDocumentKind.Transfer => "inventory.transfers",
        HeldDocumentKind.SupplierCreditNote or HeldDocumentKind.PurchaseReturn => "purchases.returns",
        _ => "sales.quotes",
    };

    /// <summary>
    /// No soft-delete filter applies; DeleteAsync removes the row, so a later reopen, save or
    /// delete by that id fails with not-found.
    /// </summary>
    private async Task<HeldDocument> RequireAsync(Guid id, CancellationToken ct) =>
        await db.FirstOrDefaultAsync(db.Query<HeldDocument>().Where(h => h.Id == id), ct)
        ?? throw AppException.NotFound("held.not_found", "El documento en espera ya no existe (quizá alguien lo terminó).");

    private async Task<Dictionary<Guid, string>> UsersAsync(CancellationToken ct) =>
        (await db.ListAsync(db.Query<User>().Select(u => new { u.Id, u.DisplayName }), ct))
        .ToDictionary(u => u.Id, u => u.DisplayName);

    /// <summary>
    /// A user id missing from the dictionary yields an empty name rather than an error.
    /// </summary>
    private static HeldDocumentDto ToDto(HeldDocument h, Dictionary<Guid, string> users, bool withPayload = false) => new(
        h.Id, (HeldDocumentKind)h.Kind, h.Title, h.Summary, h.Total, h.Lines,
        users.GetValueOrDefault(h.UserId, ""), h.UpdatedUtc, withPayload ? h.Payload : null);
}
