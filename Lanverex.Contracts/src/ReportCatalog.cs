/*
 * Holds a fixed, in-memory catalog of report definitions and the helpers that read it. Find
 * matches a key against All without regard to case and returns null when nothing matches. Title
 * turns a section into its sidebar heading, with "Caja" as the fallback for any section not named.
 * Href prefixes the key, so "ventas-periodo" becomes "reportes/ventas-periodo". Available checks
 * an entry's Module: a null module counts as available, "country:fiscal-printers" follows
 * CountryFormat.Current.FiscalPrinters, and any other module value yields false. The two day lists
 * supply the DayOptions of the stale-stock and expiring-lot entries.
 */
namespace Lanverex.Contracts;

// ------------------------------------------------------------------
// reports: the fixed catalog the backend serves so both clients list,
// filter and run the same reports without knowing them in advance.
// ------------------------------------------------------------------

/// <summary>
/// The dashboard's report catalog: one entry per report the backend knows how
/// to run.
/// </summary>
public static class ReportCatalog
{
    /// <summary>Looks a report up by its key, ignoring case; null when none matches.</summary>
    public static ReportDefinition? Find(string key) =>
        All.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>The sidebar heading a section's reports sit under.</summary>
    public static string Title(ReportSection section) => section switch
    {
        ReportSection.Sales => "Ventas",
        ReportSection.Inventory => "Inventario",
        ReportSection.Purchases => "Compras",
        ReportSection.Receivables => "Cartera",
        ReportSection.Accounting => "Contabilidad",
        _ => "Caja",
    };

    /// <summary>The relative address of a report.</summary>
    public static string Href(ReportDefinition r) => "reportes/" + r.Key;

    /// <summary>Whether the business holds the report's module — the fiscal reports need a country with fiscal printers.</summary>
    public static bool Available(ReportDefinition def) =>
        def.Module is null
            || (def.Module == "country:fiscal-printers" && CountryFormat.Current.FiscalPrinters);

    // The day thresholds the stale-stock and expiring-lot reports offer.
    private static readonly IReadOnlyList<int> StaleDays = [30, 60, 90, 180, 365];
    /// <summary>
    /// Static field initializers run in the order they are written, and All reads StaleDays and
    /// ExpiryDays while it is being built. Both lists must therefore stay declared above All. If
    /// they were moved below it, the inventario-sin-movimiento and inventario-lotes entries would
    /// be built while the lists were still null. ExpiryDays starts at 0, so the expiring-lot report
    /// offers a zero-day threshold alongside 30, 60 and 90, while the stale-stock report starts at
    /// 30 and reaches a full year at 365.
    /// </summary>
    private static readonly IReadOnlyList<int> ExpiryDays = [0, 30, 60, 90];

