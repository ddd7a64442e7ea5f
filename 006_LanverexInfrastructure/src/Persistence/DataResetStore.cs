using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Sales;
using Npgsql;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>
/// Borrado en cadena de los datos operativos para volver a cero (modo de
/// pruebas). Todo se hace en SQL directo (ExecuteSqlRawAsync/ExecuteDeleteAsync):
/// recorrer los agregados anidados para `RemoveRange` era demasiado lento
/// con datos reales.
///
/// Cada sentencia borra SOLO aquello que referencia el grupo elegido. Un
/// grupo que NO se elige se preserva tal cual.
/// </summary>
internal sealed class DataResetStore : IDataResetStore
{
    private static readonly ElectronicStatus[] Delivered = { ElectronicStatus.Sent, ElectronicStatus.Accepted };

    private readonly LanverexDbContext _db;
    public DataResetStore(LanverexDbContext db) => _db = db;

    /// <summary>
    /// Counts run one after another because a single DbContext does not allow concurrent queries.
    /// Inventory counts distinct products with non-zero stock, not stock rows: one product stocked
    /// in 3 warehouses counts as 1. Customers leaves out the final-consumer record.
    /// </summary>
    public async Task<IReadOnlyDictionary<DataResetGroup, long>> CountAsync(CancellationToken ct = default)
        => new Dictionary<DataResetGroup, long>
        {
            [DataResetGroup.Sales] = await _db.Set<Sale>().LongCountAsync(ct),
            [DataResetGroup.Purchases] = await _db.Set<PurchaseEntry>().LongCountAsync(ct),
            [DataResetGroup.Inventory] = await _db.Set<StockLevel>()
                .Where(s => s.Quantity != 0).Select(s => s.ProductId).Distinct().LongCountAsync(ct),
            [DataResetGroup.Catalog] = await _db.Set<Product>().LongCountAsync(ct),
            [DataResetGroup.Customers] = await _db.Set<Customer>().LongCountAsync(c => !c.IsFinalConsumer, ct),
            [DataResetGroup.Suppliers] = await _db.Set<Supplier>().LongCountAsync(ct),
            [DataResetGroup.Payroll] = await _db.Set<PayrollRun>().LongCountAsync(ct),
            [DataResetGroup.Employees] = await _db.Set<Employee>().LongCountAsync(ct),
            [DataResetGroup.Accounting] = await _db.Set<JournalEntry>().LongCountAsync(ct),
        };

    /// <summary>
    /// Cuenta las sesiones de caja abiertas.
    /// </summary>
    public Task<int> OpenSessionsAsync(CancellationToken ct = default) =>
        _db.Set<CashSession>().CountAsync(s => s.Status == CashSessionStatus.Open, ct);

