using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Hacer una preparación en tanda. Una producción es un movimiento propio, no
/// una venta ni una compra: consume los insumos de su receta y deja el producto
/// preparado entrando al costo de lo que consumió.
/// </summary>
public sealed class ProductionService(
    IDataStore data,
    IUnitOfWork uow,
    ITransactionRunner tx,
    INumberAllocator numbers,
    IAuditLog audit,
    IClock clock,
    InventoryService inventory,
    CatalogService catalog,
    ReferenceData reference,
    SiteScope sites)
{
    /// <summary>Un insumo, con la cantidad total que consumen las tandas.</summary>
    private sealed record Input(Product Product, decimal Quantity);

    /// <summary>
    /// Productos a los que se les puede abrir una tanda, con cuánto hay de cada uno.
    /// Incluye solo los que SE PREPARAN POR LOTES (es decir, no los que se ensamblan).
    /// </summary>
    public async Task<IReadOnlyList<ProducibleDto>> ProduciblesAsync(
        Actor actor, CancellationToken ct = default)
    {
        actor.Require("inventory.production");
        var products = await data.ListAsync(data.Query<Product>()
            .Where(p => p.ProducedInBatches && p.IsActive)
            .OrderBy(p => p.Name), ct);

        var ids = products.Select(p => p.Id).ToList();
        // Stock is summed over every warehouse in the actor's sites. A product with no stock rows
        // shows 0.
        var stock = (await data.ListAsync((await sites.ForAsync(actor, ct)).Of(data.Query<StockLevel>())
            .Where(s => ids.Contains(s.ProductId)), ct))
            .GroupBy(s => s.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Quantity));

        return products.Select(p => new ProducibleDto(p.Id, p.Code, p.Name, p.Unit,
            p.RecipeYield, stock.GetValueOrDefault(p.Id))).ToList();
    }

    /// <summary>
    /// Lo que se descuenta al producir <i>sin</i> producir: los ingredientes del último
    /// nivel con su disponibilidad y su costo unitario.
    /// </summary>
    public async Task<ProductionPreviewDto> PreviewAsync(
        Actor actor, ProduceRequest request, CancellationToken ct = default)
    {
        actor.Require("inventory.production");
        var (product, warehouseId, inputs) = await PlanAsync(actor, request, ct);

        // Availability here is only the chosen warehouse. More than one stock row for a product
        // there would make ToDictionary throw.
        var stock = (await data.ListAsync(data.Query<StockLevel>()
            .Where(s => s.WarehouseId == warehouseId), ct))
            .ToDictionary(s => s.ProductId, s => s.Quantity);

        var rows = inputs.Select(i => new ProductionInputDto(i.Product.Id,
            i.Product.Code, i.Product.Name, i.Product.Unit,
            Round(i.Quantity), stock.GetValueOrDefault(i.Product.Id),
            i.Product.Cost, Math.Round(i.Quantity * i.Product.Cost, 2))).ToList();

        var made = request.Batches * product.RecipeYield;
        var cost = rows.Sum(r => r.Total);
        return new ProductionPreviewDto(product.Id, product.Name, product.Unit,
            request.Batches, made, product.RecipeYield, rows, cost,
            made == 0 ? 0 : Math.Round(cost / made, 4),
            rows.All(r => !Tracked(inputs, r.ProductId) || r.Available >= r.Quantity));
    }

    /// <summary>Prepara las tandas y devuelve la línea de bitácora.</summary>
    public async Task<ProductionDto> ProduceAsync(
        Actor actor, ProduceRequest request, CancellationToken ct = default)
    {
        actor.Require("inventory.production");

        // Planning runs inside the transaction, so the recipe and warehouse read are the ones the
        // movements are written against.
        var id = await tx.RunAsync(async () =>
        {
            var (product, warehouseId, inputs) = await PlanAsync(actor, request, ct);

            // El número se asigna en la misma transacción que la bitácora: no hay falsos
            // consecutivos aunque se caiga a medio camino.
            var number = await numbers.NextAsync(SeriesKind.Production, ct);
            // The batch and its audit entry share one timestamp.
            var occurred = clock.UtcNow;
            var batch = new ProductionBatch(number, occurred, product.Id, product.Code,
                product.Name, product.Unit, request.Batches,
                request.Batches * product.RecipeYield, warehouseId,
                actor.UserId, actor.DisplayName, request.Notes);

            // All movements of this batch carry the same reason and reference so they can be
            // traced back to it.
            var reason = $"Producción {number}";

            // 1. Los insumos salen de stock, al costo promedio con que entraron.
            foreach (var input in inputs)
            {
                var spent = await inventory.RecordAsync(input.Product, warehouseId,
                    MovementType.ProductionUsed, -input.Quantity, entryCost: null, documentNumber: number,
                    documentId: batch.Id, reason: reason, userId: actor.UserId, ct: ct);
                // The line keeps the quantity rounded to 4 decimals, but stock was moved by the
                // unrounded amount. Step 2 records the finished goods at batch.UnitCost, so every
                // line must be added first.
                batch.AddLine(input.Product.Id, input.Product.Code, input.Product.Name,
                    input.Product.Unit, Round(input.Quantity), spent.UnitCost);
            }

            // 2. El producto se prepara a su costo: la suma de lo que le entra.
            await inventory.RecordAsync(product, warehouseId,
                MovementType.ProductionMade, batch.Quantity,
                entryCost: batch.UnitCost, documentNumber: number, documentId: batch.Id,
                reason: reason, userId: actor.UserId, ct: ct,
                new StockOptions(null, null, null, null, batch.UnitCost, null, null, null, null));

            data.Add(batch);
            audit.Add(new AuditEntry(occurred, "inventory.production", actor.UserId, null,
                actor.Terminal, $"{number}: {batch.Quantity:0.###} {product.Unit} de " +
                $"{product.Name} ({request.Batches:0.###} tanda(s)), costo {batch.TotalCost:N0}"));
            await uow.SaveChangesAsync(ct);
            return batch.Id;
        }, ct);

        // The batch is read again after the commit so the returned lines are the stored ones.
        return ToDto(await data.FirstOrDefaultAsync(
            data.Query<ProductionBatch>().Where(b => b.Id == id), ct)
            ?? throw new InvalidOperationException("La producción no quedó guardada."));
    }

    /// <summary>Las preparaciones del rango de fechas locales (inclusive).</summary>
    public async Task<IReadOnlyList<ProductionDto>> ListAsync(
        Actor actor, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        actor.Require("inventory.production");
        // A reversed range is swapped rather than rejected.
        if (to < from) (from, to) = (to, from);

        var zone = (await reference.BusinessAsync(ct)).TimeZoneId;
        var start = clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), zone);
        // The end is the local midnight after "to", excluded. For example, 1 to 3 covers the 1st
        // 00:00 up to the 4th 00:00 in the business time zone.
        var end = clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), zone);

        var batches = await data.ListAsync((await sites.ForAsync(actor, ct)).Of(data.Query<ProductionBatch>())
            .Where(b => b.OccurredUtc >= start && b.OccurredUtc < end)
            .OrderByDescending(b => b.OccurredUtc), ct);
        return batches.Select(ToDto).ToList();
    }

    /// <summary>
    /// Lo que gastan las tandas: los insumos de cada producto, sumados sobre toda la
    /// receta (anidados incluidos), con sus precios de HOY.
    /// </summary>
    private async Task<(Product Product, Guid WarehouseId, List<Input> Inputs)> PlanAsync(
        Actor actor, ProduceRequest request, CancellationToken ct)
    {
        // Zero, negative and more than 10000 batches are all rejected.
        if (request.Batches is not (> 0 and <= 10000))
            throw new AppException(AppErrorKind.Validation, "production.batches",
                "Indique cuántas tandas va a producir (más de cero).");

        var product = await data.FirstOrDefaultAsync(data.Query<Product>()
            .Where(p => p.Id == request.ProductId), ct)
            ?? throw AppException.NotFound("product.not_found", "El producto no existe.");
        if (!product.ProducedInBatches)
            throw AppException.Conflict("production.not_batch",
                $"{product.Name} no se produce por lotes. Márquelo así en su receta.");

        // La bodega de arriba que elige una sucursal es la que se descuenta — aun en una
        // cocina compartida no se van los insumos de otra tienda.
        var warehouseId = request.WarehouseId;
        // With no warehouse given, an actor limited to some sites uses its own default. An actor
        // who sees all sites gets the active default warehouse, then any active one, and otherwise
        // a conflict.
        if (warehouseId is null)
        {
            if (!(await sites.ForAsync(actor, ct)).IsAll)
                warehouseId = await inventory.DefaultWarehouseForAsync(actor, ct);
            else warehouseId = (await data.FirstOrDefaultAsync(
                data.Query<Warehouse>().Where(w => w.IsDefault && w.IsActive), ct))?.Id
                ?? (await data.FirstOrDefaultAsync(
                        data.Query<Warehouse>().Where(w => w.IsActive), ct)
                    ?? throw AppException.Conflict("warehouse.none",
                        "No hay bodega activa para producir.")).Id;
        }
        // This is checked even when the warehouse was chosen explicitly.
        await sites.RequireWarehouseAsync(actor, warehouseId!.Value, ct);

        // 1. La receta entera (anidados incluidos), y los insumos que descuenta
        //    plegados por producto.
        var tree = await catalog.RecipeTreeAsync([product.Id], ct);

        var totals = new Dictionary<Guid, decimal>();

        void Accumulate(Product recipe, decimal units, int depth)
        {
            // The top product is depth 0. Only kits that are unrolled add a level, so an
            // ingredient prepared in batches counts as stock and stops the descent.
            if (depth > 5)
                throw AppException.Conflict("recipe.depth",
                    $"La receta de {product.Name} anida más de 5 preparaciones.");

            foreach (var component in recipe.Components)
            {
                var input = tree.GetValueOrDefault(component.ComponentId)
                    ?? throw AppException.NotFound("kit.component_not_found",
                        "Un insumo de la receta ya no existe.");
                var quantity = units * recipe.PerUnit(component);

                // Un kit que no se produce por lotes se desenrolla hacia abajo: sus
                // componentes son los que salen de la bodega.
                if (input.Kind == ProductKind.Kit && !input.ProducedInBatches)
                {
                    Accumulate(input, quantity, depth + 1);
                    continue;
                }

                // One ingredient reached through several nested recipes is folded into one total,
                // so it gets one stock movement and one batch line.
                totals[input.Id] = totals.GetValueOrDefault(input.Id) + quantity;
            }
        }

        // Each batch yields RecipeYield units, and every component is scaled by these units. For
        // example, 3 batches × yield 12 = 36 units, and a component used at 0.25 per unit totals
        // 9.
        Accumulate(product, request.Batches * product.RecipeYield, 0);
        return (product, warehouseId.Value, totals
            .Select(t => new Input(tree[t.Key], t.Value)).OrderBy(i => i.Product.Name).ToList());
    }

    /// <summary>Si el insumo lleva control de existencias.</summary>
    private static bool Tracked(List<Input> inputs, Guid productId)
        => inputs.First(i => i.Product.Id == productId).Product.TrackStock;

    private static decimal Round(decimal quantity) => Math.Round(quantity, 4);

    /// <summary>
    /// Past batches report 0 available, since stock at that time is not kept.
    /// </summary>
    private static ProductionDto ToDto(ProductionBatch b) => new(b.Id, b.Number, b.OccurredUtc,
        b.ProductId, b.ProductCode, b.ProductName, b.Unit, b.Batches, b.Quantity, b.TotalCost,
        b.UnitCost, b.UserName, b.Notes, b.Lines.OrderBy(l => l.LineNo)
            .Select(l => new ProductionInputDto(l.ComponentId, l.Code, l.Name, l.Unit,
                l.Quantity, 0, l.UnitCost, l.Total)).ToList());
}
