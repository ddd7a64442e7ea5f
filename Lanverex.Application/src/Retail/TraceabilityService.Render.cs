/*
 * Turns stock movements into timeline events. Split keeps the movements the site may see and
 * counts the groups left out. Group merges the per-line movements of a document into one group.
 * ToEvent builds each event's title and detail from the TraceContext lookups, which must be loaded
 * first. Title maps a movement type to its label, and Join glues the non-blank parts with " · ".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class TraceabilityService
{
    // Los movimientos que el sitio puede ver (los traslados cuentan si ve el origen
    // o el destino) y cuántos grupos quedaron fuera.
    private static (List<StockMovement> Kept, int Hidden) Split(List<StockMovement> movements, TraceContext context,
        SiteFilter site)
    {
        // A site that sees everything keeps the list as is and hides nothing.
        if (site.IsAll) return (movements, 0);
        var kept = movements.Where(m => site.AllowsWarehouse(m.WarehouseId) ||
            (m.DocumentId is { } d && context.Transfers.TryGetValue(d, out var transfer) &&
            (site.AllowsWarehouse(transfer.FromWarehouseId) || site.AllowsWarehouse(transfer.ToWarehouseId)))).ToList();
        // Hidden counts groups, not movements. Example: 5 groups in all and 3 among the kept
        // movements gives 2.
        return (kept, Group(movements).Count() - Group(kept).Count());
    }

    /// <summary>
    /// Un documento con varias líneas deja un movimiento por línea: se agrupan por
    /// documento, tipo, bodega y razón sin series.
    /// </summary>
    private static IEnumerable<(StockMovement First, List<StockMovement> Movements)> Group(
        IEnumerable<StockMovement> movements) =>
        movements.OrderBy(m => m.OccurredUtc).ThenBy(m => m.Id)
            .GroupBy(m => (m.DocumentId, m.DocumentNumber, m.Type, m.WarehouseId, Reason: WithoutSerials(m.Reason)))
            .Select(g => (g.First(), g.ToList()));

    /// <summary>
    /// The lot history passes no serial and gets the summed quantity. The serial history passes the
    /// item and gets a null quantity. The detail starts as the reason without serials, and the
    /// cases below replace it only when the document is found in the context.
    /// </summary>
    private static TraceEventDto ToEvent(StockMovement first, List<StockMovement> moves, TraceContext c,
        SerialItem? serial, decimal? balance)
    {
        var doc = first.DocumentId;
        var title = Title(first.Type, WithoutSerials(first.Reason));
        var detail = WithoutSerials(first.Reason);
        switch (first.Type)
        {
            case MovementType.Purchase or MovementType.PurchaseCorrection:
                if (doc is { } purchaseId && c.Purchases.TryGetValue(purchaseId, out var purchase))
                    detail = Join($"Proveedor {purchase.Supplier}", purchase.Invoice is null ? null : $"factura {purchase.Invoice}");
                break;

            case MovementType.Sale:
                // The warranty date is added only when the serial was sold in this same sale.
                if (doc is { } saleId && c.Sales.TryGetValue(saleId, out var sale))
                    detail = Join($"Cliente {sale.CustomerName}",
                        serial?.WarrantyUntil is { } w && serial.SaleId == saleId
                            ? $"garantía hasta {w:dd/MM/yyyy}" : null);
                break;

            case MovementType.SaleReturn:
                // Returns are looked up in Sales too. The original sale's number comes from
                // OriginalSales, and the return's own reason is appended.
                if (doc is { } saleReturnId && c.Sales.TryGetValue(saleReturnId, out var saleReturn))
                    detail = Join($"Cliente {saleReturn.CustomerName}",
                        saleReturn.OriginalSaleId is { } o && c.OriginalSales.TryGetValue(o, out var on)
                            ? $"sobre la venta {on}" : null,
                        saleReturn.Reason);
                break;

            case MovementType.TransferOut or MovementType.TransferIn:
                // The transfer's notes are shown only when they start with the return-of-transfer
                // text.
                if (doc is { } dt && c.Transfers.TryGetValue(dt, out var t))
                    detail = Join($"{c.Warehouse(t.FromWarehouseId)} → {c.Warehouse(t.ToWarehouseId)}",
                        t.Notes is { } n && n.StartsWith("Devolución del traslado", StringComparison.Ordinal) ? n : null);
                break;

            case MovementType.PurchaseReturn:
                if (doc is { } purchaseReturnId && c.PurchaseReturns.TryGetValue(purchaseReturnId, out var purchaseReturn))
                    detail = Join($"Proveedor {purchaseReturn.Supplier}", purchaseReturn.Purchase is null ? null : $"compra {purchaseReturn.Purchase}");
                break;

            case MovementType.LayawayReserve or MovementType.LayawayRelease:
                // A release keeps its former detail after the customer, while a reserve shows only
                // the customer.
                if (doc is { } layawayId && c.Layaways.TryGetValue(layawayId, out var layaway))
                    detail = Join($"Cliente {layaway.CustomerName}",
                        first.Type == MovementType.LayawayRelease ? detail : null);
                break;
        }

        // The cast keeps the numeric value of the enum, so MovementType and StockMovementKind must
        // share values.
        return new TraceEventDto(
            first.OccurredUtc, (StockMovementKind)first.Type, title,
            first.DocumentNumber, c.Warehouse(first.WarehouseId), detail,
            c.User(first.UserId),
            serial == null ? moves.Sum(m => m.Quantity) : null,
            balance);
    }

    /// <summary>
    /// For TransferIn, the reason without serials must match one of these texts exactly. Any other
    /// reason reads as a received transfer.
    /// </summary>
    private static string Title(MovementType type, string? reason) => type switch
    {
        MovementType.Initial => "Inventario inicial",
        MovementType.Purchase => "Compra",
        MovementType.Sale => "Venta",
        MovementType.SaleReturn => "Devolución del cliente",
        MovementType.AdjustmentIn => "Ajuste de entrada",
        MovementType.AdjustmentOut => "Ajuste de salida",
        MovementType.TransferOut => "Traslado enviado",
        MovementType.TransferIn => reason switch
        {
            "Traslado anulado" => "Traslado anulado: vuelve al origen",
            "Rechazo de traslado aceptado" => "Rechazo aceptado: vuelve al origen",
            "Traslado corregido" => "Traslado corregido: vuelve al origen",
            _ => "Traslado recibido",
        },
        MovementType.LayawayReserve => "Apartado",
        MovementType.LayawayRelease => "Apartado anulado",
        MovementType.PhysicalCount => "Conteo físico",
        MovementType.VoucherIn => "Ingreso de inventario",
        MovementType.VoucherOut => "Egreso de inventario",
        MovementType.PurchaseReturn => "Devolución al proveedor",
        MovementType.PurchaseCorrection => "Corrección de compra",
        MovementType.Void => "Anulación",
        _ => "Movimiento",
    };

    /// <summary>
    /// Trims the non-blank parts and joins them. It gives null when no part has text. Example:
    /// ("Proveedor P", null, " compra 7 ") gives "Proveedor P · compra 7".
    /// </summary>
    private static string? Join(params string?[] parts) =>
        string.IsNullOrWhiteSpace(string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Trim()))) ? null : string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Trim()));

    /// <summary>
    /// Holds lookups keyed by id, loaded once per history. A missing key makes Warehouse and User
    /// return null rather than fail.
    /// </summary>
    private sealed class TraceContext
    {
        public Dictionary<Guid, string> Warehouses { get; init; } = new();
        public Dictionary<Guid, string> Users { get; init; } = new();
        public Dictionary<Guid, (string Supplier, string? Invoice)> Purchases { get; init; } = new();
        public Dictionary<Guid, SaleInfo> Sales { get; init; } = new();
        public Dictionary<Guid, string> OriginalSales { get; init; } = new();
        public Dictionary<Guid, TransferInfo> Transfers { get; init; } = new();
        public Dictionary<Guid, (string Supplier, string? Purchase)> PurchaseReturns { get; init; } = new();
        public Dictionary<Guid, LayawayInfo> Layaways { get; init; } = new();

        public string? Warehouse(Guid id) => Warehouses.GetValueOrDefault(id);
        public string? User(Guid? id) => id is { } u ? Users.GetValueOrDefault(u) : null;
    }
}
