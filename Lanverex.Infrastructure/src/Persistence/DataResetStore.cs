/*
 * Wipes operational data group by group, for a return to zero, and reports how much there is
 * before and how much went after. CountAsync and the three guard counts (open cash sessions,
 * delivered production invoices, delivered production payroll) give figures a caller can check
 * before calling ResetAsync. ResetAsync runs set-based deletes for each chosen group in a fixed
 * order and totals the removed rows under Spanish labels. When sales or purchases are wiped but
 * inventory is kept, InsertOpeningBalancesAsync rebuilds the stock ledger from current stock with
 * raw SQL. That SQL takes its table and column names from the EF model through Map. Every call
 * shares the one injected DbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Scales;
using Lanverex.Domain.Users;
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
    /// <summary>
    /// A fiscal document in either of these statuses counts as handed over; the two production
    /// guard counts filter on membership in this array.
    /// </summary>
    private static readonly ElectronicStatus[] Delivered = { ElectronicStatus.Sent, ElectronicStatus.Accepted };

    private readonly LanverexDbContext _db;
    public DataResetStore(LanverexDbContext db) => _db = db;

    /// <summary>
    /// Each count is awaited in turn on the same context, because a DbContext runs one operation at
    /// a time. InventoryZero counts distinct products with nonzero stock, not stock rows: a product
    /// stocked in two warehouses counts once. Customers leaves out the final-consumer record,
    /// matching the delete in ResetAsync.
    /// </summary>
    public async Task<IReadOnlyDictionary<DataResetGroup, long>> CountAsync(CancellationToken ct = default)
        => new Dictionary<DataResetGroup, long>
        {
            [DataResetGroup.Sales] = await _db.Set<Sale>().LongCountAsync(ct),
            [DataResetGroup.Purchases] = await _db.Set<PurchaseEntry>().LongCountAsync(ct),
            [DataResetGroup.InventoryZero] = await _db.Set<StockLevel>()
                .Where(s => s.Quantity != 0).Select(s => s.ProductId).Distinct().LongCountAsync(ct),
            [DataResetGroup.Products] = await _db.Set<Product>().LongCountAsync(ct),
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

    /// <summary>Facturas electrónicas ya entregadas a la DIAN en producción: esas no se borran.</summary>
    public Task<int> ProductionInvoicesAsync(CancellationToken ct = default) =>
        _db.Set<ElectronicDocument>().CountAsync(d => d.Environment == FiscalEnvironment.Production && Delivered.Contains(d.Status), ct);

    /// <summary>Lo mismo para la nómina electrónica.</summary>
    public Task<int> ProductionPayrollAsync(CancellationToken ct = default) =>
        _db.Set<PayrollElectronicDocument>().CountAsync(d => d.Environment == FiscalEnvironment.Production && Delivered.Contains(d.Status), ct);

    /// <summary>
    /// Groups not in the set are left untouched. The statement order matters: dependent rows
    /// (applications, voids, exchanges, prices) are deleted before the rows they point to, and
    /// payroll runs before employees.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> ResetAsync(
        IReadOnlySet<DataResetGroup> groups, Guid userId, DateTime nowUtc, CancellationToken ct = default)
    {
        // Keyed by display label, so several entity types that share a label add into one total.
        var deleted = new Dictionary<string, long>();
        // ExecuteDeleteAsync issues a single DELETE in the database without loading or tracking
        // entities. For example, 3 SaleDraft rows, 2 HeldDocument rows and 0 OfflineHeldSale rows
        // give "Ventas en espera" = 5.
        async Task Del<T>(string label, IQueryable<T> rows) where T : class
        {
            var count = await rows.ExecuteDeleteAsync(ct);
            deleted[label] = deleted.GetValueOrDefault(label) + count;
        }
        IQueryable<T> Q<T>() where T : class => _db.Set<T>();
        // Applications of the party's advances are deleted first, then the advances themselves,
        // both counted under the one label.
        async Task DelAdvances(string label, AdvanceParty party)
        {
            await Del(label, Q<AdvanceApplication>().Where(a => a.Party == party));
            await Del(label, Q<Advance>().Where(a => a.Party == party));
        }
        // Set lookup; an empty set makes every branch skip and the result empty.
        bool Has(DataResetGroup g) => groups.Contains(g);

        // Each group removes what DataResetService's catalogue says; lines, payments and counts go with their
        // document (their foreign keys cascade).
        if (Has(DataResetGroup.Sales))
        {
            await DelAdvances("Anticipos (clientes)", AdvanceParty.Customer);
            await Del("Ventas y devoluciones", Q<Sale>());
            await Del("Ventas en espera", Q<SaleDraft>());
            await Del("Ventas en espera", Q<HeldDocument>());
            await Del("Ventas en espera", Q<OfflineHeldSale>());
            await Del("Cotizaciones", Q<Quote>());
            await Del("Apartados", Q<Layaway>());
            await Del("Turnos de caja", Q<CashSession>());
            await Del("Turnos de caja", Q<CashSessionDenomination>());
            // Movement voids go before the cash movements themselves.
            await Del("Movimientos de caja", Q<CashMovementVoid>());
            await Del("Movimientos de caja", Q<CashMovement>());
            await Del("Recibos de caja", Q<CashReceipt>());
            await Del("Anulaciones", Q<DocumentVoid>());
            await Del("Pedidos del restaurante", Q<DiningOrder>());
            await Del("Comandas", Q<KitchenTicket>());
            await Del("Reservas", Q<Reservation>());
            await Del("Tiquetes de balanza", Q<ScaleTicket>());
            await Del("Tarjetas regalo", Q<GiftCardMovement>());
            await Del("Tarjetas regalo", Q<GiftCard>());
            await Del("Puntos", Q<LoyaltyMovement>());
            await Del("Usos de cupones", Q<CouponRedemption>());
            await Del("Cartera de clientes", Q<AccountEntry>());
            await Del("Deudas manuales", Q<ManualDebt>());
            // Exchanges go before their electronic documents. This delete has no environment
            // filter; ProductionInvoicesAsync is the separate count of delivered production
            // documents.
            await Del("Factura electrónica de pruebas", Q<ElectronicDocumentExchange>());
            await Del("Factura electrónica de pruebas", Q<ElectronicDocument>());
            await Del("Documentos fiscales", Q<FiscalDeviceDocument>());
            await Del("Documentos fiscales", Q<DigitalPrinterDocument>());
            await Del("Documentos fiscales", Q<FreeFormDocument>());
        }

        if (Has(DataResetGroup.Purchases))
        {
            await DelAdvances("Anticipos (proveedores)", AdvanceParty.Supplier);
            await Del("Compras", Q<PurchaseEntry>());
            await Del("Correcciones de compras", Q<PurchaseCorrection>());
            await Del("Órdenes de compra", Q<PurchaseOrder>());
            await Del("Devoluciones a proveedores", Q<PurchaseReturn>());
            await Del("Cuentas por pagar", Q<SupplierAccountEntry>());
            await Del("Pagos a proveedores", Q<SupplierPayment>());
            await Del("Comprobantes de retención", Q<WithholdingVoucher>());
        }

        // Stock rows are kept with their quantity set to zero in one UPDATE; the ledger and every
        // record derived from it go.
        if (Has(DataResetGroup.InventoryZero))
        {
            // Updated rows are not added to the result, so zeroed stock does not appear among the
            // labels.
            await _db.Set<StockLevel>().ExecuteUpdateAsync(u => u.SetProperty(x => x.Quantity, 0m), ct);
            await Del("Kardex", Q<StockMovement>());
            await Del("Capas de costo", Q<CostLayer>());
            await Del("Lotes", Q<LotStock>());
            await Del("Lotes", Q<Lot>());
            await Del("Seriales", Q<SerialItem>());
            await Del("Ajustes", Q<InventoryAdjustment>());
            await Del("Conteos", Q<PhysicalCount>());
            await Del("Traslados", Q<StockTransfer>());
            await Del("Ingresos y egresos", Q<InventoryVoucher>());
            await Del("Producción", Q<ProductionBatch>());
            await Del("Faltantes", Q<StockShortage>());
        }
        else if (Has(DataResetGroup.Sales) || Has(DataResetGroup.Purchases))
        {
            // Las existencias quedan como están: el kardex de los documentos borrados se reemplaza por el saldo de
            // apertura de cada existencia.
            await Del("Kardex", Q<StockMovement>());
            // The whole ledger was just deleted, including movements not tied to the removed
            // documents. It is rebuilt as one opening movement per nonzero stock level. For
            // example, 12 units in warehouse A give one movement with Quantity 12, BalanceQuantity
            // 12 and the product's cost. These inserts are not counted in the result.
            await InsertOpeningBalancesAsync(userId, nowUtc, ct);
        }

        // Prices, rules, stock levels, policies and kitchen info are removed before the products
        // they belong to.
        if (Has(DataResetGroup.Products))
        {
            await Del("Precios", Q<ProductPrice>());
            await Del("Precios", Q<PresentationPrice>());
            await Del("Reglas de precio", Q<PriceRule>());
            await Del("Existencias", Q<StockLevel>());
            await Del("Políticas de existencias", Q<StockPolicy>());
            await Del("Cocina", Q<ProductKitchenInfo>());
            await Del("Productos", Q<Product>());
        }

        // The final-consumer customer survives, which keeps CountAsync and the delete in
        // agreement.
        if (Has(DataResetGroup.Customers))
            await Del("Clientes", Q<Customer>().Where(c => !c.IsFinalConsumer));
        if (Has(DataResetGroup.Suppliers))
            await Del("Proveedores", Q<Supplier>());

        // Employee advances and their applications go first, then payments before the runs they
        // pay.
        if (Has(DataResetGroup.Payroll))
        {
            await DelAdvances("Anticipos (empleados)", AdvanceParty.Employee);
            await Del("Pagos de nómina", Q<PayrollPayment>());
            await Del("Liquidaciones", Q<PayrollRun>());
            await Del("Novedades", Q<PayrollNovelty>());
            await Del("Marcaciones", Q<TimeClockEntry>());
            // As with invoices, no environment filter; ProductionPayrollAsync counts the delivered
            // production ones.
            await Del("Nómina electrónica de pruebas", Q<PayrollElectronicDocument>());
        }

        // Placed after payroll, so when both groups are chosen the runs, novelties and clock
        // entries are already gone.
        if (Has(DataResetGroup.Employees))
        {
            await Del("Conceptos fijos", Q<EmployeeRecurringItem>());
            await Del("Empleados", Q<Employee>());
        }

        if (Has(DataResetGroup.Accounting))
        {
            await Del("Comprobantes contables", Q<JournalEntry>());
            await Del("Cierres de periodo", Q<AccountingLock>());
        }

        // Labels that removed nothing are dropped.
        return deleted.Where(d => d.Value > 0).ToDictionary(d => d.Key, d => d.Value);
    }

    /// <summary>
    /// Deja en el kardex un movimiento de apertura (tipo Ajuste) por cada
    /// saldo de inventario distinto de cero, con su cantidad y el costo del
    /// producto.
    /// </summary>
    private async Task InsertOpeningBalancesAsync(Guid userId, DateTime nowUtc, CancellationToken ct)
    {
        // Physical names come from the model, so the raw SQL keeps up with table and column
        // naming.
        var sm = Map<StockMovement>();
        var stock = Map<StockLevel>();
        var product = Map<Product>();

        // Keys are StockMovement property names. Values are SQL expressions: "s." is the stock
        // row, "p." its product, and "@" a parameter. Quantity and BalanceQuantity both take the
        // stock quantity; UnitCost and AverageCost both take the product cost.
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
        // Walks every mapped property in model order. A listed property becomes a column/value
        // pair, and a nullable unlisted one is left to its default. A required unlisted one throws
        // before any SQL runs, so a new required StockMovement column fails here. Keys that match
        // no property are ignored.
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

        // One inserted row per stock level with nonzero quantity. The inner join skips stock rows
        // whose product does not exist.
        var sql = $"""
            INSERT INTO {sm.Table} ({string.Join(", ", cols)})
            SELECT {string.Join(", ", select)}
            FROM {stock.Table} s JOIN {product.Table} p ON p.{product.Col(nameof(Product.Id))} = s.{stock.Col(nameof(StockLevel.ProductId))}
            WHERE s.{stock.Col(nameof(StockLevel.Quantity))} <> 0
            """;

        // Constants travel as Npgsql parameters. The movement type is stored as the integer value
        // of MovementType.Initial.
        await _db.Database.ExecuteSqlRawAsync(
            sql,
            new object[]
            {
                new NpgsqlParameter("now", nowUtc),
                new NpgsqlParameter("type", (int)MovementType.Initial),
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
        // The null-forgiving operator means an unmapped T surfaces as an exception on the next
        // line, not as null.
        var et = _db.Model.FindEntityType(typeof(T))!;
        // GetColumnName needs the store object, because a property's column name is resolved per
        // table.
        var store = StoreObjectIdentifier.Table(et.GetTableName()!, et.GetSchema());
        // Names are double-quoted for PostgreSQL, which keeps their exact case. Col throws for a
        // property name the entity does not have.
        return new Mapping(et, $"\"{et.GetSchema()}\".\"{et.GetTableName()}\"",
            p => $"\"{et.FindProperty(p)!.GetColumnName(store)}\"");
    }

    /// <summary>
    /// Entity drives the property walk; Table and Col return names ready to paste into SQL.
    /// </summary>
    private sealed record Mapping(IEntityType Entity, string Table, Func<string, string> Col);
}
