/*
 * Imports and exports product sheets. ReadAsync maps headers through the alias lists and requires
 * the code and name columns. Any header position left unmapped that WarehouseColumn accepts
 * becomes a per-warehouse stock column. Each non-blank row becomes a ProductSheetRow with its
 * sheet row number, and numbers that fail to parse are collected as messages on that row instead
 * of stopping the import. Write emits either semicolon-separated UTF-8 text or an Excel workbook.
 * HeadersFor sets the column layout for both Write and Template: with more than one warehouse, the
 * single Existencia column is replaced by one "Existencia <warehouse>" column per warehouse.
 */
using ClosedXML.Excel;
using Lanverex.Application;
using Lanverex.Application.Abstractions;

namespace Lanverex.Infrastructure.Files;

/// <summary>
/// Reads and writes the product sheet (Excel, CSV or TXT). Besides its own layout it accepts
/// the headers that other POS systems export, and it can carry one stock column per warehouse
/// ("Existencia <bodega>").
/// </summary>
internal sealed class ProductSpreadsheet : IProductSpreadsheet
{
    /// <summary>Number of product rows accepted in a single file.</summary>
    public const int MaxRows = 20000;

    /// <summary>
    /// Export and template column order. Existencia must stay last, because HeadersFor drops the
    /// last entry when it switches to per-warehouse stock columns.
    /// </summary>
    private static readonly string[] Headers =
    [
        "Codigo", "Nombre", "Categoria", "Marca", "Unidad", "ModoVenta", "Impuesto",
        "Precio", "Costo", "ControlaInventario", "CodigosBarras", "Existencia"
    ];

    /// <summary>Logical columns and the headers each one is recognised by.</summary>
    internal static readonly (string Column, string[] Aliases)[] Columns =
    [
        ("Codigo", ["codigo", "codigointerno", "codigoproducto", "codproducto", "cod", "referencia",
                    "ref", "sku", "plu", "item", "id"]),
        ("Nombre", ["nombre", "nombreproducto", "producto", "descripcion", "articulo",
                    "nombredelproducto", "detalle"]),
        ("Categoria", ["categoria", "grupo", "linea", "familia", "departamento", "seccion",
                       "subcategoria"]),
        ("Marca", ["marca", "fabricante", "laboratorio", "brand"]),
        ("Unidad", ["unidad", "unidadmedida", "unidaddemedida", "um", "medida", "presentacion"]),
        ("ModoVenta", ["modoventa", "tipoventa", "ventapor"]),
        ("Pesable", ["pesable", "porpeso", "ventaporpeso", "vendeporpeso", "granel"]),
        ("Impuesto", ["impuesto", "iva", "tarifaiva", "%iva", "porcentajeiva", "ivaporcentaje",
                      "tipoimpuesto", "impuestos", "tax"]),
        ("Precio", ["precio", "precioventa", "preciodeventa", "pvp", "preciopublico", "precio1",
                    "valorventa", "valor", "precioconiva", "preciounitario"]),
        ("Costo", ["costo", "costounitario", "preciocompra", "preciodecompra", "valorcompra",
                   "costopromedio", "ultimocosto"]),
        ("ControlaInventario", ["controlainventario", "manejainventario", "inventariable",
                                "controlarinventario", "controlstock"]),
        ("CodigosBarras", ["codigosbarras", "codigobarras", "codigodebarras", "codigosdebarras",
                           "barcode", "ean", "ean13", "upc"]),
        ("Existencia", ["existencia", "existencias", "stock", "cantidad", "cantidaddisponible",
                        "inventario", "saldo", "unidades", "stockactual"])
    ];

    /// <summary>
    /// The warehouse an unrecognised header refers to, or null when it is not a stock column.
    /// It accepts headers such as "Existencia Tunja" or "Existencias Pereira".
    /// </summary>
    internal static string? WarehouseColumn(string header)
    {
        var raw = header.Trim();
        // The return inside the loop ends the search at the first prefix that matches. The longer
        // "existencias" is therefore tried first, and a singular header falls through to
        // "existencia".
        foreach (var prefix in new[] { "existencias", "existencia" })
        {
            // The header must be longer than the prefix, so a bare "Existencia" never names a
            // warehouse and the slices below stay in range.
            if (raw.Length <= prefix.Length) continue;
            // Compares only the header's leading characters, after TableReader.Normalize, with the
            // prefix.
            if (TableReader.Normalize(raw[..prefix.Length]) != prefix) continue;
            // Strips the separators that may sit between the word and the warehouse name. For
            // example, "Existencia: Tunja" leaves "Tunja", and "Existencia -" leaves an empty
            // string, which is rejected below.
            var rest = raw[prefix.Length..].TrimStart(' ', ':', '-', '–', '·', '_', '.');
            // The word has to end where the name of the warehouse starts.
            return rest.Length > 0 && !char.IsLetter(raw[prefix.Length]) ? rest : null;
        }
        return null;
    }

