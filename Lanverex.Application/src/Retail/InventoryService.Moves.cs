using System.Security.Cryptography;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Inventario perpetuo: existencias por
/// bodega mantenidas en línea con cada kardex, valuación a costo promedio ponderado
/// y la regla de aceptación. El costo unitario del movimiento y el costo
/// promedio del producto se devuelven en <see cref="StockResult"/> para que la factura
/// valore el consumo de forma consistente (promedio igual que hoy; PEPS pondrá aquí sus
/// capas además del promedio de referencia). No persiste: quien orquesta
/// llama a <c>SaveChangesAsync</c> — aquí se descarga un borrador de documento, una sola
/// transacción atómica (invariante T3). Cada producto se bloquea antes de
/// leer su existencia (invariante T1); productos sin inventario solo validan y no
/// generan movimiento.
/// </summary>
public sealed partial class InventoryService
{
    /// <summary>
    /// Mueve la existencia de un producto en una bodega: entrada
    /// (<see cref="MovementType.Purchase"/>, <see cref="MovementType.Return"/>),
    /// ajuste (<see cref="MovementType.Adjustment"/>), transferencia entre bodegas
    /// (<see cref="MovementType.Transfer"/> — una línea por lado) o salida (resto de
    /// tipos). <paramref name="signedQuantity"/> es positiva en entradas y negativa en
    /// salidas. Solo cambia el contexto
    /// en <see cref="IDataStore"/> (invariante T2): quien orquesta un flujo acumula varios
    /// movimientos y el documento los descarga con un único <c>SaveChangesAsync</c>
    /// (atomicidad, invariante T3); absorberlos también protege las notas de DIAN ya
    /// firmadas de un rollback.
    /// <para>
    /// Entradas con <paramref name="entryCost"/>: el costo unitario es también el de
    /// referencia para el promedio, así no hay que repetirlo en ambos. La quiebra sale a
    /// costo promedio. En salidas, un
    /// <see cref="ReturnToSupplier"/> arrastra su propio costo unitario en vez del
    /// promedio (una devolución de compra del mes pasado no vale el promedio de
    /// ahora). Productos sin control de inventario no generan movimiento y el
    /// resultado refleja el promedio actual.
    /// </para>
    /// </summary>
    public async Task<StockResult> MoveAsync(
        Product product, Guid warehouseId, decimal signedQuantity, MovementType type,
        string reason, decimal? entryCost, string documentNumber, Guid? documentId,
        Guid userId, StockOptions? options = null, CancellationToken ct = default)
    {
        options ??= new StockOptions();
        if (!product.TrackStock)
        {
            return new StockResult(product.Cost, Array.Empty<(Guid?, decimal)>(), Array.Empty<string>());
        }

        // Antes del lock: los borradores ya presentes al bodeguero corren primero.
        await unitOfWork.SaveChangesAsync(ct);

        // Entran al lock solo los productos de inventario: los que no tocan
        // stock nunca llegan aquí, no pagan el RMW ni hay hueco que colisione.
        await store.LockAsync(product, ct);

        // Reloj único del instante: cada efecto de la llamada comparte
        // exactamente la marca mientras el llamador siga mandando OccurredUtc.
        var when = options.OccurredUtc ?? clock.UtcNow;

        var level = await store.FirstOrDefaultAsync(store.Query<StockLevel>().Where(
            s => s.ProductId == product.Id && s.WarehouseId == warehouseId), ct);
        if (level is null)
        {
            level = new StockLevel(product.Id, warehouseId);
            store.Add(level);
        }

        var serials = (options.Serials ?? Array.Empty<string>())
            .Select(s => s.Trim().ToUpperInvariant())
            .Where(s => s.Length > 0).Distinct().ToList();
        if (product.TracksSerials && serials.Count != Math.Abs(signedQuantity))
        {
            throw new AppException(AppErrorKind.Validation, "serial.count",
                $"{product.Name} controla series: indique {Math.Abs(signedQuantity):0} " +
                "serie(s), una por unidad.");
        }

        if (product.TracksSerials && TraceabilityService.KeepsSerialsInReason(type))
        {
            reason = TraceabilityService.WithSerials(reason, serials);
        }

        if (signedQuantity > 0) // entrada a la bodega
        {
            var avgBefore = await AverageCostAsync(product, ct);
            var cost = options.LayerCost ?? entryCost ?? product.Cost;
            var remaining = await store.ListAsync(
                store.Query<CostLayer>().Where(l => l.ProductId == product.Id
                    && l.WarehouseId == warehouseId && l.Remaining < 0), ct);
            var shortage = CostLayer.Settle(remaining, signedQuantity);
            if (signedQuantity > shortage) // sobrante
            {
                store.Add(new CostLayer(product.Id, warehouseId, when,
                    signedQuantity - shortage, cost, documentNumber));
            }
            if (product.TracksSerials)
            {
                await EnterSerialsAsync(product, warehouseId, serials, type,
                    documentNumber, ct);
            }

            if (!product.TracksLots)
            {
                // El costo se escribe en la línea del movimiento en vez de acunar
                // un movimiento por lote.
                store.Add(StockMovement.Record(product, level, type, signedQuantity,
                    entryCost, when, documentNumber, documentId, reason, userId,
                    null, null, avgBefore));
                return new StockResult(cost, Array.Empty<(Guid? LotId, decimal)>(),
                    serials);
            }

            var inbound = await ResolveLotForEntryAsync(product, options, type, ct);
            // The lot may be new in this unit of work, so the entry goes through AllocateAsync,
            // which also raises the lot's balance in the warehouse.
            IReadOnlyList<(Guid? LotId, decimal Quantity)> lines = await AllocateAsync(product, inbound.Id, warehouseId,
                signedQuantity, ct);
            if (entryCost is { } correction)
            {
                if (correction < 0)
                {
                    throw new AppException(AppErrorKind.Validation, "inventory.cost_negative",
                        "El costo no puede ser negativo.");
                }
                product.SetCost(StockMovement.AverageCostAfterEntry(avgBefore,
                    product.Cost, signedQuantity, correction));
            }
            foreach (var (lotId, qty) in lines)
            {
                store.Add(StockMovement.Record(product, level, type, qty, null,
                    when, documentNumber, documentId, reason, userId, entryCost,
                    lotId, null));
            }
            return new StockResult(cost, lines, serials);
        }

        // Salida de la bodega.
        var signed = -signedQuantity;
        var existing = level.Quantity;
        var total = Math.Clamp(signed - Math.Max(0m, existing), 0m, signed);

        var layers = await store.ListAsync(
            store.Query<CostLayer>().Where(l => l.ProductId == product.Id
                && l.WarehouseId == warehouseId && l.Remaining > 0), ct);
        var inPools = signed - total;
        decimal lineCost = inPools > 0
            ? CostLayer.Consume(layers, inPools,
                // Lo que nunca pasó por ninguna pila (p.ej. el ajuste en cero de un
                // producto recién marcado como de inventario) consume el promedio,
                // y tampoco tiene origen que consultar.
                product.Cost, options.Return?.PurchaseNumber)
            : product.Cost;
        if (total > 0) // quiebra: falta existencia sin respaldo en pilas
        {
            store.Add(CostLayer.Shortage(product.Id, warehouseId, when, total,
                product.Cost, documentNumber));
            // Las unidades de quiebra se valoran a costo promedio.
            lineCost = Math.Round((lineCost * inPools + product.Cost * total)
                / signed, 4);
        }

        // Un ReturnToSupplier devuelve unidades compradas: valen lo que pagó
        // entonces (Return.UnitCost), no el costo promedio de hoy — ni lo que
        // falte para acabar de reconstituir la pila.
        var valuation = (await profiles.BusinessAsync(ct)).ValuationMethod == 2
            ? lineCost
            : product.Cost;
        if (options.Return is { } ret)
        {
            valuation = ret.UnitCost;
            product.SetCost(StockMovement.AverageCostAfterReturn(
                await AverageCostAsync(product, ct), product.Cost, signed, ret.UnitCost));
        }

        if (product.TracksSerials)
        {
            await ExitSerialsAsync(product, warehouseId, serials, type, options, ct);
        }

        IReadOnlyList<(Guid? LotId, decimal)> allocations = Array.Empty<(Guid? LotId, decimal)>();
        if (!product.TracksLots)
        {
            store.Add(StockMovement.Record(product, level, type, signedQuantity, null,
                when, documentNumber, documentId, reason, userId,
                valuation, null, null));
        }
        else
        {
            var allocated = await AllocateLotsAsync(product, warehouseId, signed,
                options.LotId, ct);
            allocations = allocated;
            foreach (var (lotId, qty) in allocated)
            {
                if (lotId is { } id)
                {
                    await ApplyLotAsync(id, warehouseId, -qty, ct);
                }
                store.Add(StockMovement.Record(product, level, type, -qty, null,
                    when, documentNumber, documentId, reason, userId,
                    valuation, lotId, null));
            }
        }

        if (total > 0)
        {
            RecordShortage(product, level, total, type, documentNumber, documentId,
                when, userId);
        }

        return new StockResult(valuation, allocations, serials);
    }

    /// <summary>Existencia del producto sobre la que se promedia su costo: la de todas sus bodegas
    /// más la que va en traslados.</summary>
    private async Task<decimal> AverageCostAsync(Product product, CancellationToken ct) =>
        (await store.ListAsync(store.Query<StockLevel>().Where(l => l.ProductId == product.Id)
            .Select(l => l.Quantity), ct)).Sum() + await InTransitAsync(product.Id, ct);
}
