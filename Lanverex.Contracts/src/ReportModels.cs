using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Lanverex.Contracts;

/// <summary>Metadato de un reporte: el catálogo que sirve <c>GET /reports</c>.</summary>
/// <param name="Key">Identificador estable (va en la ruta <c>GET /reports/{key}</c>).</param>
/// <param name="Section">Sección del catálogo donde se agrupa.</param>
/// <param name="Title">Título en español del reporte.</param>
/// <param name="Subtitle">Subtítulo de contexto (qué calcula / cómo se lee).</param>
/// <param name="Filters">Filtros que el reporte acepta y aplica.</param>
/// <param name="Groupings">Dimensiones de agrupación disponibles (solo ventas).</param>
/// <param name="DayOptions">Opciones de corte en días (valor movido / sin movimiento / próximos a vencer).</param>
/// <param name="Required">Filtros obligatorios: sin ellos la consulta no responde (solo el lote de comisiones: debe quedar acotado).</param>
/// <param name="Module">Módulo que aporta el reporte (respeta sus interruptores de encendido; <c>null</c> en el núcleo).</param>
public sealed record ReportDefinition(
    string Key,
    ReportSection Section,
    string Title,
    string Subtitle,
    ReportFilters Filters,
    IReadOnlyList<ReportOption>? Groupings = null,
    IReadOnlyList<int>? DayOptions = null,
    ReportFilters Required = ReportFilters.None,
    string? Module = null);

/// <summary>
/// Query del endpoint <c>GET /reports/{key}</c>. Cada reporte lee solo los campos que declara en su
/// <see cref="ReportDefinition.Filters"/>; el resto se ignora. <c>branchId</c> es opcional SIEMPRE: sin sede
/// el reporte consolida todas las sedes del tenant. Fechas en formato calendario <c>yyyy-MM-dd</c>.
/// Las llaves JSON son las minúsculas del prototipo (from, to, corte, sede, bodega, categoria, marca,
/// cliente, proveedor, usuario, dias) más las de esta versión (agrupacion, cuenta, origen, caja, vendedor);
/// conviven sin cambiar lo ya existente.
/// </summary>
/// <param name="From">Desde (inclusive) para periodos y compras.</param>
/// <param name="To">Hasta (inclusive) para periodos y compras.</param>
/// <param name="Cutoff">Corte a una fecha dada: cuentas, stock e inventario se evalúan hasta ese día (historia al día). Sin él, el presente.</param>
/// <param name="BranchId">Acotar a una sede. Las cuentas y el inventario no tienen sede: quedan fuera de este filtro.</param>
/// <param name="WarehouseId">Acotar a una bodega (Inventario).</param>
/// <param name="CategoryId">Acotar a una categoría: los artículos de la categoría exacta.</param>
/// <param name="BrandId">Acotar a una marca.</param>
/// <param name="CustomerId">Acotar a un cliente.</param>
/// <param name="SupplierId">Acotar a un proveedor.</param>
/// <param name="UserId">Acotar a un cajero.</param>
/// <param name="Days">Cortes en días (valor movido / sin movimiento / próximos a vencer).</param>
/// <param name="Grouping">Agrupación: dia | sede | categoria | cliente | cajero.</param>
/// <param name="Account">Cuentas: cxc (por cobrar) o cxp (por pagar).</param>
/// <param name="Electronic">Origen de la venta (ventana): true electrónica / false POS / null ambas.</param>
/// <param name="RegisterId">Acotar a una caja (registro) concreta.</param>
/// <param name="SellerId">Acotar a quien registró el movimiento (el vendedor, en Licoreras).</param>
public sealed record ReportQuery(
    DateOnly? From = null,
    DateOnly? To = null,
    DateOnly? Cutoff = null,
    Guid? BranchId = null,
    Guid? WarehouseId = null,
    Guid? CategoryId = null,
    Guid? BrandId = null,
    Guid? CustomerId = null,
    Guid? SupplierId = null,
    Guid? UserId = null,
    int? Days = null,
    string? Grouping = null,
    string? Account = null,
    bool? Electronic = null,
    Guid? RegisterId = null,
    Guid? SellerId = null);

