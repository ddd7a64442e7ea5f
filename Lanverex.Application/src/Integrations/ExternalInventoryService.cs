/*
 * Exposes catalog, stock and inventory documents to an external integration. Each public call
 * first checks a scope on the caller's integration, and calls tied to a warehouse also check that
 * integration's warehouse allow-list. Product and stock listings page by product code with a
 * keyset cursor. They fetch one row past the page size to tell whether more exist and hand back
 * the page's last code as the next cursor. Movement, adjustment and send-transfer calls check
 * their lines, resolve each product by id, code or barcode, and pass the result to the voucher,
 * adjustment or transfer services with caller.Actor and notes prefixed by the integration name.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;
using VoucherConcept = Lanverex.Contracts.VoucherConcept;
using VoucherDirection = Lanverex.Contracts.VoucherDirection;

namespace Lanverex.Application.Integrations;

/// <summary>
/// La lógica propia de la API de integración: reportes de existencias, movimientos
/// (ingresos/egresos), levantamientos de inventario y traslados. Reutiliza el servicio de
/// inventario y los documentos del motor, así que stock, costo promedio y kardex quedan
/// idénticos a los de la aplicación. Todo queda firmado con «caller.Actor» y además marcado
/// con el origen «API».
/// </summary>
public sealed class ExternalInventoryService(
    IDataStore data,
    ReferenceData reference,
    InventoryService inventory,
    InventoryVoucherService vouchers,
    InventoryOpsService ops)
{
    /// <summary>Máximo de líneas por documento (ingreso/egreso/levantamiento/traslado).</summary>
    public const int MaxPageSize = 500;

    // Conceptos admitidos para cada familia de movimiento.
    private static readonly Dictionary<string, VoucherConcept> InConcepts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sobrante"] = VoucherConcept.Surplus,
        ["donacion"] = VoucherConcept.Donation,
        ["produccion"] = VoucherConcept.Production,
        ["devolucion_prestamo"] = VoucherConcept.LoanReturned,
        ["saldo_inicial"] = VoucherConcept.OpeningBalance,
        ["otro"] = VoucherConcept.OtherIn
    };

    /// <summary>
    /// The key "otro" is in both families and maps to OtherIn or OtherOut depending on which
    /// dictionary the direction picks. Both lookups ignore case.
    /// </summary>
    private static readonly Dictionary<string, VoucherConcept> OutConcepts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["merma"] = VoucherConcept.Shrinkage,
        ["dano"] = VoucherConcept.Damage,
        ["vencimiento"] = VoucherConcept.Expiration,
        ["consumo_interno"] = VoucherConcept.InternalConsumption,
        ["muestra"] = VoucherConcept.Sample,
        ["prestamo"] = VoucherConcept.Loan,
        ["otro"] = VoucherConcept.OtherOut
    };

    /// <summary>Productos y servicios de venta con sus precios.</summary>
    public async Task<ExternalPage<ExternalProductDto>> ProductsAsync(IntegrationCaller caller, string? cursor, int? limit,
        string? search, Guid? categoryId, CancellationToken ct = default)
    {
        // The scope is checked before any query runs, so a call without the scope touches no data.
        Require(caller, "catalogo.leer");
        // A null limit gives 100, zero or negative gives 1, and anything above 500 gives 500.
        var take = PageSize(limit);

        // Variant templates are never exposed through this listing, whatever the filters.
        var query = data.Query<Product>().Where(p => p.IsActive && p.DeletedUtc == null && p.Kind != ProductKind.VariantTemplate);
        // A blank cursor means the first page. Otherwise only codes after the cursor remain, which
        // matches the OrderBy on Code below.
        var after = Cursor(cursor);
        if (after is not null) query = query.Where(p => string.Compare(p.Code, after) > 0);
        if (categoryId is { } cat) query = query.Where(p => p.CategoryId == cat);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Names are stored in upper case and the column tells case apart, so the name is matched on the upper-cased text.
            var s = search.Trim();
            // Example: the search "ab" is matched as "AB" against Name and as "ab" against Code,
            // while a barcode must equal the trimmed text exactly.
            var upper = s.ToUpperInvariant();
            query = query.Where(p => p.Name.Contains(upper) || p.Code.Contains(s) || p.Barcodes.Any(b => b.Code == s));
        }

        // Fetching take + 1 rows detects a further page. With limit 2, three rows means a next
        // cursor exists, and two rows means this is the last page.
        var page = await data.ListAsync(query.OrderBy(p => p.Code).Take(take + 1), ct);
        var products = page.Take(take).ToList();

        // All categories are loaded, inactive ones included, so a product in an inactive category
        // still shows its category name.
        var categories = (await data.ListAsync(data.Query<Category>(), ct))
            .ToDictionary(c => c.Id, c => c.Name);
        // A product whose TaxRateId has no match gets an empty tax name and a 0 percent rate
        // below.
        var taxes = (await data.ListAsync(data.Query<TaxRate>(), ct)).ToDictionary(t => t.Id);

        // El precio vigente: el de la lista de la integración; si no, el general del producto.
        var listPrices = await ListPricesAsync(caller, products.Select(p => p.Id).ToList(), ct);

        var dtos = products.Select(p =>
        {
            // When there is no price-list entry, the product's own Price is used.
            var tax = taxes.GetValueOrDefault(p.TaxRateId);
            return new ExternalProductDto(
                p.Id, p.Code, p.Barcodes.Select(b => b.Code).ToList(), p.Name, p.CategoryId,
                p.CategoryId is { } cid ? categories.GetValueOrDefault(cid) : null,
                p.Unit,
                listPrices.TryGetValue(p.Id, out var lp) ? lp : p.Price,
                tax?.Name ?? "", tax?.Percent ?? 0m,
                p.SaleMode == SaleMode.Weight,
                p.TrackStock,
                p.ParentId,
                p.IsIngredient);
        }).ToList();

        // The cursor is the code of the last returned product, and it is set only when the extra
        // row came back.
        return new ExternalPage<ExternalProductDto>(dtos,
            page.Count > take ? products[^1].Code : null);
    }

    /// <summary>Las categorías activas, para mapearlas en el sistema externo.</summary>
    public async Task<IReadOnlyList<ExternalCategoryDto>> CategoriesAsync(IntegrationCaller caller, CancellationToken ct = default)
    {
        // This list is not paged and is ordered by SortOrder, then by Name.
        Require(caller, "catalogo.leer");
        var categories = await data.ListAsync(
            data.Query<Category>().Where(c => c.IsActive && c.DeletedUtc == null).OrderBy(c => c.SortOrder).ThenBy(c => c.Name), ct);
        return categories.Select(c => new ExternalCategoryDto(c.Id, c.Name)).ToList();
    }

    /// <summary>Las bodegas activas a las que tiene acceso la integración.</summary>
    public async Task<IReadOnlyList<ExternalWarehouseDto>> WarehousesAsync(IntegrationCaller caller, CancellationToken ct = default)
    {
        // Either scope is enough, so integrations that can only move stock can still list
        // warehouses.
        RequireAny(caller, "inventario.leer", "inventario.mover");
        // The default warehouse comes first, then the rest by name.
        var warehouses = await AllowedWarehousesAsync(caller, ct);
        // A warehouse whose branch is not found gets an empty branch name.
        var branches = (await data.ListAsync(data.Query<Branch>(), ct)).ToDictionary(b => b.Id, b => b.Name);
        return warehouses.Select(w => new ExternalWarehouseDto(
            w.Id, w.Name, w.BranchId, branches.GetValueOrDefault(w.BranchId, ""), w.IsDefault)).ToList();
    }

    /// <summary>
    /// El stock actual por producto y bodega. Pagina por producto:
    /// cada página trae en todas las bodegas visibles a la integración todos los productos
    /// de la hoja (una fila por bodega, también cuando el stock es cero).
    /// <paramref name="changedSince"/> deja solo los productos que en ese rango tuvieron alg&#250;n movimiento.
    /// </summary>
    public async Task<ExternalPage<ExternalStockDto>> StockAsync(IntegrationCaller caller, Guid? warehouseId, string? code,
        DateTime? changedSince, string? cursor, int? limit, CancellationToken ct = default)
    {
        Require(caller, "inventario.leer");
        var take = PageSize(limit);

        var warehouses = await AllowedWarehousesAsync(caller, ct);
        if (warehouseId is { } wid)
        {
            // A warehouse that doesn't exist, is inactive or is not allowed all lead to the same
            // not-found error.
            warehouses = warehouses.Where(w => w.Id == wid).ToList();
            if (warehouses.Count == 0) throw AppException.NotFound("warehouse.not_found", "La bodega no existe o la integración no la tiene permitida.");
        }
        var ids = warehouses.Select(w => w.Id).ToList();

        // Unlike the product listing, this query does not require IsActive, so inactive products
        // that track stock are still reported.
        var query = data.Query<Product>().Where(p => p.TrackStock && p.DeletedUtc == null && p.Kind != ProductKind.VariantTemplate);
        if (!string.IsNullOrWhiteSpace(code))
        {
            // Code and barcode are compared exactly, with no substring match.
            var c = code.Trim();
            query = query.Where(p => p.Code == c || p.Barcodes.Any(b => b.Code == c));
        }
        if (changedSince is { } since)
        {
            // A date with Unspecified kind is read as UTC, and Local dates are converted. A
            // product qualifies when it has any movement from that moment on in one of the visible
            // warehouses.
            var utc = since.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(since, DateTimeKind.Utc) : since.ToUniversalTime();
            query = query.Where(p => data.Query<StockMovement>().Any(m =>
                m.ProductId == p.Id && m.OccurredUtc >= utc && ids.Contains(m.WarehouseId)));
        }

        var after = Cursor(cursor);
        if (after is not null) query = query.Where(p => string.Compare(p.Code, after) > 0);

        // Página de PRODUCTOS completos (una hoja = todas sus bodegas visibles). Pagina en
        // proyección escalar (Id, Code).
        var page = await data.ListAsync(
            query.OrderBy(p => p.Code).Take(take + 1).Select(p => new { p.Id, p.Code }), ct);
        // The page size counts products, not rows: with 3 products and 2 warehouses the page holds
        // 6 rows.
        var products = page.Take(take).ToList();
        var productIds = products.Select(p => p.Id).ToList();
        // Only stock rows for this page's products in the visible warehouses are read, keyed by
        // product and warehouse.
        var levels = (await data.ListAsync(data.Query<StockLevel>()
            .Where(s => productIds.Contains(s.ProductId) && ids.Contains(s.WarehouseId)), ct))
            .ToDictionary(s => (s.ProductId, s.WarehouseId), s => s.Quantity);

        // A product with no stock row in a warehouse still gets a row, with quantity 0 from
        // GetValueOrDefault. With no visible warehouses the rows are empty, but a cursor can still
        // be returned.
        var dtos = products.SelectMany(p => warehouses.Select(w => new ExternalStockDto(
            p.Id, p.Code, w.Id, w.Name, levels.GetValueOrDefault((p.Id, w.Id)))));

        return new ExternalPage<ExternalStockDto>(dtos.ToList(), page.Count > take ? products[^1].Code : null);
    }

    /// <summary>Ingreso o egreso de inventario ajeno a la venta.</summary>
    public async Task<ExternalMovementDto> MovementAsync(IntegrationCaller caller, ExternalMovementRequest r, CancellationToken ct = default)
    {
        Require(caller, "inventario.mover");

        // The type is trimmed and lowercased, so "Ingreso " is accepted.
        var type = (r.Tipo ?? "").Trim().ToLowerInvariant();
        var direction = type switch
        {
            "ingreso" => VoucherDirection.In,
            "egreso" => VoucherDirection.Out,
            _ => throw new AppException(AppErrorKind.Validation, "movimiento.tipo", "El tipo debe ser «ingreso» o «egreso».")
        };

        // El concepto tiene que «caer» en su familia, o el documento quedaría raro.
        var inOnly = direction == VoucherDirection.In ? InConcepts : OutConcepts;
        // The error message lists the concepts valid for the chosen direction.
        if (!inOnly.TryGetValue((r.Concepto ?? "").Trim(), out var concept))
            throw new AppException(AppErrorKind.Validation, "movimiento.concepto",
                $"Concepto no válido para un {type}. Use: {string.Join(", ", inOnly.Keys)}.");

        // A null line list counts as zero lines and is rejected, so the null-forgiving access
        // below cannot reach null.
        RequireLines(r.Lineas?.Count ?? 0);
        // A missing BodegaId falls back to the default warehouse, which must also be allowed.
        var warehouse = await AllowedWarehouseAsync(caller, r.BodegaId, ct);

        var lines = new List<VoucherLineInput>();
        foreach (var l in r.Lineas!)
        {
            // Every line is checked and resolved before anything is registered, so one bad line
            // rejects the whole request. Repeated products are not rejected here.
            if (l.Cantidad <= 0) throw new AppException(AppErrorKind.Validation, "movimiento.cantidad", "Cada cantidad debe ser mayor que cero.");
            var product = await ResolveAsync(l.ProductoId, l.Codigo, l.CodigoBarras, ct);
            lines.Add(new VoucherLineInput(product.Id, l.Cantidad, l.CostoUnitario));
        }

        // The unit cost is passed through as given, possibly null, for the voucher service to
        // handle.
        var voucher = await vouchers.RegisterAsync(caller.Actor,
            new VoucherRequest(direction, concept, warehouse, Notes(r.Notas, caller), lines), ct);

        // The concept echoed back is the request text trimmed and lowercased, not a name taken
        // from the enum.
        return new ExternalMovementDto(voucher.Id, voucher.Number, type, (r.Concepto ?? "").Trim().ToLowerInvariant(),
            voucher.WarehouseId, voucher.OccurredUtc,
            voucher.Lines.Select(x => new ExternalDocumentLineDto(x.ProductId, x.Code, x.Quantity)).ToList());
    }

    /// <summary>
    /// Levantamiento de inventario: cada línea lleva la <b>cantidad final contada</b> y el
    /// motor calcula la diferencia contra el sistema. Solo entran los productos que cambiaron.
    /// </summary>
    public async Task<ExternalAdjustmentDto> AdjustAsync(IntegrationCaller caller, ExternalAdjustmentRequest r, CancellationToken ct = default)
    {
        Require(caller, "inventario.mover");
        RequireLines(r.Lineas?.Count ?? 0);
        var warehouse = await AllowedWarehouseAsync(caller, r.BodegaId, ct);

        var targets = new List<(Product Product, decimal Qty)>();
        foreach (var l in r.Lineas!)
        {
            // Zero is allowed, since a count can find the product gone from the warehouse.
            if (l.Cantidad < 0) throw new AppException(AppErrorKind.Validation, "ajuste.cantidad", "La cantidad final no puede ser negativa.");
            var product = await ResolveAsync(l.ProductoId, l.Codigo, l.CodigoBarras, ct);
            // Duplicates are compared on the resolved Id, so the same product reached by code and
            // by barcode is still rejected.
            if (targets.Any(t => t.Product.Id == product.Id))
                throw new AppException(AppErrorKind.Validation, "ajuste.repetido", $"El producto {product.Code} está dos veces.");
            targets.Add((product, l.Cantidad));
        }

        // La diferencia se calcula contra el stock que hay AHORA, leído una sola vez.
        var productIds = targets.Select(t => t.Product.Id).ToList();
        // Products with no stock row in the warehouse count as 0 on hand.
        var current = (await data.ListAsync(data.Query<StockLevel>()
            .Where(s => s.WarehouseId == warehouse && productIds.Contains(s.ProductId)), ct))
            .ToDictionary(s => s.ProductId, s => s.Quantity);

        // Difference is counted minus current. With 8 on hand, a count of 5 gives -3, and a count
        // of 8 gives 0.
        var lines = targets.Select(t => new ExternalAdjustmentLineDto(t.Product.Id, t.Product.Code,
            current.GetValueOrDefault(t.Product.Id), t.Qty, t.Qty - current.GetValueOrDefault(t.Product.Id))).ToList();
        // Lines with a zero difference stay in the response but are not sent to the adjustment.
        var changed = lines.Where(l => l.Diferencia != 0).ToList();

        // With nothing changed, no document is created: Id and Number are null, all lines are
        // returned, and the time is the current UTC time.
        if (changed.Count == 0)
            return new ExternalAdjustmentDto(null, null, warehouse, DateTime.UtcNow, lines);

        // Only changed lines go to the adjustment service, each carrying its difference rather
        // than the counted quantity.
        var result = await inventory.RegisterAdjustmentAsync(caller.Actor,
            new FullAdjustmentRequest(AdjustmentCause.PhysicalCount,
                Notes(r.Notas, caller), warehouse,
                changed.Select(c => new FullAdjustmentLineInput(c.ProductoId, c.Diferencia)).ToList()), ct);

        return new ExternalAdjustmentDto(result.Id, result.Number, warehouse, result.OccurredUtc, lines);
    }

    /// <summary>Crea un traslado (pendiente de recepción) entre dos bodegas.</summary>
    public async Task<ExternalTransferDto> SendTransferAsync(IntegrationCaller caller, ExternalTransferRequest r, CancellationToken ct = default)
    {
        Require(caller, "inventario.mover");
        RequireLines(r.Lineas?.Count ?? 0);
        // The origin and destination ids are compared before any warehouse lookup.
        if (r.OrigenId == r.DestinoId) throw new AppException(AppErrorKind.Validation, "traslado.misma_bodega", "El origen y el destino deben ser distintos.");
        // Both warehouses must be allowed and active. The resolved ids are not used, and the
        // request's ids go to the transfer service.
        await AllowedWarehouseAsync(caller, r.OrigenId, ct);
        await AllowedWarehouseAsync(caller, r.DestinoId, ct);

        var lines = new List<TransferLineInput>();
        foreach (var l in r.Lineas!)
        {
            // A zero or negative quantity rejects the whole transfer before anything is sent.
            if (l.Cantidad <= 0) throw new AppException(AppErrorKind.Validation, "traslado.cantidad", "Cada cantidad debe ser mayor que cero.");
            var product = await ResolveAsync(l.ProductoId, l.Codigo, l.CodigoBarras, ct);
            lines.Add(new TransferLineInput(product.Id, l.Cantidad));
        }

        var transfer = await ops.SendTransferAsync(caller.Actor,
            new TransferRequest(r.OrigenId, r.DestinoId, Notes(r.Notas, caller), lines), ct, fromIntegration: true);
        return ToDto(transfer);
    }

    /// <summary>Recibe un traslado, tal cual se envió.</summary>
    public async Task<ExternalTransferDto> ReceiveTransferAsync(IntegrationCaller caller, Guid id, CancellationToken ct = default)
    {
        Require(caller, "inventario.mover");
        // The transfer is loaded only to learn its destination for the access check.
        var transfer = await data.FirstOrDefaultAsync(data.Query<StockTransfer>().Where(t => t.Id == id), ct)
            ?? throw AppException.NotFound("traslado.no_existe", "El traslado no existe.");
        // Recibir es meter mercadería a la bodega destino: va con el acceso de escritura.
        await AllowedWarehouseAsync(caller, transfer.ToWarehouseId, ct);

        // «fromIntegration»: quien recibe por la integración no elige vendedor.
        return ToDto(await ops.ReceiveTransferAsync(caller.Actor, id, null, ct, fromIntegration: true));
    }

    // --- Sub-proyección compartida -------------------------------------------------

    private static ExternalTransferDto ToDto(TransferDto t) =>
        new(t.Id, t.Number, t.FromWarehouseId, t.ToWarehouseId,
            t.Status switch { TransferState.Received => "recibido", TransferState.Cancelled => "anulado", _ => "en_transito" },
            t.SentUtc, t.ReceivedUtc,
            t.Lines.Select(l => new ExternalDocumentLineDto(l.ProductId, l.Code, l.Quantity)).ToList());

    /// <summary>
    /// Example: notes " x " from an integration named "Shop" become "API: Shop · x". Text longer
    /// than 300 characters is cut to its first 300.
    /// </summary>
    private static string? Notes(string? notes, IntegrationCaller caller)
    {
        // Todo lo que entra por la API queda marcado con el nombre de la integración.
        var prefix = "API: " + caller.Integration.Name;
        var text = string.IsNullOrWhiteSpace(notes) ? prefix : prefix + " · " + notes.Trim();
        return text.Length <= 300 ? text : text[..300];
    }

    // --- Validaciones y búsquedas comunes ------------------------------------------

    private static void Require(IntegrationCaller caller, string scope)
    {
        // A missing scope raises Forbidden, not a validation error.
        if (!caller.Integration.Allows(scope))
            throw AppException.Forbidden("api.scope_required", $"La integración no tiene el permiso «{scope}».");
    }

    private static void RequireAny(IntegrationCaller caller, params string[] scopes)
    {
        // Passes if the integration allows at least one of the listed scopes.
        if (!scopes.Any(caller.Integration.Allows))
            throw AppException.Forbidden("api.scope_required", $"La integración no tiene ninguno de estos permisos: {string.Join(", ", scopes)}.");
    }

    private static void RequireLines(int count)
    {
        // The line cap reuses MaxPageSize, so documents and pages share the same 500 limit.
        if (count == 0) throw new AppException(AppErrorKind.Validation, "lineas.vacias", "Agregue al menos una línea.");
        if (count > MaxPageSize) throw new AppException(AppErrorKind.Validation, "lineas.demasiadas", $"Máximo {MaxPageSize} líneas por documento.");
    }

    private static int PageSize(int? limit) => Math.Clamp(limit ?? 100, 1, MaxPageSize);

    /// <summary>
    /// Surrounding spaces are trimmed so the cursor compares against codes as stored.
    /// </summary>
    private static string? Cursor(string? cursor) => string.IsNullOrWhiteSpace(cursor) ? null : cursor.Trim();

    private async Task<List<Warehouse>> AllowedWarehousesAsync(IntegrationCaller caller, CancellationToken ct)
    {
        // All active warehouses are loaded, and the allow-list is then applied in memory.
        var warehouses = await data.ListAsync(
            data.Query<Warehouse>().Where(w => w.IsActive).OrderByDescending(w => w.IsDefault).ThenBy(w => w.Name), ct);
        return warehouses.Where(w => caller.Integration.AllowsWarehouse(w.Id)).ToList();
    }

    /// <summary>La bodega del documento: la indicada o la predeterminada, verificando el acceso.</summary>
    private async Task<Guid> AllowedWarehouseAsync(IntegrationCaller caller, Guid? warehouseId, CancellationToken ct)
    {
        // The default warehouse is only used when the caller gives none, and it still goes through
        // the same checks.
        var id = warehouseId ?? await reference.DefaultWarehouseIdAsync(ct);
        // The allow-list is checked first. Only an allowed id triggers the existence and active
        // check.
        if (!caller.Integration.AllowsWarehouse(id) ||
            !await data.AnyAsync(data.Query<Warehouse>().Where(w => w.Id == id && w.IsActive), ct))
            throw AppException.NotFound("warehouse.not_found",
                warehouseId is null
                    ? "La integración no tiene permitida la bodega de venta: indique «bodegaId»."
                    : "La bodega no existe o la integración no la tiene permitida.");
        return id;
    }

    private async Task<Dictionary<Guid, decimal>> ListPricesAsync(IntegrationCaller caller, List<Guid> productIds, CancellationToken ct)
    {
        // With no price list on the integration or no products, no query runs and the result is
        // empty.
        if (caller.Integration.PriceListId is not { } listId || productIds.Count == 0)
            return [];
        return (await data.ListAsync(data.Query<ProductPrice>()
            .Where(p => p.PriceListId == listId && productIds.Contains(p.ProductId)), ct))
            .ToDictionary(p => p.ProductId, p => p.Price);
    }

    /// <summary>El producto de una línea, por id, código o código de barras.</summary>
    private async Task<Product> ResolveAsync(Guid? id, string? code, string? barcode, CancellationToken ct)
    {
        Product? product;
        string what;
        // The id wins over code and barcode. Those fields are ignored when an id is present, even
        // if they point elsewhere.
        if (id is { } pid)
        {
            // Deleted products are excluded, but inactive ones can still be resolved for
            // documents.
            product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Id == pid && p.DeletedUtc == null), ct);
            what = pid.ToString();
        }
        else if (!string.IsNullOrWhiteSpace(code))
        {
            var c = code.Trim();
            product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Code == c && p.DeletedUtc == null), ct);
            what = c;
        }
        else if (!string.IsNullOrWhiteSpace(barcode))
        {
            var b = barcode.Trim();
            // If several products share this barcode, the first one the store returns is used.
            product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Barcodes.Any(x => x.Code == b) && p.DeletedUtc == null), ct);
            what = b;
        }
        else
        {
            throw new AppException(AppErrorKind.Validation, "producto.falta", "Cada línea necesita «productoId», «codigo» o «codigoBarras».");
        }
        // The error echoes whichever key was used, trimmed, so the caller can tell which line
        // failed.
        return product ?? throw AppException.NotFound("producto.no_existe", $"No existe el producto {what}.");
    }
}
