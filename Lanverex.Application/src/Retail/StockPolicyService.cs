using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// El mínimo y el máximo de cada producto <b>en cada bodega</b> (PúblicoFase10). El máximo es una meta, no un tope: el
/// stock puede pasar de él; comprar para llegar a él es una decisión.
/// </summary>
public sealed class StockPolicyService(IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock, ReferenceData reference)
{
    /// <summary>Una bodega en una consulta, por la búsqueda de la vista: la misma, sin escribir ni quitar nada.</summary>
    public static async Task<Dictionary<Guid, StockPolicy>> ForWarehouseAsync(IDataStore data, Guid warehouseId, CancellationToken ct)
        => (await data.ListAsync(data.Query<StockPolicy>().Where(p => p.WarehouseId == warehouseId), ct)).ToDictionary(p => p.ProductId);

    public async Task<IReadOnlyList<StockPolicyDto>> GetAsync(Actor actor, Guid? warehouseId, string? search, CancellationToken ct = default)
    {
        // Holders of manage or transfers rights pass without needing view.
        RequireView(actor);
        IQueryable<StockPolicy> policies = data.Query<StockPolicy>();
        // Una bodega: la vista de esa bodega. Sin ella, la consola del patrón trae todas (el administrador fija
        // mínimos y máximos cuando recibe la mercancía, bodega por bodega).
        if (warehouseId is { } wid) policies = policies.Where(p => p.WarehouseId == wid);
        IQueryable<Product> products = data.Query<Product>().Where(p => p.DeletedUtc == null);
        if (!string.IsNullOrWhiteSpace(search))
        {
            string needle = Names.Upper(search.Trim());
            // The search term matches either the name or the code.
            products = products.Where(p => p.Name.Contains(needle) || p.Code.Contains(needle));
        }

        // At most 2000 joined rows reach ToDtosAsync, which does the ordering.
        var rows = await data.ListAsync(policies.Join(products, s => s.ProductId, p => p.Id, (s, p) => new { Policy = s, Product = p }).Take(2000), ct);
        return await ToDtosAsync([.. rows.Select(r => (r.Policy, r.Product))], ct);
    }