/// <summary>
/// Catálogo de claves de <see cref="ReportQuery"/> que pasan como <c>filters</c> de un reporte
/// definido por usuario (<c>GET /reports/custom/{id}</c>): el definition JSON se compara contra estas
/// claves para construir la query del reporte fuente.
/// </summary>
public static class ReportQueryFilters
{
    /// <summary>Corte a una fecha: cuentas e inventario se evalúan hasta ese día.</summary>
    public const string Cutoff = "corte";
    /// <summary>Sede del reporte.</summary>
    public const string Branch = "sede";
    /// <summary>Bodega del inventario.</summary>
    public const string Warehouse = "bodega";
    /// <summary>Categoría de artículo.</summary>
    public const string Category = "categoria";
    /// <summary>Marca de artículo.</summary>
    public const string Brand = "marca";
    /// <summary>Cliente.</summary>
    public const string Customer = "cliente";
    /// <summary>Proveedor.</summary>
    public const string Supplier = "proveedor";
    /// <summary>Usuario del POS.</summary>
    public const string User = "usuario";
    /// <summary>Cortes en días (valor movido / sin movimiento).</summary>
    public const string Days = "dias";
    /// <summary>Agrupación (dia, sede, categoria, cliente, cajero).</summary>
    public const string Grouping = "agrupacion";
    /// <summary>Cuentas: cxc / cxp.</summary>
    public const string Account = "cuenta";
    /// <summary>Origen de la venta (ventana): electronico / pos.</summary>
    public const string Origin = "origen";
    /// <summary>Caja (registro) concreta.</summary>
    public const string Register = "caja";
    /// <summary>Quien registró el movimiento (vendedor).</summary>
    public const string Seller = "vendedor";
    /// <summary>
    /// Convierte una query en filtros de reporte: solo las claves con valor (los mismos nombres que
    /// usan los endpoints de reportes). <c>origen</c> viaja como electronico/pos (legibles).
    /// </summary>
    public static Dictionary<string, string> ToFilters(ReportQuery q)
    {
        // Keys compare case-insensitively, so looking up "Sede" finds "sede".
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Put(string key, object? value)
        {
            // Dates and ints use the invariant culture so the saved text parses back the same way
            // under any server culture. A bool becomes electronico/pos, which FromFilters maps
            // back to true/false.
            var text = value switch
            {
                DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Guid g => g.ToString(),
                int i => i.ToString(CultureInfo.InvariantCulture),
                bool b => b ? "electronico" : "pos",
                _ => value?.ToString(),
            };
            // Null and whitespace-only values add no key, so an unset filter is simply absent from
            // the map. An empty Grouping string behaves the same way. Stored text is trimmed, so "
            // dia " is saved as "dia".
            if (!string.IsNullOrWhiteSpace(text)) map[key] = text.Trim();
        }
        // From and To are never written to the map. FromFilters takes the date range as separate
        // arguments instead.
        Put(Cutoff, q.Cutoff);
        Put(Branch, q.BranchId);
        Put(Warehouse, q.WarehouseId);
        Put(Category, q.CategoryId);
        Put(Brand, q.BrandId);
        Put(Customer, q.CustomerId);
        Put(Supplier, q.SupplierId);
        Put(User, q.UserId);
        // Only null is skipped, so Days = 0 is still written as "0".
        Put(Days, q.Days);
        Put(Grouping, q.Grouping);
        Put(Account, q.Account);
        Put(Origin, q.Electronic);
        Put(Register, q.RegisterId);
        Put(Seller, q.SellerId);
        return map;
    }
    /// <summary>
    /// Reconstruye una query a partir del <c>filters</c> guardado de un reporte definido por usuario,
    /// con el rango de fechas del reporte guardado como respaldo. Los UUID que no parsean se ignoran.
    /// </summary>
    public static ReportQuery FromFilters(IReadOnlyDictionary<string, string?> filters, DateOnly? from = null, DateOnly? to = null)
    {
        // Only the exact yyyy-MM-dd form parses. Anything else, such as a single-digit month,
        // quietly drops the cutoff.
        static DateOnly? Date(IReadOnlyDictionary<string, string?> f, string key) =>
            DateOnly.TryParseExact(Text(f, key), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
        // A value that is not a valid UUID yields null, so that filter is dropped rather than
        // raising an error.
        static Guid? Uuid(IReadOnlyDictionary<string, string?> f, string key) =>
            Guid.TryParse(Text(f, key), out var parsed) ? parsed : null;
        // A null map and blank values both yield null, and found values are trimmed. Whether key
        // lookup ignores case depends on the comparer of the dictionary passed in.
        static string? Text(IReadOnlyDictionary<string, string?> f, string key) =>
            f is not null && f.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        // NumberStyles.Integer allows surrounding spaces and a leading sign, so "-3" parses.
        // Decimals or values beyond the int range yield null.
        static int? Int(IReadOnlyDictionary<string, string?> f, string key) =>
            int.TryParse(Text(f, key), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

        // Lowercased so that "POS" or "True" also match. Both the readable form written by
        // ToFilters and plain true/false are accepted; any other value leaves Electronic null,
        // meaning both origins.
        var origin = Text(filters, Origin)?.ToLowerInvariant();
        bool? electronic = origin is "electronico" or "true" ? true
            : origin is "pos" or "false" ? false
            : null;

        // From and To come only from the arguments, never from the filters map. Grouping and
        // Account pass through as trimmed text without checking them against their allowed values.
        return new ReportQuery(
            From: from,
            To: to,
            Cutoff: Date(filters, Cutoff),
            BranchId: Uuid(filters, Branch),
            WarehouseId: Uuid(filters, Warehouse),
            CategoryId: Uuid(filters, Category),
            BrandId: Uuid(filters, Brand),
            CustomerId: Uuid(filters, Customer),
            SupplierId: Uuid(filters, Supplier),
            UserId: Uuid(filters, User),
            Days: Int(filters, Days),
            Grouping: Text(filters, Grouping),
            Account: Text(filters, Account),
            Electronic: electronic,
            RegisterId: Uuid(filters, Register),
            SellerId: Uuid(filters, Seller));
    }
}
