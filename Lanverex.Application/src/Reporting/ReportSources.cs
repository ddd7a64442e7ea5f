/*
 * Turns each named report source into a ready table: a fixed list of column definitions plus one
 * row of values per record, with display labels and enum texts resolved here. LoadAsync picks the
 * source by key, stores the caller's branch filter in instance state, reads the business time zone
 * and runs the source's loader. Most loaders turn the report period into a UTC range, query the
 * data store, and convert instants back to local time for display. The branch filter is only
 * honoured by loaders that call Mine or check it directly, and it must be stored before the loader
 * runs.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting;

/// <summary>
/// Entrega a un informe guardado las tablas que le pide la plantilla, ya
/// armadas.
///
/// <para>Cada <c>key</c> es una fuente; de cada una sale la lista de las
/// columnas que el editor ofrece (<see cref="List"/>) y la carga filtrada por el
/// periodo (<see cref="LoadAsync"/>).</para>
///
/// <para>Las etiquetas de las columnas se resuelven aquí, no en la plantilla.</para>
/// </summary>
public sealed class ReportSources(IDataStore data, IClock clock, ReferenceData reference)
{
    // La lista de fuentes se construye una sola vez y se deja guardada; el filtro
    // por sucursal depende de cada carga y no forma parte de lo que se guarda.
    private IReadOnlyList<Source>? _sources;
    // El filtro de sucursal de la carga en curso: lo aplican `Mine` y la fuente
    // de existencias.
    private SiteFilter? _site;

    /// <summary>
    /// Builds one column definition; a column is plain text unless a type is passed.
    /// </summary>
    private static ReportFieldDto F(string name, string label, ReportFieldType type = ReportFieldType.Text) =>
        new(name, label, type);

    /// <summary>
    /// The source list is built the first time it is needed and then reused by every later List,
    /// Find and LoadAsync call on this instance.
    /// </summary>
    private IReadOnlyList<Source> All => _sources ??= Build();

    /// <summary>
    /// Returns the descriptions of all sources in the order Build declares them.
    /// </summary>
    public IReadOnlyList<ReportSourceDto> List() => All.Select(s => s.Info).ToList();

    /// <summary>
    /// The key match ignores case, so "Ventas" finds "ventas"; returns null rather than throwing
    /// when no source matches.
    /// </summary>
    public ReportSourceDto? Find(string key) =>
        All.FirstOrDefault(s => string.Equals(s.Info.Key, key, StringComparison.OrdinalIgnoreCase))?.Info;

    /// <summary>
    /// Each row's values are in the same order as the source's Fields, so the two are returned
    /// together and must stay aligned.
    /// </summary>
    public async Task<ReportDataSet> LoadAsync(string key, ReportPeriod period, CancellationToken ct = default, SiteFilter? site = null)
    {
        // An unknown key is reported as a validation error, not as an empty table.
        var source = All.FirstOrDefault(s => string.Equals(s.Info.Key, key, StringComparison.OrdinalIgnoreCase))
            ?? throw new AppException(AppErrorKind.Validation, "report.source", "La fuente de datos del reporte no existe.");

        // Set before the loader runs, because Mine and the stock source read _site while loading;
        // a null site leaves every query unfiltered.
        _site = site;

        // The time zone is read on every load and passed to the loader, which uses it both for the
        // period range and for converting instants to local time.
        var tz = (await reference.BusinessAsync(ct)).TimeZoneId;
        var rows = await source.Load(period, tz, ct);

        return new ReportDataSet(source.Info.Fields, rows);
    }

    // Las fechas del periodo son días de negocio; se convierten al rango de
    // instantes UTC que cubren esos días en la zona del negocio.
    private (DateTime From, DateTime To) Utc(ReportPeriod p, string tz)
    {
        // Swaps reversed dates so that a period given back to front still yields a forward range.
        var from = p.To < p.From ? p.To : p.From;
        var to = p.To < p.From ? p.From : p.To;

        // The end is midnight of the day after the last day, and loaders compare with < end. For
        // days 1 to 3 of a month, the range runs from local midnight of day 1 to local midnight of
        // day 4, so all of day 3 is included.
        return (clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), tz),
                clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), tz));
    }

    /// <summary>
    /// Converts a stored UTC instant to the business's local clock; loaders derive both the
    /// date-time column and the day column from this value.
    /// </summary>
    private DateTime Local(DateTime utc, string tz) => clock.ToLocal(utc, tz);

    /// <summary>
    /// With no site filter the query is returned unchanged; otherwise the filter narrows it to the
    /// allowed sales.
    /// </summary>
    private IQueryable<Sale> Mine(IQueryable<Sale> q) => _site?.Of(q) ?? q;

    private IQueryable<StockMovement> Mine(IQueryable<StockMovement> q) => _site?.Of(q) ?? q;

    private IQueryable<PurchaseEntry> Mine(IQueryable<PurchaseEntry> q) => _site?.Of(q) ?? q;

    /// <summary>
    /// Any kind other than Sale is labelled as a return.
    /// </summary>
    private static string Kind(SaleKind k) => k == SaleKind.Sale ? "Venta" : "Devolución";

    /// <summary>
    /// The label is the Spanish name of the payment method; a value not listed falls back to the
    /// enum's own name instead of failing.
    /// </summary>
    private static string Method(PaymentMethod m) => m switch
    {
        PaymentMethod.Cash => "Efectivo",
        PaymentMethod.Card => "Tarjeta",
        PaymentMethod.Transfer => "Transferencia",
        PaymentMethod.GiftCard => "Tarjeta regalo",
        PaymentMethod.StoreCredit => "Bono",
        PaymentMethod.PayLater => "Crédito",
        PaymentMethod.CustomerCredit => "Saldo a favor",
        PaymentMethod.Advance => "Anticipo",
        PaymentMethod.Other => "Otro",
        _ => m.ToString()
    };

    /// <summary>
    /// Same fallback as Method: a movement type with no label shows its enum name.
    /// </summary>
    private static string Movement(MovementType t) => t switch
    {
        MovementType.Initial => "Saldo inicial",
        MovementType.Purchase => "Compra",
        MovementType.Sale => "Venta",
        MovementType.SaleReturn => "Devolución de venta",
        MovementType.AdjustmentIn => "Ajuste de entrada",
        MovementType.AdjustmentOut => "Ajuste de salida",
        MovementType.TransferOut => "Traslado (sale)",
        MovementType.TransferIn => "Traslado (entra)",
        MovementType.LayawayReserve => "Apartado",
        MovementType.LayawayRelease => "Apartado anulado",
        MovementType.PhysicalCount => "Conteo físico",
        MovementType.VoucherIn => "Comprobante de ingreso",
        MovementType.VoucherOut => "Comprobante de egreso",
        MovementType.PurchaseReturn => "Devolución a proveedor",
        MovementType.PurchaseCorrection => "Corrección de compra",
        MovementType.Void => "Anulación",
        _ => t.ToString()
    };

    /// <summary>
    /// Loads every category at once so that row builders can look up names in memory.
    /// </summary>
    private async Task<Dictionary<Guid, string>> CategoriesAsync(CancellationToken ct) =>
        (await data.ListAsync(data.Query<Category>(), ct)).ToDictionary(c => c.Id, c => c.Name);

    // El nombre de cada caja junto con el de su sucursal.
    private async Task<Dictionary<Guid, (string Register, string Branch)>> RegistersAsync(CancellationToken ct)
    {
        // A register whose branch id has no match gets an empty branch name.
        var branches = (await data.ListAsync(data.Query<Branch>(), ct)).ToDictionary(b => b.Id, b => b.Name);

        return (await data.ListAsync(data.Query<CashRegister>(), ct))
            .ToDictionary(r => r.Id, r => (r.Name, branches.GetValueOrDefault(r.BranchId, "")));
    }

    /// <summary>
    /// Every warehouse name is keyed by id, for lookups while rows are built.
    /// </summary>
    private async Task<Dictionary<Guid, string>> WarehousesAsync(CancellationToken ct) =>
        (await data.ListAsync(data.Query<Warehouse>(), ct)).ToDictionary(w => w.Id, w => w.Name);

    /// <summary>
    /// Each Source pairs a description (key, title, help text, flag and columns) with a loader. The
    /// flag is true exactly for the sources whose loader filters by the period. Adding or
    /// reordering a column means changing the field list and the row array in the same way.
    /// </summary>
    private IReadOnlyList<Source> Build() =>
    [
        // ─────────────────────────── Ventas ───────────────────────────

        new Source(
            new ReportSourceDto("ventas", "Ventas (documentos)",
                "Una fila por venta o devolución del periodo, con cliente, cajero y totales.", true,
            [
                F("Numero", "Número"), F("Fecha", "Fecha", ReportFieldType.DateTime), F("Dia", "Día", ReportFieldType.Date),
                F("Tipo", "Tipo"), F("Cliente", "Cliente"), F("DocumentoCliente", "Documento del cliente"),
                F("Cajero", "Cajero"), F("Caja", "Caja"), F("Sucursal", "Sucursal"),
                F("Electronica", "Electrónica", ReportFieldType.Boolean), F("Bruto", "Bruto", ReportFieldType.Money),
                F("Descuento", "Descuento", ReportFieldType.Money), F("Base", "Base", ReportFieldType.Money),
                F("Impuesto", "Impuesto", ReportFieldType.Money), F("Propina", "Propina", ReportFieldType.Money),
                F("Total", "Total", ReportFieldType.Money), F("Icl", "ICL", ReportFieldType.Money)
            ]),
            async (p, tz, ct) =>
            {
                // The sales source needs register names and branch names, both loaded whole before
                // the sales query.
                var (start, end) = Utc(p, tz);
                var registers = await RegistersAsync(ct);
                // The branch shown comes from the sale's own BranchId, not from the register's
                // branch.
                var branches = (await data.ListAsync(data.Query<Branch>(), ct)).ToDictionary(b => b.Id, b => b.Name);

                // Keeps sales issued inside the half-open UTC range, narrowed by the site filter
                // and ordered by issue time so rows come out chronologically.
                var sales = await data.ListAsync(Mine(data.Query<Sale>())
                    .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end).OrderBy(s => s.IssuedUtc), ct);

                return sales.Select(s =>
                {
                    var issued = Local(s.IssuedUtc, tz);
                    // When the register id is unknown the default tuple is returned, so the Caja
                    // cell is null rather than an error.
                    var caja = registers.GetValueOrDefault(s.RegisterId);

                    // Every money column is multiplied by the sale's Sign, so a sale whose Sign is
                    // negative contributes negated amounts and sums over the column net them out.
                    return (object[])
                    [
                        s.Number, issued, DateOnly.FromDateTime(issued), Kind(s.Kind), s.CustomerName,
                        s.CustomerDocument, s.UserName, caja.Register, branches.GetValueOrDefault(s.BranchId, ""),
                        s.FiscalStatus == FiscalStatus.Electronic, s.Sign * s.Gross, s.Sign * s.DiscountTotal,
                        s.Sign * s.BaseTotal, s.Sign * s.TaxTotal, s.Sign * s.Tip, s.Sign * s.Total, s.Sign * s.LiquorTaxTotal
                    ];
                }).ToList();
            }),

        new Source(
            new ReportSourceDto("ventas-productos", "Ventas por producto (líneas)",
                "Una fila por producto vendido o devuelto en el periodo.", true,
            [
                F("Numero", "Número"), F("Fecha", "Fecha", ReportFieldType.DateTime), F("Dia", "Día", ReportFieldType.Date),
                F("Tipo", "Tipo"), F("Codigo", "Código"), F("Producto", "Producto"), F("Categoria", "Categoría"),
                F("Unidad", "Unidad"), F("Cantidad", "Cantidad", ReportFieldType.Number), F("PrecioUnitario", "Precio unitario", ReportFieldType.Money),
                F("Descuento", "Descuento", ReportFieldType.Money), F("Base", "Base", ReportFieldType.Money),
                F("Impuesto", "Impuesto", ReportFieldType.Money), F("Tarifa", "Tarifa de impuesto", ReportFieldType.Number),
                F("Total", "Total", ReportFieldType.Money), F("Cajero", "Cajero"), F("Cliente", "Cliente"),
                F("Icl", "ICL", ReportFieldType.Money)
            ]),
            async (p, tz, ct) =>
            {
                var (start, end) = Utc(p, tz);
                var categories = await CategoriesAsync(ct);

                // The same period and site filter as the sales source, but each sale is expanded
                // into its lines.
                var sales = await data.ListAsync(Mine(data.Query<Sale>())
                    .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end).OrderBy(s => s.IssuedUtc), ct);

                // Sales are already ordered by time; within a sale the lines follow LineNo, so
                // rows of one document stay together in order.
                return sales.SelectMany(s => s.Lines.OrderBy(l => l.LineNo).Select(l =>
                {
                    var issued = Local(s.IssuedUtc, tz);

                    // Quantity and amounts take the sale's Sign, while unit price and tax rate are
                    // shown as stored. A missing category id and an id with no matching category
                    // both show "Sin categoría".
                    return (object[])
                    [
                        s.Number, issued, DateOnly.FromDateTime(issued), Kind(s.Kind), l.ProductCode, l.ProductName,
                        l.CategoryId is { } c ? categories.GetValueOrDefault(c, "Sin categoría") : "Sin categoría", l.Unit,
                        s.Sign * l.Quantity, l.UnitPrice, s.Sign * l.Discount, s.Sign * l.Base, s.Sign * l.Tax,
                        l.TaxPercent, s.Sign * l.Total, s.UserName, s.CustomerName, s.Sign * l.LiquorTax
                    ];
                })).ToList();
            }),

        new Source(
            new ReportSourceDto("pagos", "Pagos recibidos en ventas",
                "Una fila por medio de pago de cada venta del periodo (las devoluciones restan).", true,
            [
                F("Numero", "Número"), F("Fecha", "Fecha", ReportFieldType.DateTime), F("Dia", "Día", ReportFieldType.Date),
                F("Medio", "Medio de pago"), F("Valor", "Valor", ReportFieldType.Money), F("Recibido", "Recibido", ReportFieldType.Money),
                F("Cambio", "Cambio", ReportFieldType.Money), F("Aprobacion", "Aprobación"),
                F("Cajero", "Cajero"), F("Cliente", "Cliente")
            ]),
            async (p, tz, ct) =>
            {
                var (start, end) = Utc(p, tz);

                // Sales in the period are loaded with their payments and expanded to one row per
                // payment.
                var sales = await data.ListAsync(Mine(data.Query<Sale>())
                    .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end).OrderBy(s => s.IssuedUtc), ct);

                // Payments within a sale follow LineNo.
                return sales.SelectMany(s => s.Payments.OrderBy(x => x.LineNo).Select(x =>
                {
                    var issued = Local(s.IssuedUtc, tz);
                    // A stored MethodName takes precedence over the built-in label. Only Amount is
                    // multiplied by the sale's Sign; tendered and change are shown as stored.
                    return (object[]) [ s.Number, issued, DateOnly.FromDateTime(issued), x.MethodName ?? Method(x.Method),
                        s.Sign * x.Amount, x.Tendered, x.Change, x.ApprovalCode, s.UserName, s.CustomerName ];
                })).ToList();
            }),

        // ─────────────────────────── Inventario ───────────────────────────

        new Source(
            new ReportSourceDto("productos", "Productos (catálogo)",
                "Los productos activos con precio, costo y código de barras. Sirve para listas de precios y etiquetas.", false,
            [
                F("Codigo", "Código"), F("Producto", "Producto"), F("Categoria", "Categoría"), F("Unidad", "Unidad"),
                F("CodigoBarras", "Código de barras"), F("Precio", "Precio", ReportFieldType.Money), F("Costo", "Costo", ReportFieldType.Money),
                F("Margen", "Margen %", ReportFieldType.Number), F("Minimo", "Stock mínimo", ReportFieldType.Number),
                F("Maximo", "Stock máximo", ReportFieldType.Number)
            ]),
            async (_, _, ct) =>
            {
                // The catalogue ignores the period and the site filter, so the same rows come back
                // for any dates.
                var categories = await CategoriesAsync(ct);

                // Only active products that are not services, ordered by name.
                var products = await data.ListAsync(data.Query<Product>()
                    .Where(x => x.IsActive && x.Kind != ProductKind.Service).OrderBy(x => x.Name), ct);

                return products.Select(x =>
                {
                    // Margin is taken over price and rounded to one decimal: price 200 and cost
                    // 150 give (50 / 200) × 100 = 25.0. A price of zero gives 0 and avoids
                    // dividing by zero.
                    var margin = x.Price > 0 ? Math.Round((x.Price - x.Cost) / x.Price * 100m, 1) : 0;
                    // Uses the first barcode if the product has any, otherwise the product code.
                    var barcode = x.Barcodes.FirstOrDefault()?.Code ?? x.Code;

                    return (object[])
                    [
                        x.Code, x.Name, x.CategoryId is { } c ? categories.GetValueOrDefault(c, "Sin categoría") : "Sin categoría",
                        x.Unit, barcode, x.Price, x.Cost, margin, x.MinStock, x.MaxStock
                    ];
                }).ToList();
            }),

        new Source(
            new ReportSourceDto("existencias", "Existencias por bodega",
                "Cantidad y valor del inventario de cada producto en cada bodega, hoy.", false,
            [
                F("Codigo", "Código"), F("Producto", "Producto"), F("Categoria", "Categoría"), F("Bodega", "Bodega"),
                F("Unidad", "Unidad"), F("Cantidad", "Cantidad", ReportFieldType.Number), F("Costo", "Costo unitario", ReportFieldType.Money),
                F("ValorCosto", "Valor al costo", ReportFieldType.Money), F("Precio", "Precio de venta", ReportFieldType.Money),
                F("ValorVenta", "Valor a precio de venta", ReportFieldType.Money), F("Minimo", "Stock mínimo", ReportFieldType.Number),
                F("BajoMinimo", "Bajo el mínimo", ReportFieldType.Boolean)
            ]),
            async (_, _, ct) =>
            {
                // The stock source ignores the period: it shows positions as of now.
                var categories = await CategoriesAsync(ct);
                var warehouses = await WarehousesAsync(ct);

                // El costo es el del método de valoración que el negocio
                // eligió, no el costo maestro del producto.
                var config = await reference.BusinessAsync(ct);
                // The fifo flag passed to the valuation is true only when ValuationMethod equals
                // 2.
                var fifo = config.ValuationMethod == 2;

                // Only products that track stock and are of the Standard kind are valued; the
                // dictionary keyed by id is handed to the valuation and reused for row data.
                var products = (await data.ListAsync(data.Query<Product>()
                        .Where(x => x.TrackStock && x.Kind == ProductKind.Standard), ct))
                    .ToDictionary(x => x.Id);

                // The current quantity and value of each product per warehouse are computed from
                // these products and the fifo flag.
                var positions = await StockValuation.NowAsync(data, products, fifo, null, ct);

                // La política no viaja con el producto: la de cada bodega está
                // en su propia fila de StockPolicy, indexada por el mismo par
                // que usa la valoración. Se leen todas de un golpe en vez de
                // una consulta por línea del informe.
                var policies = (await data.ListAsync(data.Query<StockPolicy>(), ct))
                    .ToDictionary(s => (s.ProductId, s.WarehouseId));

                // El mínimo que rige para el producto en esa bodega.
                decimal? MinFor(Product x, Guid warehouseId) =>
                    StockPolicy.Effective(x, policies.GetValueOrDefault((x.Id, warehouseId))).Min;

                // Drops positions with no warehouse and those outside the site filter (all pass
                // when no filter is set). Rows are sorted by product name, then by warehouse name.
                // products[...] relies on every position referring to a product in the dictionary;
                // the indexer throws otherwise.
                return positions
                    .Where(p => p.WarehouseId is { } w && (_site?.AllowsWarehouse(w) ?? true))
                    .Select(p => (Position: p, Product: products[p.ProductId]))
                    .OrderBy(t => t.Product.Name).ThenBy(t => warehouses.GetValueOrDefault(t.Position.WarehouseId!.Value))
                    .Select(t => (object[])
                    [
                        t.Product.Code, t.Product.Name,
                        t.Product.CategoryId is { } c ? categories.GetValueOrDefault(c, "Sin categoría") : "Sin categoría",
                        warehouses.GetValueOrDefault(t.Position.WarehouseId!.Value, ""), t.Product.Unit,
                        t.Position.Quantity, t.Position.UnitCost == 0 ? t.Product.Cost : t.Position.UnitCost,
                        Math.Round(t.Position.Value, 2), t.Product.Price, Math.Round(t.Position.Quantity * t.Product.Price, 2),
                        MinFor(t.Product, t.Position.WarehouseId!.Value),
                        MinFor(t.Product, t.Position.WarehouseId!.Value) is { } minimum && t.Position.Quantity < minimum
                    ]).ToList();
            }),

        new Source(
            new ReportSourceDto("kardex", "Movimientos de inventario (kardex)",
                "Entradas y salidas de inventario del periodo con su saldo.", true,
            [
                F("Fecha", "Fecha", ReportFieldType.DateTime), F("Dia", "Día", ReportFieldType.Date),
                F("Codigo", "Código"), F("Producto", "Producto"), F("Bodega", "Bodega"), F("Tipo", "Tipo de movimiento"),
                F("Documento", "Documento"), F("Cantidad", "Cantidad", ReportFieldType.Number), F("CostoUnitario", "Costo unitario", ReportFieldType.Money),
                F("Valor", "Valor", ReportFieldType.Money), F("Saldo", "Saldo", ReportFieldType.Number),
                F("CostoPromedio", "Costo promedio", ReportFieldType.Money), F("Motivo", "Motivo")
            ]),
            async (p, tz, ct) =>
            {
                // Movements are filtered by the period and the site filter and ordered by when
                // they occurred.
                var (start, end) = Utc(p, tz);
                var warehouses = await WarehousesAsync(ct);

                var moves = await data.ListAsync(Mine(data.Query<StockMovement>())
                    .Where(m => m.OccurredUtc >= start && m.OccurredUtc < end).OrderBy(m => m.OccurredUtc), ct);

                // Only the products that appear in the period's movements are loaded.
                var ids = moves.Select(m => m.ProductId).Distinct().ToList();
                var products = (await data.ListAsync(data.Query<Product>().Where(x => ids.Contains(x.Id)), ct))
                    .ToDictionary(x => x.Id);

                // A movement whose product is missing still produces a row, with null code and
                // name. Value is quantity × unit cost rounded to two decimals, for example 7 ×
                // 1.333 = 9.331 becomes 9.33; balance and average cost are shown as stored on the
                // movement.
                return moves.Select(m =>
                {
                    var when = Local(m.OccurredUtc, tz);
                    var product = products.GetValueOrDefault(m.ProductId);

                    return (object[])
                    [
                        when, DateOnly.FromDateTime(when), product?.Code, product?.Name,
                        warehouses.GetValueOrDefault(m.WarehouseId, ""), Movement(m.Type), m.DocumentNumber,
                        m.Quantity, m.UnitCost, Math.Round(m.Quantity * m.UnitCost, 2), m.BalanceQuantity,
                        m.AverageCost, m.Reason
                    ];
                }).ToList();
            }),

        new Source(
            new ReportSourceDto("compras", "Compras a proveedores",
                "Una fila por entrada de compra del periodo, con impuestos y retenciones.", true,
            [
                F("Numero", "Número"), F("Fecha", "Fecha", ReportFieldType.DateTime), F("Dia", "Día", ReportFieldType.Date),
                F("Proveedor", "Proveedor"), F("NitProveedor", "NIT del proveedor"), F("Factura", "Factura del proveedor"),
                F("Subtotal", "Subtotal", ReportFieldType.Money), F("Descuento", "Descuento", ReportFieldType.Money),
                F("Cargos", "Fletes y cargos", ReportFieldType.Money), F("Impuesto", "Impuesto", ReportFieldType.Money),
                F("Retencion", "Retenciones", ReportFieldType.Money), F("Total", "Total", ReportFieldType.Money),
                F("APagar", "A pagar", ReportFieldType.Money), F("Credito", "A crédito", ReportFieldType.Boolean),
                F("Vence", "Vence", ReportFieldType.Date)
            ]),
            async (p, tz, ct) =>
            {
                var (start, end) = Utc(p, tz);

                // Purchase entries in the period, narrowed by the site filter and ordered by when
                // they occurred; amounts are shown as stored, with no sign applied.
                var entries = await data.ListAsync(Mine(data.Query<PurchaseEntry>())
                    .Where(x => x.OccurredUtc >= start && x.OccurredUtc < end).OrderBy(x => x.OccurredUtc), ct);

                return entries.Select(x =>
                {
                    var when = Local(x.OccurredUtc, tz);

                    return (object[])
                    [
                        x.Number, when, DateOnly.FromDateTime(when), x.SupplierName, x.SupplierTaxId, x.InvoiceReference,
                        x.Subtotal, x.DiscountTotal, x.ChargesTotal, x.TaxTotal, x.RetentionTotal, x.Total, x.Payable,
                        x.OnCredit, x.DueOn
                    ];
                }).ToList();
            }),

        // ─────────────────────────── Cartera ───────────────────────────

        new Source(
            new ReportSourceDto("cartera", "Cartera de clientes (saldos)",
                "Lo que debe cada cliente con crédito, con lo vencido a hoy.", false,
            [
                F("Cliente", "Cliente"), F("Documento", "Documento"), F("Telefono", "Teléfono"), F("Correo", "Correo"),
                F("Cupo", "Cupo de crédito", ReportFieldType.Money), F("Saldo", "Saldo", ReportFieldType.Money),
                F("Vencido", "Vencido", ReportFieldType.Money), F("UltimoMovimiento", "Último movimiento", ReportFieldType.Date)
            ]),
            async (_, tz, ct) =>
            {
                // "Today" is the current local date in the business time zone and is what aging
                // measures overdue amounts against; the period itself is ignored.
                var today = DateOnly.FromDateTime(Local(clock.UtcNow, tz));

                // Every account entry is loaded, because a balance needs the full history, not
                // just one period.
                var entries = await data.ListAsync(data.Query<AccountEntry>(), ct);
                var ids = entries.Select(e => e.CustomerId).Distinct().ToList();
                var customers = (await data.ListAsync(data.Query<Customer>().Where(c => ids.Contains(c.Id)), ct))
                    .ToDictionary(c => c.Id);

                // Balance is the sum of Signed over the customer's entries. Aging looks only at
                // charges, using their dates, amounts and due dates together with that balance.
                return entries.GroupBy(e => e.CustomerId).Select(g =>
                {
                    var balance = g.Sum(e => e.Signed);
                    var aging = DebtAging.Of(g.Where(e => e.Kind == AccountEntryKind.Charge)
                        .Select(e => (e.OccurredUtc, e.Amount, e.DueOn)), balance, today);

                    var c = customers.GetValueOrDefault(g.Key);

                    // Overdue is shown only when the customer owes something (balance > 0),
                    // otherwise 0. Last movement is the local day of the customer's latest entry.
                    return (Balance: balance, Row: (object[])
                    [
                        c?.Name ?? "", c?.DocumentNumber, c?.Phone, c?.Email, c?.CreditLimit, balance,
                        balance > 0 ? aging.Overdue : 0m, DateOnly.FromDateTime(Local(g.Max(e => e.OccurredUtc), tz))
                    ]);
                }).Where(t => t.Balance != 0).OrderBy(t => (string)t.Row[0]).Select(t => t.Row).ToList();
            }),

        new Source(
            new ReportSourceDto("cartera-movimientos", "Cartera de clientes (movimientos)",
                "Ventas a crédito, abonos y devoluciones del periodo, cliente por cliente.", true,
            [
                F("Fecha", "Fecha", ReportFieldType.DateTime), F("Dia", "Día", ReportFieldType.Date), F("Cliente", "Cliente"),
                F("DocumentoCliente", "Documento del cliente"), F("Tipo", "Tipo"), F("Documento", "Documento"),
                F("Vence", "Vence", ReportFieldType.Date), F("Cargo", "Cargo", ReportFieldType.Money),
                F("Abono", "Abono", ReportFieldType.Money), F("Efecto", "Efecto en el saldo", ReportFieldType.Money)
            ]),
            async (p, tz, ct) =>
            {
                var (start, end) = Utc(p, tz);

                // Unlike the balance source, only entries inside the period are read, ordered by
                // time.
                var entries = await data.ListAsync(data.Query<AccountEntry>()
                    .Where(e => e.OccurredUtc >= start && e.OccurredUtc < end).OrderBy(e => e.OccurredUtc), ct);

                var ids = entries.Select(e => e.CustomerId).Distinct().ToList();
                var customers = (await data.ListAsync(data.Query<Customer>().Where(c => ids.Contains(c.Id)), ct))
                    .ToDictionary(c => c.Id);

                return entries.Select(e =>
                {
                    var when = Local(e.OccurredUtc, tz);
                    var customer = customers.GetValueOrDefault(e.CustomerId);

                    // Any kind not listed explicitly is labelled "Abono anulado".
                    var kind = e.Kind switch
                    {
                        AccountEntryKind.Charge => "Venta a crédito",
                        AccountEntryKind.Payment => "Abono",
                        AccountEntryKind.Refund => "Devolución",
                        AccountEntryKind.ChargeReversal => "Deuda anulada",
                        _ => "Abono anulado"
                    };

                    // Signed is split into two columns: a positive value goes to Cargo, a negative
                    // one to Abono as its absolute value, and Efecto keeps the sign. Signed -50
                    // gives Cargo 0, Abono 50 and Efecto -50.
                    return (object[])
                    [
                        when, DateOnly.FromDateTime(when), customer?.Name ?? "", customer?.DocumentNumber,
                        kind, e.Document, e.DueOn,
                        e.Signed > 0 ? e.Signed : 0m, e.Signed < 0 ? -e.Signed : 0m, e.Signed
                    ];
                }).ToList();
            })
    ];

    /// <summary>
    /// A source's loader receives the period, the business time zone and the cancellation token,
    /// and returns rows whose values follow the order of Info.Fields.
    /// </summary>
    private sealed record Source(ReportSourceDto Info, Func<ReportPeriod, string, CancellationToken, Task<List<object[]>>> Load);
}
