using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server;

/// <summary>
/// Supplier directory + purchase orders + supplier payments. Suppliers
/// are tenant-wide records the UI shows in the OK-mode chips on the
/// purchase orders, goods receipts and inventory screens; POs and
/// supplier payments were desktop-shinobi DEFERRED migrations to PG1.
/// </summary>
public static partial class SupplierEndpoints
{
    public static void MapSupplierEndpoints(WebApplication app)
    {
        // RequireAuthorization on the group covers every route below. That includes purchase
        // orders, which are served at /suppliers/purchase-orders.
        var g = app.MapGroup("/suppliers").RequireAuthorization();

        // GET /suppliers?search= -- supplier directory. The client filters
        // visible rows (deleted/blocked) locally so anulados remain
        // auditable; search applies to name/tax id or id lookups.
        g.MapGet("/", async (
            string? search,
            InventoryOpsService s,
            CancellationToken ct) =>
        {
            return await s.SearchSuppliers(search, ct);
        });

        // GET /suppliers/paged?search=&skip=&take= -- server-search
        // fallback mirroring GET /products/paged. The client falls back to
        // this only when the local Dexie cache is empty and it is online.
        g.MapGet("/paged", async (
            string? search,
            int? skip,
            int? take,
            InventoryOpsService s,
            CancellationToken ct) =>
        {
            // Null skip and take pass through unchanged; this endpoint applies no bounds of its
            // own.
            return await s.ListSuppliersPaged(search, skip, take, ct);
        });

        // POST /suppliers -- create or update (r.Id used as key)
        g.MapPost("/", async (
            SaveSupplierRequest r,
            ClaimsPrincipal u,
            ActorResolver a,
            InventoryOpsService s,
            CancellationToken ct) =>
        {
            // Only the resolved actor's Name reaches SaveSupplier and is recorded as the saver.
            var supplierActor = await a.ResolveAsync(u, ct);
            return await s.SaveSupplier(r.Id, r.Name, r.TaxId, r.Phone, r.Email, r.Address, supplierActor.Name, ct);
        });

        // GET /purchase-orders?openOnly=&from=&to=&search=&take= -- the
        // recepciones home list. `openOnly` returns only 'borrador' OCs
        // (the "Mis órdenes" mode); `from`/`to` slice by issue date
        // (YYYY-MM-DD); `search` matches PO number or supplier name; `take`
        // defaults to 200, capped at 2000.
        g.MapGet("/purchase-orders", async (
            bool? openOnly,
            DateOnly? from,
            DateOnly? to,
            string? search,
            int? take,
            ClaimsPrincipal u,
            ActorResolver a,
            InventoryOpsService s,
            CancellationToken ct) =>
        {
            // The take argument arrives unchanged, so any default or cap is applied inside
            // ListPurchaseOrders. An unparseable from or to date is rejected by binding before
            // this handler runs.
            return await s.ListPurchaseOrders(openOnly, from, to, search, take, ct);
        });
    }
}
