using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

/// <summary>Los informes de negocio reales (ADR-0074, 0084 y 0085): ventas reales con su utilidad sobre su
/// CMP, y el balance de acciones. Viven en la aplicación —y no en <c>ProfitReport</c>— porque combinan ventas,
/// inventario y retiros, y el motor de informes no conoce el dominio del negocio (ADR-0018).</summary>
public sealed partial class BusinessReportService
{

    /// <summary>Concilia una operación con su contabilidad, documento a documento: el valor de la operación
    /// a cada corte contra su reflejo en el libro diario, y la diferencia.
    /// Entre las dos agendas no hay relación uno a uno —un traslado que cruza un corte puede
    /// causarse antes o después de afectar saldos—, así que el cruce se hace por el documento, en los dos sentidos. Una operación
    /// sin asiento, un asiento sin operación o un valor distinto a un corte cuadran cero en el balance de
    /// verificación y no se ven en él: este informe los saca a la luz, con el documento nombrado (ADR-0135).
    /// Una diferencia menor que una unidad se absorbe como redondeo; más, es diferencia.</summary>
    private static Reconciled Reconcile(string concept, string? account,
        List<DocValue> operation, List<DocValue> ledger, string noOperation)
    {
        // ToDictionary throws ArgumentException if a document key repeats, so each side must carry
        // at most one entry per document.
        var byOperation = operation.ToDictionary(o => o.Key, o => o);
        var byLedger = ledger.ToDictionary(l => l.Key, l => l);
        var differences = new List<Difference>();
        var rounded = 0; var redondeo = 0m;

        // The union reaches documents that exist on only one side, in either direction.
        foreach (var key in byOperation.Keys.Union(byLedger.Keys))
        {
            var o = byOperation.GetValueOrDefault(key); var l = byLedger.GetValueOrDefault(key);
            // Lo que se contabilizó a ese corte y lo que debía estar: sin asiento (o en 0), la diferencia es el valor entero.
            var ledgerValue = l?.ToCutoff ?? 0m; var operationValue = o?.ToCutoff ?? 0m;
            // Positive means the ledger holds more than the operation at the cutoff; negative
            // means less.
            var diff = ledgerValue - operationValue;
            if (diff == 0) continue;
            // The bound is strict. A gap of 0.40 is absorbed here, while exactly 1.00 is reported.
            // Absorbed gaps are counted and summed with their sign.
            if (Math.Abs(diff) < 1m) { rounded++; redondeo += diff; continue; }   // redondeo, no error
            // The first matching rule wins. A missing or zero operation is tested before a missing
            // ledger entry. The two cutoff cases apply when one side's full value equals the other
            // side's value at the cutoff while its own cutoff value falls short. For example,
            // operation 500 at cutoff, ledger 500 in all but 0 at cutoff.
            var reason = o is null || o.All == 0 ? noOperation
                : l is null || l.All == 0 ? "Documento sin asiento"
                : o.ToCutoff == l.All && l.ToCutoff != l.All ? "Causado después del corte"
                : l.ToCutoff == o.All && o.ToCutoff != o.All ? "Registrado después del corte"
                : "Valor distinto";
            // The key comes from the union, so at least one of the two is non-null.
            var any = l ?? o!;
            // The number comes from the operation first, while kind and party come from the ledger
            // first.
            differences.Add(new Difference(reason, (o ?? l)!.Number, l?.Kind ?? o!.Kind,
                o?.Date ?? l?.Date ?? any.Date, l?.Party ?? o?.Party, Math.Round(operationValue, 2), Math.Round(ledgerValue, 2)));
        }
        // The totals cover every entry, not only the differing ones, and are rounded after
        // summing.
        return new Reconciled(concept, account,
            Math.Round(operation.Sum(o => o.ToCutoff), 2), Math.Round(ledger.Sum(l => l.ToCutoff), 2),
            differences, rounded, Math.Round(redondeo, 2));
    }

