/*
 * Checks a product import sheet row by row without saving anything, and splits the rows into a
 * plan of rows ready to apply and a list of per-row error messages. PlanAsync first loads the tax
 * rates, the non-deleted products whose codes appear in the sheet, and the current owners of every
 * barcode in the sheet, in a few queries for the whole sheet. It then walks the rows in order,
 * gathering every issue a row has into one message rather than stopping at the first. Repeats
 * inside the sheet are caught by dictionaries filled as rows pass, so the later row is the one
 * reported. The static helpers at the end read single cells.
 */
using Lanverex.Domain.Common;
using Lanverex.Domain.Catalog;
using System.Text.RegularExpressions;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using DomainProduct = Lanverex.Domain.Catalog.Product;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    /// <summary>
    /// Revisa la planilla y te dice, fila por fila, qué va a pasar — sin guardar nada. Así antes de
    /// cargar miles de productos ya puedes ver los errores y corregirlos.
    /// </summary>
    private async Task<(List<ImportPlan> Plan, List<ImportErrorDto> Errors)> PlanAsync(
        Actor actor,
        IReadOnlyList<ProductSheetRow> rows,
        IReadOnlyList<StockColumn> warehouses,
        Guid mainWarehouse,
        CancellationToken ct)
    {
        // Checked once for the whole sheet; it only matters when a row puts stock on a product
        // that already exists.
        bool canAdjustStock = actor.Has("inventory.manage");

        List<TaxRate> taxes = await store.ListAsync(store.Query<TaxRate>(), ct);
        // Empty tax cells get IVA19 if it exists, otherwise the first listed rate; with no rates
        // at all, First throws and no plan is built.
        TaxRate defaultTax = taxes.FirstOrDefault(t => t.Code == "IVA19") ?? taxes.First();

        // Revisa esto una sola vez para toda la planilla — son miles de filas.
        var codes = rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Code))
            .Select(r => r.Code.Trim().ToUpperInvariant().WithoutAccents())
            .Distinct()
            .ToList();
        // Codes are normalised exactly as each row's code is below (trimmed, uppercased, accents
        // removed), so the lookup key matches the per-row code.
        var known = (await store.ListAsync(store.Query<DomainProduct>()
            .Where(p => p.DeletedUtc == null && codes.Contains(p.Code))
            .Select(p => new KnownProduct(p.Id, p.Code, p.Cost, p.Price,
                p.IsIngredient, p.HasLiquorTax, p.LiquorTaxPerUnit,
                p.TrackStock, p.TracksLots, p.TracksSerials)), ct))
            .ToDictionary(p => p.Code, CodeComparer);

        // Los códigos de barras de cada fila, y de quién son ya: de un producto o de una de sus
        // presentaciones.
        var barcodesByRow = rows.ToDictionary(r => r.Row,
            r => (r.Barcodes ?? "")
                .Split('|', ',', ';')
                .Select(b => b.Trim())
                .Where(b => b.Length > 0)
                .Distinct()
                .ToList());

        // Each row's cell is split on |, comma or semicolon, trimmed, with empties and repeats
        // dropped, so "123|456;123" gives [123, 456].
        var allBarcodes = barcodesByRow.Values.SelectMany(b => b).Distinct().ToList();
        // A barcode can belong to a product directly or through one of its presentations, so both
        // tables feed one lookup from barcode to every owning product id.
        var barcodeOwners = (await store.ListAsync(store.Query<Lanverex.Domain.Catalog.ProductBarcode>()
            .Where(b => allBarcodes.Contains(b.Code))
            .Select(b => new { b.Code, b.ProductId }), ct))
            .Select(b => (b.Code, b.ProductId))
            .Concat((await store.ListAsync(store.Query<Lanverex.Domain.Catalog.ProductPresentation>()
                .Where(p => p.Barcode != null && allBarcodes.Contains(p.Barcode))
                .Select(p => new { Code = p.Barcode!, p.ProductId }), ct))
                .Select(p => (p.Code, p.ProductId)))
            .ToLookup(b => b.Code, b => b.ProductId, CodeComparer);
        // Owner names are only for the messages, in the form "CODE Name".
        var ownerIds = barcodeOwners.SelectMany(g => g).Distinct().ToList();
        var names = (await store.ListAsync(store.Query<DomainProduct>().Where(p => ownerIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name }), ct))
            .ToDictionary(p => p.Id, p => $"{p.Code} {p.Name}");

        string taxList = string.Join(", ", taxes.Select(t => t.Code));
        // Maps each warehouse id to its column header so a negative stock message can name the
        // column it came from.
        var warehouseColumn = warehouses.ToDictionary(w => w.WarehouseId, w => $"Existencia {w.Column}");

        var plan = new List<ImportPlan>();
        var errors = new List<ImportErrorDto>();
        // Dentro de una misma planilla, dos filas con el mismo código solo guardarían la última.
        var seenCodes = new Dictionary<string, (int Fila, string Escrito)>(CodeComparer);
        // Holds the first row each barcode appeared in, to report later rows that repeat it.
        var seenBarcodes = new Dictionary<string, int>(CodeComparer);

        foreach (ProductSheetRow row in rows)
        {
            // Problems found earlier, while reading the row, start the list so they are reported
            // together with the checks below.
            var issues = new List<string>(row.Problems ?? []);
            string rawCode = row.Code?.Trim().ToUpperInvariant() ?? "";
            // rawCode keeps accents for the messages, while code is the form that is stored and
            // compared.
            string code = rawCode.WithoutAccents();
            if (code.Length == 0)
            {
                issues.Add("Falta el código (columna Codigo).");
            }
            else if (code.Any(char.IsWhiteSpace))
            {
                // The code is already trimmed, so only inner whitespace is left; "CAFE  MOLIDO" is
                // suggested as "CAFE-MOLIDO".
                issues.Add($"El código «{code}» tiene espacios y los códigos no llevan espacios: " +
                    $"cámbielo en el archivo, por ejemplo a «{Regex.Replace(code, @"\s+", "-")}».");
            }
            if (string.IsNullOrWhiteSpace(row.Name))
            {
                issues.Add("Falta el nombre (columna Nombre).");
            }
            if (code.Length > 0 && seenCodes.TryGetValue(code, out var first))
            {
                // If the written codes are equal it is a plain repeat; if they differ, they only
                // match after accents are removed.
                issues.Add(first.Escrito == rawCode
                    ? $"El código {code} está repetido: también está en la fila {first.Fila}. " +
                      "Deje una sola fila por producto."
                    : $"El código {rawCode} queda igual al {first.Escrito} de la fila {first.Fila}: los códigos se guardan sin tildes ni Ñ (los dos quedan {code}). " +
                      "Cambie uno de los dos.");
            }
            if (code.Length > 0)
            {
                // TryAdd keeps the first row, so a third copy also points back to the first row,
                // not the second.
                seenCodes.TryAdd(code, (row.Row, rawCode));
            }

            // Null means the row creates a new product, which changes the category, cost, price
            // and stock rules below.
            KnownProduct? existing = code.Length > 0 ? known.GetValueOrDefault(code) : null;
            // A non-empty cell that matches neither a tax code nor a percent gives null, and the
            // row gets an issue.
            TaxRate? tax = string.IsNullOrWhiteSpace(row.TaxCode) ? defaultTax : ResolveTax(row.TaxCode, taxes);
            if (tax == null)
            {
                issues.Add($"El impuesto «{row.TaxCode}» no existe. Escriba uno de estos: {taxList}, " +
                           "o el porcentaje (19, 5 o 0).");
            }
            // An existing product keeps its category, so the column is only required for new ones.
            if (existing == null && string.IsNullOrWhiteSpace(row.Category))
            {
                issues.Add("Falta la categoría (columna Categoria): es obligatoria para crear un producto nuevo.");
            }

            // Unit is only a placeholder. If parsing fails the row has an issue and is never
            // planned.
            SaleMode mode = SaleMode.Unit;
            try
            {
                // ParseMode throws for an unknown word; catching it turns the error into one more
                // issue for this row.
                mode = ParseMode(row.SaleMode);
            }
            catch (AppException e)
            {
                issues.Add(e.Message);
            }
            // Sin columna UnidadMedida el producto no queda sin unidad: se queda la que ya tiene.
            string? unitCode = UnitCode(row.Unit);
            List<string> barcodes = barcodesByRow[row.Row];
            foreach (string barcode in barcodes)
            {
                // The first row that lists a barcode keeps it, and every later row that lists it
                // gets an issue.
                if (seenBarcodes.TryGetValue(barcode, out int sameFile))
                {
                    issues.Add($"El código de barras {barcode} también está en la fila {sameFile}. " +
                               "Un código de barras es de un solo producto.");
                }
                else
                {
                    seenBarcodes[barcode] = row.Row;
                }

                // Owners equal to the matched product are skipped, so a product can list its own
                // barcodes again; a missing key gives an empty group, and FirstOrDefault then
                // returns Guid.Empty.
                Guid owner = barcodeOwners[barcode].FirstOrDefault(owner => owner != existing?.Id);
                if (owner != Guid.Empty)
                {
                    issues.Add($"El código de barras {barcode} ya es del producto {names.GetValueOrDefault(owner, "otro")}. " +
                               "Quítelo de esta fila o de ese producto.");
                }
            }

            // Existencia por bodega: la columna Stock es la de la bodega principal, y cada columna
            // de bodega la suya.
            var manualStock = new Dictionary<Guid, decimal>();
            if (row.Stock is { } stock)
            {
                // Warehouse columns are applied after this, so Stock 5 plus a column for the main
                // warehouse saying 8 ends at 8.
                manualStock[mainWarehouse] = stock;
            }
            foreach (WarehouseStock s in row.StockByWarehouse ?? [])
            {
                manualStock[FindWarehouse(warehouses, s.Warehouse)!.Value] = s.Quantity;
            }
            // Negative values are checked before the clear below, so they are reported even when
            // the product does not track stock.
            foreach (var (wh, add) in manualStock.Where(s => s.Value < 0))
            {
                issues.Add($"En la columna {warehouseColumn.GetValueOrDefault(wh, "Existencia")} dice " +
                           $"{add:N2}: la existencia no puede ser negativa.");
            }

            // Order of choice: the sheet value, then the existing product's setting, then true for
            // a new product.
            bool tracksStock = row.TrackStock ?? existing?.TrackStock ?? true;
            if (!tracksStock)
            {
                manualStock.Clear();
            }

            if (manualStock.Count > 0 && (existing?.TracksLots == true || existing?.TracksSerials == true))
            {
                issues.Add("Este producto controla lotes o números de serie: deje vacías sus columnas " +
                           "de existencia y cárguela desde Inventario › Lotes y series.");
            }
            if (manualStock.Count > 0 && existing != null && !canAdjustStock)
            {
                issues.Add("El producto ya existe y usted no tiene permiso para corregir existencias: deje " +
                           "vacías las columnas de existencia o pida el permiso «Ingresos y egresos de inventario».");
            }

            // An existing product keeps its inventory cost and ignores the sheet; the sheet cost
            // only applies to new products, else 0.
            decimal cost = existing?.Cost ?? row.Cost ?? 0;
            // A price of zero or less in the sheet falls back to the existing price, and to 0 for
            // a new product.
            decimal price = row.Price is > 0 ? row.Price.Value : existing?.Price ?? 0m;
            // Per-unit liquor tax comes only from an existing product that has it; new products
            // count it as 0.
            decimal taxPerUnit = existing is { HasLiquorTax: true } ? existing.LiquorTaxPerUnit : 0;
            // Ingredients skip the price checks, and so do rows whose tax could not be resolved.
            if (tax != null && existing?.IsIngredient != true)
            {
                if (price == 0 && existing == null)
                {
                    // Un producto nuevo puede venir sin precio en la planilla: se le pone el precio
                    // mínimo que cubre el costo con su impuesto, para que no bloquee la carga.
                    if (PriceMath.PriceForMargin(cost, 0, tax.Percent, 0) is { } skip)
                    {
                        // If PriceForMargin returns null, the price stays 0 and the check below
                        // decides.
                        price = skip;
                    }
                }
                // The message adds a note on cost only when the product exists and the sheet also
                // gave a cost, since that cost was ignored.
                if (PriceMath.IsBelowCost(price, tax.Percent, cost, taxPerUnit))
                {
                    issues.Add($"El precio {price:N0} es menor que el costo {cost:N0} con su impuesto " +
                               $"({tax.Name}): el precio mínimo es " +
                               $"{PriceMath.PriceForMargin(cost, 0, tax.Percent, taxPerUnit):N0}. " +
                               "Suba el precio o revise el costo." +
                               (existing == null || row.Cost == null ? ""
                                   : " En un producto que ya existe el costo no se toma del archivo: es el que lleva el inventario."));
                }
            }

            // Misma regla que al guardar un producto suelto.
            if (issues.Count == 0 && tax != null)
            {
                try
                {
                    // The product is built only to run its domain checks and is then thrown away;
                    // this runs only when the row has no other issues.
                    var checkOnly = new DomainProduct(code, row.Name!, null, unitCode, mode, tax.Id, price, cost, tracksStock);
                    checkOnly.SetBarcodes(barcodes);
                }
                catch (Lanverex.Domain.Common.DomainException e)
                {
                    issues.Add(e.Message);
                }
            }

            if (issues.Count > 0)
            {
                string prefix = code.Length > 0 ? code + ": " : "";
                // Each failing row yields one error, with all its issues joined by spaces and
                // prefixed by the code if there is one.
                errors.Add(new ImportErrorDto(row.Row, prefix + string.Join(" ", issues)));
                continue;
            }

            // The raw row.Cost is passed on, null when the column is empty, not the cost worked
            // out above. UnitGiven records whether the column was given at all.
            plan.Add(new ImportPlan(row.Row, code, row.Name!, existing != null, row.Category, unitCode,
                UnitGiven: row.Unit != null,
                mode, tax!.Id, price, row.Cost, row.TrackStock, row.Brand, barcodes, manualStock));
        }

        // Each row ends up either in the plan or in the errors, never in both.
        return (plan, errors);
    }

    // The import cells: a tax by its code or its percent, the sale mode by its word (empty: unit),
    // the unit code uppercased and a warehouse by its column or its name.
    static TaxRate? ResolveTax(string code, List<TaxRate> taxes) =>
        taxes.FirstOrDefault(t => string.Equals(t.Code, code.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? (decimal.TryParse(code.Trim().TrimEnd('%'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var percent) ? taxes.FirstOrDefault(t => t.Percent == percent) : null);

    /// <summary>
    /// The cell is trimmed and lowercased before matching, so " Peso " gives Weight; the error
    /// message shows the cell as written.
    /// </summary>
    static SaleMode ParseMode(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        null or "" or "unidad" => SaleMode.Unit,
        "peso" => SaleMode.Weight,
        "medida" => SaleMode.Measure,
        _ => throw AppException.Validation("import.sale_mode", $"El modo de venta «{mode}» no existe. Escriba unidad, peso o medida."),
    };

    /// <summary>
    /// A blank cell gives null, which is why the plan records UnitGiven separately.
    /// </summary>
    static string? UnitCode(string? unit) => string.IsNullOrWhiteSpace(unit) ? null : unit.Trim().ToUpperInvariant();

    /// <summary>
    /// The first warehouse in list order whose column header or name matches, ignoring case, wins;
    /// no match gives null.
    /// </summary>
    static Guid? FindWarehouse(IReadOnlyList<StockColumn> warehouses, string name) => warehouses.FirstOrDefault(w =>
        string.Equals(w.Column, name, StringComparison.OrdinalIgnoreCase)
        || string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))?.WarehouseId;
}