    /// <summary>
    /// Only the chosen groups are deleted, and an empty set returns an empty result. Dependent rows
    /// go before the rows they reference so foreign keys never block a delete. The result maps each
    /// label to the rows it removed.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> ResetAsync(
        IReadOnlySet<DataResetGroup> groups, Guid userId, DateTime nowUtc, CancellationToken ct = default)
    {
        var deleted = new Dictionary<string, long>();
        // ExecuteDeleteAsync runs at once in the database and skips the change tracker, so no
        // SaveChanges is needed. Counts add up under the same label: if sales remove 3 warranties
        // and purchases remove 2, "Garantías" reports 5.
        async Task Del<T>(string label, IQueryable<T> rows) where T : class
        {
            var count = await rows.ExecuteDeleteAsync(ct);
            deleted[label] = deleted.GetValueOrDefault(label) + count;
        }
        IQueryable<T> Q<T>() where T : class => _db.Set<T>();
        // Applications reference advances, so they are deleted first.
        async Task DelAdvances(string label, AdvanceParty party)
        {
            await Del(label, Q<AdvanceApplication>().Where(a => a.Party == party));
            await Del(label, Q<Advance>().Where(a => a.Party == party));
        }
        bool Has(DataResetGroup g) => groups.Contains(g);

        // Lines, taxes, payments and layaways go before the sale headers they point to.
        if (Has(DataResetGroup.Sales))
        {
            await DelAdvances("Adelantos (clientes)", AdvanceParty.Customer);
            await Del("Garantías",
                _db.Set<Warranty>().Where(w => w.OriginSale != null));
            await Del("Unidades seriadas",
                _db.Set<ProductUnit>().Where(u => u.SoldInSale != null || u.OriginReceipt != null));

            await Del("Pagos de caja y transferencias programadas", _db.Set<ScheduledPayment>());
            await Del("Devoluciones", _db.Set<ReturnRefund>());
            await Del("Giros de envíos", _db.Set<ShippingRemittance>());
            await Del("Pagos TPV", _db.Set<PosPayment>());
            await Del("Impuestos de ventas", _db.Set<SaleTax>());
            await Del("Líneas de venta", _db.Set<SaleItem>());
            await Del("Pagos de caja", _db.Set<Payment>().Where(p => p.Transaction != null));
            await Del("Pedidos recibidos", _db.Set<SaleOrder>());
            // Layaway cash transactions are removed before the layaways themselves.
            await Del("Apartados (trazo de caja)", _db.Set<CashTransaction>()
                .Where(c => c.Kind == CashTransactionKind.Layaway));
            // This runs before the layaway rows are deleted.
            await ReleaseOpenLayawaysAsync(ct);
            await Del("Apartados", _db.Set<Layaway>());
            await Del("Cuotas", _db.Set<Installment>());
            await Del("Ventas (cabeceras)", _db.Set<Sale>());
        }

        if (Has(DataResetGroup.Purchases))
        {
            await DelAdvances("Adelantos (proveedores)", AdvanceParty.Supplier);
            await Del("Garantías",
                _db.Set<Warranty>().Where(w => w.OriginReceipt != null));
            // This is the same filter as in the sales block, so it still runs when only purchases
            // are chosen. If both groups are chosen, this pass finds nothing left.
            await Del("Unidades seriadas",
                _db.Set<ProductUnit>().Where(u => u.SoldInSale != null || u.OriginReceipt != null));

            await Del("Pagos a proveedores",
                _db.Set<Payment>().Where(p => p.DisbursementPurchaseId != null));
            await Del("Pagos de caja y transferencias programadas", _db.Set<ScheduledPayment>());
            await Del("Devoluciones", _db.Set<ReturnRefund>());
            await Del("Giros de envíos", _db.Set<ShippingRemittance>());
            await Del("Planes de pago a proveedores", _db.Set<SupplierPaymentPlan>());
            await Del("Impuestos de compras", _db.Set<DocumentTax>());
            await Del("Movimientos de cuentas bancarias", _db.Set<BankAccountMovement>()
                .Where(m => m.Origin == BankMovementOrigin.PaymentOut));
            await Del("Registros de devolución", _db.Set<ReturnRecord>());
            await Del("Líneas de reemplazo de devolución",
                _db.Set<ReplacementDocument>().Where(r => r.OriginSale == null));
            await Del("Notas de devolución a proveedores", _db.Set<CreditNote>());
            // This keeps only lines whose document is a purchase entry, so lines of other
            // documents stay. It must run before the headers are deleted, or the subquery would
            // match nothing.
            await Del("Líneas de compras", _db.Set<DocumentLine>()
                .Where(l => _db.Set<PurchaseEntry>().Any(e => e.Id == l.DocumentId)));
            await Del("Compras (cabeceras)", _db.Set<PurchaseEntry>());
        }

        // Labels whose statements removed no rows are left out.
        return deleted.Where(d => d.Value > 0).ToDictionary(d => d.Key, d => d.Value);
    }

    /// <summary>
    /// Libera los apartados abiertos para que el reset los borre limpio.
    /// </summary>
    private async Task ReleaseOpenLayawaysAsync(CancellationToken ct)
    {
        // Only the id and origin sale are read here. FindAsync then loads the full entity, or
        // returns the instance already tracked.
        var open = await _db.Set<Layaway>()
            .Where(l => l.Status == LayawayStatus.Open)
            .Select(l => new { l.Id, l.OriginSale })
            .ToListAsync(ct);

        foreach (var l in open)
        {
            // This records whether the context was already tracking this layaway before FindAsync.
            var before = _db.ChangeTracker.Entries<Layaway>()
                .Any(e => e.Entity.Id == l.Id);
            var layaway = await _db.Layaways.FindAsync([l.Id], ct);
            if (layaway is null) continue;

            // The status comes from the loaded entity, which may be an instance already tracked.
            var (orderId, posStation, reference) = layaway.Status switch
            {
                LayawayStatus.Applied => (layaway.OrderId, LayawayPosStation.Applied, layaway.Reference),
                LayawayStatus.Cancelled => (layaway.OrderId, LayawayPosStation.Cancelled, layaway.Reference),
                _ => (layaway.OrderId, (LayawayPosStation?)LayawayPosStation.Released, (string?)null),
            };
            // Cancel is only called on layaways that are still open.
            if (layaway.Status == LayawayStatus.Open)
            {
                layaway.Cancel();
            }

            layaway.AssignPosStation(posStation, reference);
            layaway.SetOriginatedSale(null);

            // A layaway tied to an order updates the order. Otherwise the link on its origin sale
            // is cleared.
            if (orderId is { } orderId2)
            {
                var order = await _db.SaleOrders.FindAsync([orderId2], ct);
                if (order is not null)
                {
                    order.AssignStation(SaleOrderStation.FinZ);
                }
            }
            else if (l.OriginSale is { } originSale)
            {
                var sale = await _db.Sales.FindAsync([originSale], ct);
                sale?.SetLayaway(null);
            }

            // Layaways that this method started tracking are set back to Unchanged, so they leave
            // no pending writes in the context.
            if (!before)
            {
                _db.ChangeTracker.Entries<Layaway>()
                    .First(e => e.Entity.Id == l.Id).State = EntityState.Unchanged;
            }
        }
    }

    /// <summary>
    /// Deja en el kardex un movimiento de apertura (tipo Ajuste) por cada
    /// saldo de inventario distinto de cero, con su cantidad y el costo del
    /// producto.
    /// </summary>
    private async Task InsertOpeningBalancesAsync(Guid userId, DateTime nowUtc, CancellationToken ct)
    {
        var sm = Map<StockMovement>();
        var stock = Map<StockLevel>();
        var product = Map<Product>();

        var values = new Dictionary<string, string>
        {
            ["Id"] = "gen_random_uuid()",
            ["OccurredUtc"] = "@now",
            ["ProductId"] = $"s.{stock.Col(nameof(StockLevel.ProductId))}",
            ["WarehouseId"] = $"s.{stock.Col(nameof(StockLevel.WarehouseId))}",
            ["Type"] = "@type",
            ["Quantity"] = $"s.{stock.Col(nameof(StockLevel.Quantity))}",
            ["UnitCost"] = $"p.{product.Col(nameof(Product.Cost))}",
            ["BalanceQuantity"] = $"s.{stock.Col(nameof(StockLevel.Quantity))}",
            ["AverageCost"] = $"p.{product.Col(nameof(Product.Cost))}",
            ["DocumentNumber"] = "@doc",
            ["Reason"] = "@reason",
            ["UserId"] = "@user",
        };

        var cols = new List<string>();
        var select = new List<string>();
        foreach (var p in sm.Entity.GetProperties())
        {
            if (values.TryGetValue(p.Name, out var expr))
            {
                cols.Add(sm.Col(p.Name));
                select.Add(expr);
            }
            else if (!p.IsNullable)
            {
                throw new InvalidOperationException(
                    $"Falta el valor de {p.Name} en el saldo inicial del kardex.");
            }
        }

        var sql = $"""
            INSERT INTO {sm.Table} ({string.Join(", ", cols)})
            SELECT {string.Join(", ", select)}
            FROM {stock.Table} s JOIN {product.Table} p ON p.{product.Col(nameof(Product.Id))} = s.{stock.Col(nameof(StockLevel.ProductId))}
            WHERE s.{stock.Col(nameof(StockLevel.Quantity))} <> 0
            """;

        await _db.Database.ExecuteSqlRawAsync(
            sql,
            new object[]
            {
                new NpgsqlParameter("now", nowUtc),
                new NpgsqlParameter("type", (int)StockMovementType.Adjustment),
                new NpgsqlParameter("doc", "SALDO INICIAL"),
                new NpgsqlParameter("reason", "Saldo al vaciar datos"),
                new NpgsqlParameter("user", userId),
            },
            ct);
    }

    /// <summary>
    /// Mapeo entidad → tabla y columnas tal como las nombra el modelo.
    /// </summary>
    private Mapping Map<T>()
    {
        var et = _db.Model.FindEntityType(typeof(T))!;
        var store = StoreObjectIdentifier.Table(et.GetTableName()!, et.GetSchema());
        return new Mapping(et, $"\"{et.GetSchema()}\".\"{et.GetTableName()}\"",
            p => $"\"{et.FindProperty(p)!.GetColumnName(store)}\"");
    }

    private sealed record Mapping(IEntityType Entity, string Table, Func<string, string> Col);
}