    /// <summary>
    /// Both adjustment kinds share one label. Any unlisted kind falls back to the generic name.
    /// </summary>
    private static string MovementName(Lanverex.Domain.Inventory.MovementType t) => t switch
    {
        Lanverex.Domain.Inventory.MovementType.Initial => "Inventario inicial",
        Lanverex.Domain.Inventory.MovementType.Purchase => "Compra",
        Lanverex.Domain.Inventory.MovementType.Sale => "Venta",
        Lanverex.Domain.Inventory.MovementType.SaleReturn => "Devolución de venta",
        Lanverex.Domain.Inventory.MovementType.AdjustmentIn or Lanverex.Domain.Inventory.MovementType.AdjustmentOut => "Ajuste",
        Lanverex.Domain.Inventory.MovementType.LayawayReserve => "Apartado",
        Lanverex.Domain.Inventory.MovementType.LayawayRelease => "Apartado anulado",
        Lanverex.Domain.Inventory.MovementType.PhysicalCount => "Conteo físico",
        Lanverex.Domain.Inventory.MovementType.VoucherIn => "Ingreso de mercancía",
        Lanverex.Domain.Inventory.MovementType.VoucherOut => "Egreso de mercancía",
        Lanverex.Domain.Inventory.MovementType.PurchaseReturn => "Devolución a proveedor",
        Lanverex.Domain.Inventory.MovementType.PurchaseCorrection => "Corrección de compra",
        Lanverex.Domain.Inventory.MovementType.Void => "Anulación",
        _ => "Movimiento",
    };

    /// <summary>Las ventas del sitio en el rango, con los filtros de la consulta.</summary>
    private async Task<List<Lanverex.Domain.Sales.Sale>> SalesAsync(Ctx c,
        CancellationToken ct, bool byUser = false, bool byCustomer = false)
    {
        // The range is half-open, so a sale issued exactly at EndUtc belongs to the next range.
        var q = c.Site.Of(data.ReadOnlySplit<Lanverex.Domain.Sales.Sale>()
            .Where(s => s.IssuedUtc >= c.StartUtc && s.IssuedUtc < c.EndUtc));
        // User and customer filters apply only when the caller opts in. The others apply whenever
        // the query sets them.
        if (byUser && c.Q.UserId is Guid u) q = q.Where(s => s.UserId == u);
        if (byCustomer && c.Q.CustomerId is Guid cu) q = q.Where(s => s.CustomerId == cu);
        if (c.Q.RegisterId is Guid r) q = q.Where(s => s.RegisterId == r);
        if (c.Q.SellerId is Guid seller) q = q.Where(s => s.SellerId == seller);
        // true keeps only electronic sales, and false keeps every other fiscal status.
        if (c.Q.Electronic is bool e) q = q.Where(s => (s.FiscalStatus == FiscalStatus.Electronic) == e);
        if (c.Q.BranchId is Guid b) q = q.Where(s => s.BranchId == b);
        return await data.ListAsync(q, ct);
    }

    /// <summary>El costo de venta de una línea —con su signo; la devolución se contabiliza inversa (ADR-0020)—.</summary>
    private static decimal Cost(Lanverex.Domain.Sales.Sale s, Lanverex.Domain.Sales.SaleLine l) =>
        s.Sign * l.UnitCost * l.Quantity;

    /// <summary>La venta neta sin impuestos de una línea, con el signo de su documento.</summary>
    private static decimal Net(Lanverex.Domain.Sales.Sale s, Lanverex.Domain.Sales.SaleLine l) =>
        s.Sign * (l.Base + l.LiquorTax);

    /// <summary>La venta neta sin impuestos del documento (clientes y cajeros no reparten las líneas).</summary>
    private static decimal Net(Lanverex.Domain.Sales.Sale s) => s.Sign * (s.BaseTotal + s.LiquorTaxTotal);

    /// <summary>Si alguna línea lleva ICL, aclara que el ICL de los licores cuenta como venta sin impuestos,
    /// porque va dentro de su costo.</summary>
    private static void LiquorNote(ReportTable t, IEnumerable<Lanverex.Domain.Sales.SaleLine> lines)
    {
        // The note is added once, however many lines carry ICL.
        if (lines.Any(l => l.LiquorTax != 0)) t.Note("El ICL de los licores cuenta como venta sin impuestos, porque va dentro de su costo.");
    }

    /// <summary>Las celdas de contexto de un periodo, con su signo: facturas, devoluciones, bruto,
    /// descuentos, base, impuestos, total y el ticket promedio.</summary>
    private static object[] PeriodCells(IReadOnlyCollection<Lanverex.Domain.Sales.Sale> list) =>
    [
        list.Count(s => s.Kind == SaleKind.Sale),
        list.Count(s => s.Kind == SaleKind.Return),
        list.Sum(s => s.Sign * s.Gross),
        list.Sum(s => s.Sign * s.DiscountTotal),
        list.Sum(s => s.Sign * s.BaseTotal),
        list.Sum(s => s.Sign * (s.TaxTotal + s.LiquorTaxTotal)),
        list.Sum(s => s.Sign * s.Total),
        list.Count(s => s.Kind == SaleKind.Sale) == 0 ? 0m
            : list.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.Total) / list.Count(s => s.Kind == SaleKind.Sale),
    ];
}
