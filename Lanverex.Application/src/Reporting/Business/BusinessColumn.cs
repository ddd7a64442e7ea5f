/*
 * Describes the columns of each business report and turns their display headers into stable field
 * names. Each BusinessColumn carries a header, a value kind, an optional explicit field name and
 * label, alternative headers, the groupings it is limited to and an optional flag.
 * BusinessReportColumns holds one ordered column list per report key. Default filters a report's
 * list by its first grouping through AppearsIn. FieldName derives a PascalCase key from a header
 * whenever a column sets no Name. Matches compares headers trimmed and case-insensitively, and
 * also accepts a country-specific term for the taxpayer column.
 */
using System.Globalization;
using System.Text;
using Lanverex.Contracts;

namespace Lanverex.Application.Reporting.Business;

/// <summary>
/// One column of a business report: its header and the kind of value it holds (text,
/// number, money or date), so that the screen, the PDF and every export format agree
/// about it.
/// </summary>
internal sealed record BusinessColumn(
  string   Header,
  ExportColumnKind Kind,
  string?  Name     = null,
  string?  Label    = null,
  string[]? Aliases = null,
  string[]? Only    = null,
  bool     Optional = false)
{
  /// <summary>
  /// The canonical spelling, the one that becomes the field's dictionary key.
  /// Stable even when the display header is country-specific.
  /// </summary>
  public string FieldName => Name ?? BusinessReportColumns.FieldName(Header);

  /// <summary>The wording people read; consumers may translate it per country.</summary>
  public string FieldLabel => Label ?? Header;

  /// <summary>
  /// Whether the header varies. True when it has <see cref="Aliases"/>, or is the
  /// taxpayer number.
  /// </summary>
  public bool HasVariableHeader => (Aliases is { Length: > 0 }) || IsTaxId;

  /// <summary>The country's taxpayer number: a column every report can be asked for.</summary>
  public bool IsTaxId => Header is "NIT";

  /// <summary>Whether this column answers to the given header, case-insensitively.</summary>
  public bool Matches(string header) =>
    Same(header, Header)
    || (Aliases?.Any(a => Same(a, header)) ?? false)
    || (IsTaxId && Same(header, CountryFormat.Term("id_tributario", "NIT")));

  /// <summary>
  /// Whether the column takes part of a report grouped by <paramref name="grouping"/>.
  /// Null means it does in every view.
  /// </summary>
  public bool AppearsIn(string? grouping) =>
    Only is null
    || (grouping is not null && Only.Contains(grouping, StringComparer.OrdinalIgnoreCase));

  /// <summary>
  /// Trims both strings and compares them ordinally ignoring case, so " mes " matches "Mes";
  /// accents are not folded, so "Dia" does not match "Día".
  /// </summary>
  private static bool Same(string a, string b) =>
    string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The columns of every business report, by report key.
/// </summary>
internal static class BusinessReportColumns
{
  /// <summary>
  /// The country's taxpayer number, wherever the report has a column for one.
  /// </summary>
  public const string TaxIdHeader = "NIT";

  /// <summary>
  /// Builds a text column; it is the only helper that takes aliases, because the others always pass
  /// null, so among columns built here only text columns (and the taxpayer column) can report
  /// HasVariableHeader. Because "only" is the fifth parameter here, a grouping filter on a text
  /// column needs an extra null for aliases, as in T("Número", null, null, null, ["invoice"]).
  /// </summary>
  private static BusinessColumn T(
    string h,
    string? name = null,
    string? label = null,
    string[]? aliases = null,
    string[]? only = null)
    => new(h, ExportColumnKind.Text, name, label, aliases, only);

  /// <summary>A money column.</summary>
  private static BusinessColumn M(string h, string? name = null, string? label = null, string[]? only = null)
    => new(h, ExportColumnKind.Money, name, label, null, only);

  /// <summary>
  /// Builds a number column, such as counts and percentages; unlike T it has no aliases parameter,
  /// so its fourth argument is the grouping filter.
  /// </summary>
  private static BusinessColumn N(string h, string? name = null, string? label = null, string[]? only = null)
    => new(h, ExportColumnKind.Number, name, label, null, only);

  /// <summary>
  /// Builds a date column; the grouping filter is the fourth positional argument, as in D("Fecha",
  /// null, null, ["invoice"]), one position earlier than in T.
  /// </summary>
  private static BusinessColumn D(string h, string? name = null, string? label = null, string[]? only = null)
    => new(h, ExportColumnKind.Date, name, label, null, only);

  // Groupings in which only some of the columns appear.
  private static readonly string[] DayMonth = ["day", "month"];
  /// <summary>
  /// Grouping names are compared case-insensitively by AppearsIn. A column with a filter is left
  /// out when no grouping is given: if the definition has no groupings, Default for
  /// "compras-periodo" keeps only Subtotal, Impuestos and Retenciones.
  /// </summary>
  private static readonly string[] Reconciliations = ["inventario", "clientes", "proveedores"];

  /// <summary>
  /// Yields six optional money columns in pairs per rate: Base 16 %, IVA 16 %, Base 8 %, IVA 8 %,
  /// Base 31 %, IVA 31 %. They are spread into both IVA books just before the closing columns.
  /// Their field names come from FieldName, e.g. "Base 16 %" becomes "Base16Pct".
  /// </summary>
  private static IEnumerable<BusinessColumn> VenezuelanRates() =>
    new[] { "16", "8", "31" }.SelectMany(rate => new BusinessColumn[]
    {
      M($"Base {rate} %") with { Optional = true },
      M($"IVA {rate} %") with { Optional = true }
    });

  /// <summary>
  /// Keys are looked up case-insensitively, and each list's order is the report's column order. An
  /// explicit Name keeps field keys apart where headers would clash or vary. In "caja-diferencias"
  /// both columns are headed "Cierre", but the date one is keyed "FechaCierre". Grouping columns
  /// are keyed "Agrupacion" so the key stays the same whichever alias heads them.
  /// </summary>
  private static readonly Dictionary<string, IReadOnlyList<BusinessColumn>> Map = new(StringComparer.OrdinalIgnoreCase)
  {
    // =====================================================================
    //  VENTAS
    // =====================================================================
    ["ventas-periodo"] = [
      T("Día", "Agrupacion", "Día, mes, hora o sede",
        ["Mes", "Hora", "Día de la semana", "Sede"]),
      N("Ventas"),
      N("Devoluciones"),
      M("Bruto"),
      M("Descuentos"),
      M("Base"),
      M("Impuestos"),
      M("Total"),
      M("Ticket promedio")
    ],

    ["ventas-producto"] = [
      T("Código"),
      T("Producto"),
      T("Categoría"),
      T("Marca"),
      N("Cantidad"),
      M("Bruto"),
      M("Descuentos"),
      M("Venta sin impuestos"),
      M("Impuestos"),
      M("Total"),
      M("Costo"),
      M("Utilidad"),
      N("Margen %")
    ],

    ["ventas-categoria"] = [
      T("Categoría", "Agrupacion", "Categoría o marca", ["Marca"]),
      N("Productos"),
      N("Cantidad"),
      M("Venta sin impuestos"),
      M("Total"),
      M("Costo"),
      M("Utilidad"),
      N("Margen %"),
      N("Participación %")
    ],

    ["ventas-vendedor"] = [
      T("Vendedor"),
      T("Código"),
      N("Ventas"),
      N("Devoluciones"),
      M("Valor devuelto"),
      M("Venta neta"),
      M("Ticket promedio"),
      M("Utilidad"),
      N("Participación %")
    ],

    ["ventas-cajero"] = [
      T("Cajero"),
      N("Ventas"),
      N("Devoluciones"),
      M("Valor devuelto"),
      M("Venta neta"),
      M("Ticket promedio"),
      M("Utilidad"),
      N("Participación %")
    ],

    ["ventas-cliente"] = [
      T("Cliente"),
      T("Documento"),
      N("Compras"),
      N("Devoluciones"),
      M("Venta neta"),
      M("Ticket promedio"),
      D("Última compra"),
      N("Participación %")
    ],

    ["ventas-medio-pago"] = [
      T("Medio de pago"),
      N("Transacciones"),
      M("Cobrado"),
      M("Devuelto"),
      M("Neto"),
      N("Participación %")
    ],

    ["ventas-devoluciones"] = [
      D("Fecha"),
      T("Número"),
      T("Venta original"),
      T("Cliente"),
      T("Usuario"),
      T("Motivo"),
      N("Unidades"),
      M("Base"),
      M("Impuestos"),
      M("Total")
    ],

    // =====================================================================
    //  INVENTARIO
    // =====================================================================
    ["inventario-existencias"] = [
      T("Código"),
      T("Producto"),
      T("Categoría"),
      T("Bodega"),
      N("Existencia"),
      M("Costo promedio"),
      M("Costo PEPS"),
      M("Valor al costo"),
      M("Precio de venta"),
      M("Valor a precio de venta"),
      M("Utilidad unitaria"),
      N("Margen %")
    ],

    ["inventario-utilidad"] = [
      T("Código"),
      T("Producto"),
      T("Categoría"),
      N("Cantidad"),
      M("Precio promedio"),
      M("Costo promedio"),
      M("Venta sin impuestos"),
      M("Costo"),
      M("Utilidad"),
      N("Margen %"),
      N("Participación en la utilidad %")
    ],

    ["inventario-rotacion"] = [
      T("Código"),
      T("Producto"),
      T("Categoría"),
      N("Existencia inicial"),
      N("Existencia final"),
      N("Existencia promedio"),
      N("Unidades vendidas"),
      M("Costo de lo vendido"),
      N("Rotación (veces)"),
      N("Días de inventario")
    ],

    ["inventario-sin-movimiento"] = [
      T("Código"),
      T("Producto"),
      T("Categoría"),
      N("Existencia"),
      M("Costo"),
      M("Valor"),
      D("Última venta"),
      D("Última compra"),
      N("Días sin venta")
    ],

    ["inventario-bajo-minimo"] = [
      T("Código"),
      T("Producto"),
      T("Categoría"),
      N("Existencia"),
      N("Mínimo"),
      N("Máximo"),
      N("A pedir"),
      T("Último proveedor"),
      M("Último costo"),
      M("Valor a pedir")
    ],

    ["inventario-lotes"] = [
      T("Código"),
      T("Producto"),
      T("Lote"),
      T("Bodega"),
      D("Vence"),
      N("Días"),
      N("Existencia"),
      M("Costo"),
      M("Valor")
    ],

    // =====================================================================
    //  COMPRAS
    // =====================================================================
    // The invoice's own columns appear only in the per-invoice view; totals over
    // several invoices only in the day and month views.
    ["compras-periodo"] = [
      T("Día", "Agrupacion", "Día o mes", ["Mes"], DayMonth),
      N("Facturas", null, null, DayMonth),
      D("Fecha", null, null, ["invoice"]),
      T("Número", null, null, null, ["invoice"]),
      T("Proveedor", null, null, null, ["invoice"]),
      T("Factura", null, null, null, ["invoice"]),
      T("Bodega", null, null, null, ["invoice"]),
      T("Sede", null, null, null, ["invoice"]),
      T("Pago", null, null, null, ["invoice"]),
      M("Subtotal"),
      M("Descuentos", null, null, DayMonth),
      M("Impuestos"),
      M("Total facturas", null, null, DayMonth),
      M("Retenciones"),
      M("Devoluciones y notas", null, null, DayMonth),
      M("Compras netas", null, null, DayMonth),
      M("Total", null, null, ["invoice"])
    ],

    ["compras-proveedor"] = [
      T("Proveedor"),
      T(TaxIdHeader),
      N("Facturas"),
      M("Subtotal"),
      M("Impuestos"),
      M("Retenciones"),
      M("Total facturas"),
      M("Devoluciones y notas"),
      M("Compras netas"),
      N("Participación %")
    ],

    ["compras-producto"] = [
      T("Código"),
      T("Producto"),
      T("Categoría"),
      N("Cantidad"),
      M("Costo promedio"),
      M("Último costo"),
      T("Último proveedor"),
      M("Base comprada"),
      N("Devuelto"),
      M("Base devuelta"),
      M("Base neta")
    ],

    ["compras-devoluciones"] = [
      D("Fecha"),
      T("Número"),
      T("Tipo"),
      T("Compra"),
      T("Proveedor"),
      T("Motivo o concepto"),
      T("Nota del proveedor"),
      M("Base"),
      M("Impuestos"),
      M("Retenciones"),
      M("Total"),
      T("Se compensó con")
    ],

    ["compras-por-pagar"] = [
      T("Proveedor"),
      T(TaxIdHeader),
      T("Teléfono"),
      M("Saldo"),
      M("Por vencer"),
      M("1 a 30 días"),
      M("31 a 60 días"),
      M("Más de 60 días"),
      D("Próximo vencimiento"),
      D("Último pago")
    ],

    ["compras-estado-cuenta"] = [
      D("Fecha"),
      T("Documento"),
      T("Factura del proveedor"),
      T("Concepto"),
      D("Vence"),
      M("Cargo"),
      M("Abono"),
      M("Saldo")
    ],

    ["compras-retenciones"] = [
      // Dates, documents and invoices appear only in the detail view.
      D("Fecha", null, null, ["detail"]),
      T("Documento", null, null, null, ["detail"]),
      T("Factura", null, null, null, ["detail"]),
      T("Proveedor"),
      T(TaxIdHeader),
      T("Concepto"),
      T("Tipo"),
      N("Tarifa %"),
      M("Base"),
      M("Valor")
    ],

    // =====================================================================
    //  DECLARACIONES DEL IVA
    // =====================================================================
    ["ventas-libro-iva"] = [
      N("N.º"),
      D("Fecha"),
      T("RIF o cédula"),
      T("Nombre o razón social"),
      T("Tipo"),
      T("N.º factura"),
      T("N.º de control"),
      T("N.º nota de crédito"),
      T("Factura afectada"),
      T("Reporte Z"),
      M("Total con IVA"),
      M("Exentas, exoneradas y no sujetas", "Exentas"),
      .. VenezuelanRates(),
      M("IGTF percibido")
    ],

    ["compras-libro-iva"] = [
      N("N.º"),
      D("Fecha factura"),
      T("RIF"),
      T("Proveedor"),
      T("Tipo"),
      T("N.º factura"),
      T("N.º de control"),
      T("N.º nota de crédito"),
      T("Factura afectada"),
      M("Total con IVA"),
      M("Sin derecho a crédito fiscal"),
      .. VenezuelanRates(),
      M("IVA retenido"),
      T("Comprobante de retención")
    ],

    // =====================================================================
    //  CARTERA
    // =====================================================================
    ["cartera-edades"] = [
      T("Cliente"),
      T("Documento"),
      T("Teléfono"),
      M("Saldo"),
      M("Por vencer"),
      M("1 a 30 días"),
      M("31 a 60 días"),
      M("61 a 90 días"),
      M("91 a 180 días"),
      M("181 a 360 días"),
      M("Más de 360 días"),
      M("Cupo disponible"),
      D("Último abono")
    ],

    ["cartera-estado-cuenta"] = [
      D("Fecha"),
      T("Documento"),
      T("Concepto"),
      D("Vence"),
      M("Cargo"),
      M("Abono"),
      M("Saldo")
    ],

    ["cartera-abonos"] = [
      D("Fecha"),
      T("Recibo"),
      T("Cliente"),
      T("Documento"),
      T("Medio de pago"),
      T("Referencia"),
      T("Usuario"),
      M("Valor")
    ],

    // =====================================================================
    //  CONTABILIDAD E INFORMES CONTABLES
    // =====================================================================
    ["contabilidad-balance-prueba"] = [
      T("Cuenta"),
      T("Nombre"),
      M("Saldo inicial"),
      M("Débitos"),
      M("Créditos"),
      M("Saldo final")
    ],

    ["contabilidad-auxiliar"] = [
      D("Fecha"),
      T("Comprobante"),
      T("Cuenta"),
      T("Tercero"),
      T("Detalle"),
      M("Débito"),
      M("Crédito"),
      M("Saldo")
    ],

    ["contabilidad-resultados"] = [
      T("Cuenta"),
      T("Nombre"),
      M("Valor")
    ],

    ["contabilidad-balance-general"] = [
      T("Cuenta"),
      T("Nombre"),
      M("Valor")
    ],

    ["contabilidad-conciliaciones"] = [
      T("Concepto", null, null, null, ["resumen"]),
      T("Cuenta", null, null, null, ["resumen"]),
      T("Causa", null, null, null, Reconciliations),
      T("Documento", null, null, null, Reconciliations),
      T("Tipo", null, null, null, Reconciliations),
      D("Fecha", null, null, Reconciliations),
      T("Tercero", null, null, null, Reconciliations),
      M("Según operación"),
      M("Según contabilidad"),
      M("Diferencia"),
      N("Documentos con diferencia", null, null, ["resumen"])
    ],

    // =====================================================================
    //  CIERRES
    // =====================================================================
    ["caja-diferencias"] = [
      T("Cierre", null, "Cierre (número Z)"),
      T("Caja"),
      T("Abrió"),
      T("Cerró"),
      D("Apertura"),
      D("Cierre", "FechaCierre", "Fecha de cierre"),
      T("Medio"),
      M("Esperado"),
      M("Contado"),
      M("Diferencia")
    ]
  };

  /// <summary>
  /// Returns the report's list or, for an unknown key, an empty list, so callers never receive
  /// null.
  /// </summary>
  public static IReadOnlyList<BusinessColumn> Of(string key) =>
    Map.GetValueOrDefault(key) ?? [];

  /// <summary>
  /// Every registered report key, as stored in the case-insensitive map.
  /// </summary>
  public static IEnumerable<string> Keys => Map.Keys;

  /// <summary>
  /// The columns of the report, in their own order, that appear in the view of the
  /// definition's first grouping.
  /// </summary>
  /// <param name="def">The report being typed.</param>
  public static IReadOnlyList<BusinessColumn> Default(ReportDefinition def) =>
    Of(def.Key)
      .Where(c => c.AppearsIn(def.Groupings?.FirstOrDefault()?.Value))
      .ToList();

  /// <summary>
  /// The field name a display header maps to: its letters and digits in PascalCase,
  /// with accents dropped, "%" read as "Pct", "N.º" as "No", and a leading digit
  /// prefixed with "De".
  /// </summary>
  public static string FieldName(string header)
  {
    // The order of replacements matters. "%" becomes " Pct " with spaces so it forms its own
    // capitalised word. "N.º" is replaced before the lone "º", so "N.º factura" gives "No factura"
    // rather than "Noo". FormD then splits accented letters into a base letter plus a combining
    // mark, so "í" becomes "i" followed by an acute mark.
    string withSpaces = header.Replace("%", " Pct ").Replace("N.º", "No").Replace("º", "o")
      .Normalize(NormalizationForm.FormD);
    // Collects the kept letters and digits; everything else only marks where a new word starts.
    StringBuilder compact = new();
    // Starts true so the first kept character is upper-cased.
    bool boundary = true;

    // Walks the decomposed text one char at a time, so each combining mark from FormD is a
    // separate char.
    foreach (char character in withSpaces)
    {
      // Drops combining marks without touching boundary, so "Día" stays one word and gives "Dia"
      // rather than "DiA".
      if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
        continue;

      // Only ASCII letters and digits are kept; a character with no ASCII base after decomposition
      // is treated like punctuation.
      if (char.IsAsciiLetterOrDigit(character))
      {
        // Only the first letter of each word is changed, and the rest keeps its case. "RIF o
        // cédula" becomes "RIFOCedula", with "IVA" and "RIF" left whole.
        compact.Append(boundary ? char.ToUpperInvariant(character) : character);
        // Later characters of the same word keep their case until a separator is met.
        boundary = false;
      }
      else
      {
        // Spaces, dots, parentheses and any other kept-out character start a new word, so
        // "Rotación (veces)" becomes "RotacionVeces".
        boundary = true;
      }
    }

    // An empty header, or one with no letters or digits, yields an empty field name.
    string result = compact.ToString();
    // A name starting with a digit gets a prefix. "1 a 30 días" compacts to "1A30Dias" and is
    // returned as "De1A30Dias".
    if (result.Length > 0 && char.IsDigit(result[0]))
    {
      // The same rule gives "De31A60Dias" for "31 a 60 días" and "De181A360Dias" for "181 a 360
      // días".
      return $"De{result}";
    }

    // Headers already starting with a letter are returned as compacted. "Participación en la
    // utilidad %" becomes "ParticipacionEnLaUtilidadPct".
    return result;
  }
}