    public async Task<StockPolicyDto> SaveAsync(Actor actor, Guid? id, SaveStockPolicyRequest r, CancellationToken ct = default)
    {
        actor.Require("inventory.manage");
        Product product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Id == r.ProductId && p.DeletedUtc == null), ct) ?? throw AppException.NotFound("product.not_found", "Elija el producto.");
        if (!product.TrackStock) throw new AppException(AppErrorKind.Validation, "stock_policy.no_stock", $"{product.Name} no controla inventario: no lleva mínimo ni máximo.");
        Warehouse warehouse = await data.FirstOrDefaultAsync(data.Query<Warehouse>().Where(w => w.Id == r.WarehouseId && w.DeletedUtc == null), ct) ?? throw AppException.NotFound("warehouse.not_found", "Elija la bodega."); // activa o no: el mínimo de lo que aún hay

        // Guardar no es crear: con id se EDITA ese fijado -que ya existe-; sin él, el del producto y la bodega se TOMAN o se crean.
        StockPolicy? policy = null;
        if (id is { } existingId)
        {
            policy = await data.FirstOrDefaultAsync(data.Query<StockPolicy>().Where(p => p.Id == existingId), ct) ?? throw AppException.NotFound("stock_policy.not_found", "Ese mínimo y máximo ya no existe.");
            // Ni el producto ni la bodega se mueven: para cambiar a qué producto o bodega lo amarra, se elimina y se hace uno nuevo.
            if (policy.ProductId != r.ProductId || policy.WarehouseId != r.WarehouseId) throw new AppException(AppErrorKind.Validation, "stock_policy.fixed", "El producto y la bodega no se cambian: elimine este y cree uno nuevo para el otro producto o bodega.");
        }
        // With an id, policy is already set and this lookup is skipped. Without one, saving again
        // for the same product and warehouse edits the existing row instead of adding a second.
        policy ??= await data.FirstOrDefaultAsync(data.Query<StockPolicy>().Where(p => p.ProductId == r.ProductId && p.WarehouseId == r.WarehouseId), ct);
        if (policy == null)
        {
            policy = new StockPolicy(product.Id, warehouse.Id);
            data.Add(policy);
        }
        policy.Update(r.Min, r.Max, product);
        audit.Add(new AuditEntry(clock.UtcNow, "inventory.stock_policy_saved", actor.UserId, null, actor.Terminal, $"{product.Code} en {warehouse.Name}: mínimo {Show(policy.MinStock)}, máximo {Show(policy.MaxStock)}", null));
        await uow.SaveChangesAsync(ct);
        return (await ToDtosAsync([(policy, product)], ct))[0];
    }

    /// <summary>
    /// SUGERENCIA de una orden de transferencia entre bodegas (PúblicoFase18): lo que la bodega de destino NECESITA
    /// ahora -lo que le falta para llegar a su MÁXIMO, o su mínimo si no traza máximo- y LO QUE HAY: lo que la bodega
    /// de origen tiene arriba de su propio mínimo. PROPONE; quien confirma decide (lo que OC
    /// sugiere). La bodega recibe al llegar la orden, no antes: el disponible de destino es lo que tiene hoy.
    /// onlyBelowMin=true trae solo lo que ya está abajo del MÍNIMO -urgente-.
    /// </summary>
    public async Task<TransferSuggestionsDto> GetTransferSuggestionsAsync(Actor actor, Guid toWarehouseId, Guid? fromWarehouseId, bool onlyBelowMin, CancellationToken ct = default)
    {
        actor.Require("inventory.transfers");
        // Without an origin, the default warehouse from reference data is used.
        Guid fromId = fromWarehouseId ?? await reference.DefaultWarehouseIdAsync(ct);
        // This check runs before the lookup, so the one-entry dictionary that equal ids would
        // produce is never reached.
        if (fromId == toWarehouseId) throw new AppException(AppErrorKind.Validation, "transfer_suggestion.same", "La bodega de origen y la de destino deben ser distintas.");

        // Both warehouses come from one query, and inactive ones count as missing.
        List<Warehouse> asked = await data.ListAsync(data.Query<Warehouse>().Where(w => (w.Id == fromId || w.Id == toWarehouseId) && w.IsActive), ct);
        Dictionary<Guid, Warehouse> warehouses = asked.ToDictionary(w => w.Id);
        if (!warehouses.ContainsKey(toWarehouseId)) throw AppException.NotFound("warehouse.not_found", "La bodega de destino no existe o está inactiva.");
        if (!warehouses.ContainsKey(fromId)) throw AppException.NotFound("warehouse.not_found", "La bodega de origen no existe o está inactiva.");

        Dictionary<Guid, StockPolicy> policies = await ForWarehouseAsync(data, toWarehouseId, ct);
        Dictionary<Guid, StockPolicy> sourcePolicies = await ForWarehouseAsync(data, fromId, ct);
        List<Guid> withPolicy = policies.Keys.ToList();
        // A product qualifies through its own min or max, or through a policy at the destination.
        // Serial-tracked products never enter the list.
        List<Product> products = await data.ListAsync(data.Query<Product>().Where(p => p.TrackStock && p.IsActive && p.DeletedUtc == null && !p.TracksSerials && (p.MinStock != null || p.MaxStock != null || withPolicy.Contains(p.Id))), ct);
        List<Guid> ids = [.. products.Select(p => p.Id)];
        List<StockLevel> levels = await data.ListAsync(data.Query<StockLevel>().Where(s => (s.WarehouseId == toWarehouseId || s.WarehouseId == fromId) && ids.Contains(s.ProductId)), ct);
        // ToDictionary throws on a repeated key, so each product may have at most one stock level
        // per warehouse.
        Dictionary<Guid, decimal> stockIn = levels.Where(l => l.WarehouseId == toWarehouseId).ToDictionary(l => l.ProductId, l => l.Quantity);
        Dictionary<Guid, decimal> availableAt = levels.Where(l => l.WarehouseId == fromId).ToDictionary(l => l.ProductId, l => l.Quantity);

        List<TransferSuggestionDto> rows = [];
        foreach (Product product in products)
        {
            StockPolicy? policy = policies.GetValueOrDefault(product.Id);
            (decimal? min, decimal? max) = StockPolicy.Effective(product, policy);
            if (min == null && max == null) continue; // ni mínimo ni máximo: no deja qué recibir nunca, como OC.
            decimal stock = stockIn.GetValueOrDefault(product.Id);
            // A missing stock level reads as 0. Stock exactly at the minimum already counts as
            // below.
            bool below = min is { } m && stock <= m;
            if (onlyBelowMin && !below) continue; // urgente: solo lo que ya está bajo el mínimo; lo demás no se pide.
            // Example: a target of 20 with 7.5 on hand gives a need of 12.5, or 13 for whole-unit
            // products. Stock at or over the target gives 0, never a negative need.
            decimal need = Math.Max(0, StockPolicy.Target(min, max) - stock);
            if (!product.AllowsFraction) need = Math.Ceiling(need); // enteros no parten: el faltante también entero.
            // Stock equal to a minimum that is also the target leaves a need of 0, so there is
            // nothing to send.
            if (onlyBelowMin && need <= 0) continue; // bajo el mínimo sin mínimo propio: no hay piso con qué llenar.
            decimal at = availableAt.GetValueOrDefault(product.Id);
            (decimal? sourceMin, _) = StockPolicy.Effective(product, sourcePolicies.GetValueOrDefault(product.Id));
            // With no minimum at the source, all of its stock counts as spare. Example: 30 on hand
            // and a minimum of 12 give 18 above.
            decimal above = Math.Max(0, at - sourceMin.GetValueOrDefault()); // arriba de su PROPIO mínimo -el mínimo común entre supercentro y sede-
            // algo que aprender todavía del supercentro (reporte del admin: mandaba todo lo que pasaba de SU mínimo y quedaba sin con qué
            // surtir lo propio), no tanto como el disponible: el supercentro se queda lo que necesita para su piso.
            decimal suggested = Math.Min(need, above);
            // need was already rounded up, so the smaller value can still be a fraction of above.
            // Example: min(13, 9.6) = 9.6, floored to 9, which stays within what the source can
            // spare.
            if (!product.AllowsFraction) suggested = Math.Floor(suggested); // partir por abajo -la mercancía entera no se parte- sin pasar lo disponible.
            rows.Add(new TransferSuggestionDto(product.Id, product.Code, product.Name, product.Unit, stock, min, max, policy != null, need, above, suggested));
        }

        // true sorts after false, so descending puts rows with something to send first. Each group
        // is then sorted by name.
        List<TransferSuggestionDto> ordered = [.. rows.OrderByDescending(r => r.Suggested > 0).ThenBy(r => r.Name)];
        return new TransferSuggestionsDto(fromId, warehouses[fromId].Name, toWarehouseId, warehouses[toWarehouseId].Name, ordered);
    }

    private static void RequireView(Actor actor)
    {
        // Generar una orden es propuesta: la pide quien crea (inventory.transfers) y también quien manda (inventory.manage).
        if (actor.Has("inventory.manage") || actor.Has("inventory.transfers")) return;
        actor.Require("inventory.view");
    }

    // Lo que pasa al papel y a la consola: la bodega con su sede y el stock que pisa esa línea en esa bodega.
    private async Task<List<StockPolicyDto>> ToDtosAsync(IReadOnlyList<(StockPolicy Policy, Product Product)> rows, CancellationToken ct)
    {
        List<Guid> warehouseIds = [.. rows.Select(r => r.Policy.WarehouseId).Distinct()];
        List<Guid> productIds = [.. rows.Select(r => r.Product.Id).Distinct()];
        List<Warehouse> wh = await data.ListAsync(data.Query<Warehouse>().Where(w => warehouseIds.Contains(w.Id)), ct);
        Dictionary<Guid, Warehouse> warehouses = wh.ToDictionary(w => w.Id);
        List<Branch> br = await data.ListAsync(data.Query<Branch>(), ct);
        Dictionary<Guid, string> branches = br.ToDictionary(b => b.Id, b => b.Name);
        List<StockLevel> lv = await data.ListAsync(data.Query<StockLevel>().Where(s => warehouseIds.Contains(s.WarehouseId) && productIds.Contains(s.ProductId)), ct);
        // Keyed by product and warehouse together, so a product's stock in one warehouse never
        // leaks into another's line.
        Dictionary<(Guid Product, Guid Warehouse), decimal> stock = lv.ToDictionary(s => (s.ProductId, s.WarehouseId), s => s.Quantity);

        // Rows whose warehouse is deleted or missing are dropped. SaveAsync already rejected
        // deleted warehouses, so its [0] always finds a row.
        return [.. rows.Where(r => warehouses.TryGetValue(r.Policy.WarehouseId, out Warehouse? w) && w.DeletedUtc == null)
            .Select(r =>
            {
                Warehouse w = warehouses[r.Policy.WarehouseId];
                return new StockPolicyDto(r.Policy.Id, r.Product.Id, r.Product.Code, r.Product.Name, r.Product.Unit, w.Id, w.Name, branches.GetValueOrDefault(w.BranchId), r.Policy.MinStock, r.Policy.MaxStock, r.Product.MinStock, r.Product.MaxStock, stock.GetValueOrDefault((r.Product.Id, w.Id)));
            })
            .OrderBy(d => d.Warehouse).ThenBy(d => d.Name)];
    }

    /// <summary>
    /// A null value is shown as the product's own value. "0.###" keeps up to three decimals, so
    /// 12.5000 prints as "12.5".
    /// </summary>
    private static string Show(decimal? value) => value is { } v ? v.ToString("0.###") : "el del producto";
}