    /// <summary>
    /// An entry's section comes from its ReportSection argument, not from the block comment it sits
    /// under. For example, ventas-libro-iva is listed among the Compras entries but belongs to
    /// Sales. Find takes the first key that matches with FirstOrDefault, so keys must stay unique
    /// ignoring case, or a later duplicate can never be reached. Required is set on three entries,
    /// and each names one of that entry's own offered filters: Supplier, Customer or Account. Both
    /// fiscal books carry the fiscal-printers module, so Available returns false for them unless
    /// the current country format has fiscal printers.
    /// </summary>
    public static IReadOnlyList<ReportDefinition> All { get; } =
    [
        // --- Ventas ---
        new("ventas-periodo", ReportSection.Sales, "Ventas por periodo",
            "Las devoluciones restan.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.Origin
                | ReportFilters.Register | ReportFilters.Seller,
            Groupings:
            [
                new ReportOption("day", "Día"),
                new ReportOption("month", "Mes"),
                new ReportOption("hour", "Hora"),
                new ReportOption("weekday", "Día de la semana"),
                new ReportOption("branch", "Sede"),
            ]),
        new("ventas-producto", ReportSection.Sales, "Ventas por producto",
            "Venta sin impuestos, costo al que salió del inventario y utilidad.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.Category | ReportFilters.Brand
                | ReportFilters.Origin | ReportFilters.Register | ReportFilters.Seller),
        new("ventas-categoria", ReportSection.Sales, "Ventas por categoría y marca",
            "Venta sin impuestos, utilidad y participación.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.Register | ReportFilters.Seller,
            Groupings: [new ReportOption("category", "Categoría"), new ReportOption("brand", "Marca")]),
        new("ventas-vendedor", ReportSection.Sales, "Ventas por vendedor",
            "Vendedor o asesor elegido al cobrar; las devoluciones restan.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.Register | ReportFilters.Seller),
        new("ventas-cajero", ReportSection.Sales, "Ventas por cajero",
            "Usuario que registró la venta en la caja.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.Register | ReportFilters.Seller),
        new("ventas-cliente", ReportSection.Sales, "Ventas por cliente", "Compras de cada cliente en el periodo.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.Customer | ReportFilters.Register
                | ReportFilters.Seller),
        new("ventas-medio-pago", ReportSection.Sales, "Ventas por medio de pago",
            "Lo devuelto resta del medio con que se devolvió.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.Register | ReportFilters.Seller),
        new("ventas-devoluciones", ReportSection.Sales, "Devoluciones de venta",
            "Cada devolución con su venta original y el motivo.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.User | ReportFilters.Origin
                | ReportFilters.Register | ReportFilters.Seller),

        // --- Inventario ---
        new("inventario-existencias", ReportSection.Inventory, "Existencias y valor",
            "Hoy o a una fecha de corte: costo, precio de venta, valor y margen.",
            ReportFilters.Cutoff | ReportFilters.Warehouse | ReportFilters.Category | ReportFilters.Brand,
            Groupings:
            [
                new ReportOption("stock", "Con existencia"),
                new ReportOption("all", "Todos"),
            ]),
        new("inventario-utilidad", ReportSection.Inventory, "Utilidad y margen",
            "Venta sin impuestos menos el costo al que salió del inventario.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.Category | ReportFilters.Brand
                | ReportFilters.Register | ReportFilters.Seller),
        new("inventario-rotacion", ReportSection.Inventory, "Rotación",
            "Veces que se vendió la existencia en el periodo y días de inventario.",
            ReportFilters.Period | ReportFilters.Warehouse | ReportFilters.Category),
        new("inventario-sin-movimiento", ReportSection.Inventory, "Sin movimiento",
            "Productos con existencia que no se han vendido.",
            ReportFilters.Warehouse | ReportFilters.Category | ReportFilters.Days,
            DayOptions: StaleDays),
        new("inventario-bajo-minimo", ReportSection.Inventory, "Bajo el mínimo",
            "Productos con existencia menor o igual al mínimo.",
            ReportFilters.Warehouse | ReportFilters.Category | ReportFilters.Brand),
        new("inventario-lotes", ReportSection.Inventory, "Lotes por vencer",
            "Lotes con existencia que vencen en los próximos días.",
            ReportFilters.Warehouse | ReportFilters.Days, DayOptions: ExpiryDays),

        // --- Compras ---
        new("compras-periodo", ReportSection.Purchases, "Compras por periodo",
            "Facturas de compra registradas; «Por factura» muestra la bodega a la que entró cada una.",
            ReportFilters.Period | ReportFilters.Warehouse | ReportFilters.Origin,
            Groupings:
            [
                new ReportOption("day", "Día"),
                new ReportOption("month", "Mes"),
                new ReportOption("invoice", "Por factura"),
            ]),
        new("compras-proveedor", ReportSection.Purchases, "Compras por proveedor",
            "Compras, devoluciones y notas crédito de cada proveedor.",
            ReportFilters.Period | ReportFilters.Warehouse | ReportFilters.Supplier | ReportFilters.Origin),
        new("compras-producto", ReportSection.Purchases, "Compras por producto",
            "Cantidades y costos comprados.",
            ReportFilters.Period | ReportFilters.Warehouse | ReportFilters.Category | ReportFilters.Supplier),
        new("compras-devoluciones", ReportSection.Purchases, "Devoluciones y notas crédito",
            "Devoluciones a proveedores y notas crédito recibidas.",
            ReportFilters.Period | ReportFilters.Supplier | ReportFilters.Origin,
            Groupings:
            [
                new ReportOption("all", "Todas"),
                new ReportOption("return", "Devoluciones"),
                new ReportOption("credit", "Notas crédito"),
            ]),
        new("compras-por-pagar", ReportSection.Purchases, "Cuentas por pagar por edades",
            "Saldo con cada proveedor a la fecha de corte.",
            ReportFilters.Cutoff | ReportFilters.Supplier),
        new("compras-estado-cuenta", ReportSection.Purchases, "Estado de cuenta de proveedor",
            "Movimientos con saldo.",
            ReportFilters.Period | ReportFilters.Supplier,
            Required: ReportFilters.Supplier),
        new("compras-retenciones", ReportSection.Purchases, "Retenciones practicadas",
            "Retención en la fuente, de IVA e ICA de las compras.",
            ReportFilters.Period | ReportFilters.Supplier | ReportFilters.Origin,
            Groupings:
            [
                new ReportOption("detail", "Detalle"),
                new ReportOption("supplier", "Por proveedor y concepto"),
            ]),
        new("ventas-libro-iva", ReportSection.Sales, "Libro de ventas",
            "Facturas y notas de crédito con su número de control, base e IVA por alícuota.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.Register,
            Groupings:
            [
                new ReportOption("detail", "Detalle"),
                new ReportOption("summary", "Resumen diario de no contribuyentes"),
            ], Module: "country:fiscal-printers"),
        new("compras-libro-iva", ReportSection.Purchases, "Libro de compras",
            "Facturas de proveedores con su número de control, crédito fiscal e IVA retenido.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.Supplier,
            Module: "country:fiscal-printers"),

        // --- Cartera ---
        new("cartera-edades", ReportSection.Receivables, "Cartera por edades",
            "Saldo de cada cliente a la fecha de corte.",
            ReportFilters.Cutoff | ReportFilters.Customer),
        new("cartera-estado-cuenta", ReportSection.Receivables, "Estado de cuenta de cliente",
            "Movimientos con saldo.",
            ReportFilters.Period | ReportFilters.Customer,
            Required: ReportFilters.Customer),
        new("cartera-abonos", ReportSection.Receivables, "Abonos recibidos",
            "Pagos de clientes a su cuenta.",
            ReportFilters.Period | ReportFilters.Customer | ReportFilters.User),

        // --- Contabilidad ---
        new("contabilidad-balance-prueba", ReportSection.Accounting, "Balance de prueba",
            "Saldos del libro contable por cuenta.",
            ReportFilters.Period | ReportFilters.Branch,
            Groupings:
            [
                new ReportOption("4", "Cuenta"),
                new ReportOption("6", "Subcuenta"),
                new ReportOption("all", "Auxiliar"),
                new ReportOption("2", "Grupo"),
                new ReportOption("1", "Clase"),
            ]),
        new("contabilidad-auxiliar", ReportSection.Accounting, "Libro auxiliar",
            "Movimientos de una cuenta con su saldo.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.Account,
            Required: ReportFilters.Account),
        new("contabilidad-resultados", ReportSection.Accounting, "Estado de resultados",
            "Ingresos, costos y gastos del periodo.",
            ReportFilters.Period | ReportFilters.Branch),
        new("contabilidad-balance-general", ReportSection.Accounting, "Balance general",
            "Activo, pasivo y patrimonio a la fecha de corte.",
            ReportFilters.Cutoff | ReportFilters.Branch),
        new("contabilidad-conciliaciones", ReportSection.Accounting, "Conciliaciones",
            "Inventario, clientes y proveedores frente a su cuenta, con lo que explica la diferencia.",
            ReportFilters.Cutoff,
            Groupings:
            [
                new ReportOption("resumen", "Resumen"),
                new ReportOption("inventario", "Inventario y 1435"),
                new ReportOption("clientes", "Clientes y 1305"),
                new ReportOption("proveedores", "Proveedores y 2205"),
            ]),

        // --- Caja ---
        new("caja-diferencias", ReportSection.Cash, "Diferencias de cierre",
            "Lo esperado frente a lo contado en cada cierre de caja.",
            ReportFilters.Period | ReportFilters.Branch | ReportFilters.User | ReportFilters.Register),
    ];
}