    /// <summary>
    /// Same flow as the customer import, plus per-warehouse stock and per-row parse problems.
    /// </summary>
    public async Task<IReadOnlyList<ProductSheetRow>> ReadAsync(Stream content, string fileName,
        CancellationToken ct = default)
    {
        var table = await TableReader.ReadAsync(content, fileName, MaxRows, ct);
        if (table.Count == 0) return [];

        var idx = TableReader.MapColumns(table[0], Columns);
        if (idx["Codigo"] < 0 || idx["Nombre"] < 0)
            throw new AppException(AppErrorKind.Validation, "import.headers",
                "No se reconocieron las columnas de código y nombre. Use encabezados como Codigo, " +
                "Referencia o SKU y Nombre o Descripción.");

        // Collects the header positions already claimed by a logical column. Only the remaining
        // positions are tested as warehouse columns, so no cell feeds two fields.
        var mapped = idx.Values.Where(i => i >= 0).ToHashSet();
        var extraStock = new List<(int Col, string Warehouse)>();
        for (var c = 0; c < table[0].Length; c++)
        {
            if (mapped.Contains(c)) continue;
            var warehouse = WarehouseColumn(table[0][c]);
            if (warehouse != null) extraStock.Add((c, warehouse));
        }

        var rows = new List<ProductSheetRow>();
        for (var r = 1; r < table.Count; r++)
        {
            var row = table[r];
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            // Parse problems are gathered per row, and the row is still added, so the caller can
            // report the messages next to its row number.
            var problems = new List<string>();

            string? At(string col)
            {
                var i = idx[col];
                return i >= 0 && i < row.Length && !string.IsNullOrWhiteSpace(row[i])
                    ? row[i].Trim() : null;
            }

            // Uses the header text as written in the file for error messages, and falls back to
            // the logical name when the column is unmapped.
            string Column(string col)
            {
                var i = idx[col];
                return i >= 0 ? table[0][i].Trim() : col;
            }

            // TableReader.Num throws AppException on text it cannot parse. That exception is
            // turned into a message quoting the column and the value, and the field becomes null.
            // Other exception types still propagate.
            decimal? Amount(string? value, string column)
            {
                try { return TableReader.Num(value); }
                catch (AppException) { problems.Add($"En la columna {column} dice «{value}», que no es un número."); return null; }
            }

            // Reads each warehouse column in header order. A row too short to reach the column
            // gives null, and entries whose quantity ends up null are dropped. A warehouse
            // therefore appears only when its cell produced a number.
            var stock = extraStock
                .Select(w => (w.Warehouse, Quantity: w.Col < row.Length
                    ? Amount(row[w.Col], table[0][w.Col].Trim()) : null))
                .Where(w => w.Quantity != null)
                .Select(w => new WarehouseStock(w.Warehouse, w.Quantity!.Value))
                .ToList();

            // A non-empty ModoVenta wins over Pesable, which is the Yes/No one.
            var mode = At("ModoVenta") ?? (TableReader.Bool(At("Pesable")) == true ? "peso" : null);

            // Arguments follow ProductSheetRow's constructor order, not the Headers order; Marca
            // comes after Existencia here.
            rows.Add(new ProductSheetRow(
                r + 1,
                At("Codigo"),
                At("Nombre"),
                At("Categoria"),
                At("Unidad"),
                mode,
                At("Impuesto"),
                Amount(At("Precio"), Column("Precio")),
                Amount(At("Costo"), Column("Costo")),
                TableReader.Bool(At("ControlaInventario")),
                At("CodigosBarras"),
                Amount(At("Existencia"), Column("Existencia")),
                At("Marca"),
                stock,
                problems));
        }
        return rows;
    }

    /// <summary>
    /// Used both for the export headers and for the template help, so the two agree on each
    /// warehouse's column name.
    /// </summary>
    private static string StockHeader(string warehouse) => "Existencia " + warehouse;

    private static string[] HeadersFor(IReadOnlyList<string>? warehouses)
    {
        // Null or a single warehouse keeps the plain 12-column layout. With ["Principal", "Tunja",
        // "Pereira"], the 11 fixed headers plus 3 stock headers give 14 columns.
        if (warehouses == null || warehouses.Count <= 1) return Headers;
        var list = new List<string>(Headers[..^1]);
        list.AddRange(warehouses.Select(StockHeader));
        return list.ToArray();
    }

    /// <summary>Export of the store's products.</summary>
    public byte[] Write(IEnumerable<ProductSheetRow> rows, bool excel,
        IReadOnlyList<string>? warehouses = null)
    {
        var headers = HeadersFor(warehouses);
        // This must match the condition in HeadersFor, so that each data row is exactly as wide as
        // the header row.
        var perWarehouse = warehouses != null && warehouses.Count > 1;

        // Each row holds 11 fixed values, then either one quantity per warehouse, in the order of
        // warehouses, or the single Stock. A warehouse the product has no entry for gives null,
        // and a TrackStock that is not true exports as "NO".
        var data = rows.Select(r => new object?[]
        {
            r.Code, r.Name, r.Category, r.Brand, r.Unit, r.SaleMode, r.TaxCode, r.Price, r.Cost,
            r.TrackStock == true ? "SI" : "NO", r.Barcodes
        }.Concat<object?>(perWarehouse
            ? warehouses!.Select(w => (object?)r.StockByWarehouse?.FirstOrDefault(s => s.Warehouse == w)?.Quantity)
            : [r.Stock]).ToArray()).ToList();

        // Text export: decimals use the invariant culture, so 4200.5 is always written "4200.5"
        // whatever the server culture. The UTF-8 preamble marks the bytes as UTF-8.
        if (!excel)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(string.Join(';', headers.Select(Csv)));
            foreach (var cells in data)
                sb.AppendLine(string.Join(';', cells.Select(v =>
                    Csv(v is decimal d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : v?.ToString()))));
            return System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
        }

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Productos");
        for (var c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
        ws.Row(1).Style.Font.Bold = true;
        // Null becomes an empty cell and decimals stay numeric. Anything else is written as text.
        for (var r = 0; r < data.Count; r++)
            for (var c = 0; c < headers.Length; c++)
                ws.Cell(r + 2, c + 1).Value = data[r][c] switch
                {
                    null => Blank.Value,
                    decimal d => d,
                    var v => Convert.ToString(v)!
                };
        // Measures column widths from at most the first 200 rows, header included, which bounds
        // the cost on large exports.
        ws.Columns().AdjustToContents(1, Math.Min(data.Count + 1, 200));
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Quotes a value only when it contains ';', ',', '"' or a newline, doubling any inner quotes:
    /// a"b;c becomes "a""b;c". Null becomes an empty field.
    /// </summary>
    private static string Csv(string? value)
        => value == null || value.IndexOfAny([';', ',', '"', '\n']) < 0
            ? value ?? ""
            : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Blank template with example rows and an instructions tab. The header tab uses the
    /// export headers so that the file uploads as-is; with several warehouses it repeats one
    /// stock column per warehouse instead of one single "Existencia".
    /// </summary>
    public byte[] Template(IReadOnlyList<string>? warehouses = null)
    {
        var perWarehouse = warehouses != null && warehouses.Count > 1;
        // One help line per warehouse column, or a single one for the plain Existencia column.
        var stockHelp = perWarehouse
            ? warehouses!.Select(w => (StockHeader(w),
                "Cantidad que debe quedar en " + w + ". Si el producto ya existe, se registra la " +
                "diferencia. Vacío: no se toca esa bodega.")).ToArray()
            : [("Existencia", "Cantidad que debe quedar en la bodega principal. Si el producto ya " +
                "existe, se registra la diferencia. Vacío: no se toca.")];

        const string Sheet = "Productos";
        var headers = HeadersFor(warehouses);
        // Cycles the sample quantities over the warehouses. Two warehouses get 50 and 30, and four
        // get 50, 30, 20, 50. The single-column layout uses only the first value.
        object?[] Stock(params int[] values) => perWarehouse
            ? warehouses!.Select((_, i) => (object?)values[i % values.Length]).ToArray()
            : [values[0]];

        // Eleven fixed values plus Stock(...), so each sample row is exactly as wide as headers.
        object?[][] SampleRows() =>
        [
            ["7702001", "ARROZ BLANCO 500 G", "GRANOS", "DIANA", "UND", "unidad", "IVA5",
             4200, 3500, "SI", "7702001000011", .. Stock(50, 30, 20)],
            ["QSO001", "QUESO CAMPESINO", "LACTEOS", "ALPINA", "KG", "peso", "Exento",
             22000, 16000, "SI", "", .. Stock(10, 6, 4)]
        ];
        var samples = SampleRows();

        var help = new List<(string, string)>
        {
            ("Codigo", "Obligatorio. Código interno o referencia; si ya existe, el producto se actualiza."),
            ("Nombre", "Obligatorio. Se guarda en mayúscula."),
            ("Categoria", "Obligatorio para productos nuevos. Si no existe, se crea. En un producto " +
                "que ya existe, vacío conserva la que tiene."),
            ("Marca", "Opcional. Si no existe, se crea."),
            ("Unidad", "UND, KG, G, L, ML, CAJA, PAQ... Si no existe, se crea."),
            ("ModoVenta", "unidad, peso o medida. Vacío: unidad."),
            ("Impuesto", "IVA19, IVA5, Exento, Excluido o el porcentaje (19, 5 %, 0,19). Vacío: IVA 19 %."),
            ("Precio", "Precio de venta al público con impuesto incluido."),
            ("Costo", "Costo unitario sin impuesto."),
            ("ControlaInventario", "SI o NO. Vacío: SI."),
            ("CodigosBarras", "Uno o varios separados por | (barra vertical)."),
        };
        // The stock help goes last, matching the position of the stock columns at the end of the
        // header row.
        help.AddRange(stockHelp);
        return TemplateBook.Build(Sheet, headers, samples, help.ToArray());
    }
}
