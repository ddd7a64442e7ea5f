namespace Lanverex.Contracts;

/// <summary>El modo de salida natural de un documento: determina que hojas admite.</summary>
public enum DocumentOutput
{
    /// <summary>Termica: su maqueta es de 80 mm y tambien corre en rollo de 58 mm.</summary>
    Roll,
    /// <summary>Hoja o PDF: su maqueta es una pagina completa.</summary>
    Page,
    /// <summary>Mini-impresora de etiquetas de una unidad; su hoja es de tamano propio.</summary>
    Label,
}

/// <summary>
/// Un documento imprimible disenable: venta, recibo, informe X, compra, traslado, etiqueta...
/// Lanverex.Contracts solo lleva el catalogo y la clave, que es lo que la PWA lista y lo que recuerda la
/// preferencia por caja; el alcance de sus campos (valores de sistema, contadores, placeholders) vive en server.reporting.
/// </summary>
public sealed record PrintDocumentKind(string Key, string Name, string Group, string SourceKey, DocumentOutput Output)
{
    /// <summary>La hoja de partida al crear ese documento.</summary>
    public ReportPageSize DefaultPage => Output switch
    {
        DocumentOutput.Roll => ReportPageSize.Roll80,
        DocumentOutput.Label => ReportPageSize.Custom,
        _ => ReportPageSize.Letter,
    };

    /// <summary>Si un documento de esta clase puede usarse sobre esa hoja.</summary>
    public bool Accepts(ReportPageSize page) => Output switch
    {
        DocumentOutput.Roll => page is ReportPageSize.Roll80 or ReportPageSize.Roll58,
        DocumentOutput.Label => page == ReportPageSize.Custom,
        _ => page is not (ReportPageSize.Roll80 or ReportPageSize.Roll58),
    };
}

/// <summary>
/// Los documentos que Lanverex sabe imprimir. El codigo es estable: la llave de la familia determina que valores
/// de sistema y que orden de datos recibe el disenador. La familia es la fuente real, mas rica que la lista de
/// modelos de reporte: comanda, precuenta, recibo, anticipo y apartado ya se imprimen, pero el disenador no los
/// ofrecia y se quedaban en su forma impresa.
/// </summary>
public static class PrintDocumentKinds
{
    /// <summary>
    /// These values are what Find matches and what the per-register preference stores, so renaming
    /// one leaves stored keys unmatched. The ticket and page forms of one document are separate
    /// keys.
    /// </summary>
    public const string SaleTicket = "venta-tiquete";
    public const string SalePage = "venta-hoja";
    public const string CashReport = "caja-informe";
    public const string CashCount = "caja-conteo";
    public const string Receipt = "recibo-tiquete";
    public const string ReceiptPage = "recibo-hoja";
    public const string Advance = "anticipo-tiquete";
    public const string Layaway = "apartado-tiquete";
    public const string QuoteTicket = "cotizacion-tiquete";
    public const string QuotePage = "cotizacion-hoja";
    public const string Purchase = "compra-hoja";
    public const string PurchaseOrder = "orden-compra-hoja";
    public const string PurchaseReturn = "devolucion-proveedor-hoja";
    public const string SupplierCreditNote = "nota-credito-proveedor-hoja";
    public const string SupplierPayment = "pago-proveedor-hoja";
    public const string ManualDebt = "deuda-manual-hoja";
    public const string Voucher = "comprobante-inventario-hoja";
    public const string Transfer = "traslado-hoja";
    public const string KitchenOrder = "comanda";
    public const string PreBill = "precuenta";
    public const string ProductLabel = "etiqueta-producto";
    public const string ShelfTag = "hablador";
    /// <summary>Cualquier reporte: "reporte:&lt;clave&gt;".</summary>
    public const string ReportPrefix = "reporte:";

    /// <summary>
    /// Catalogue keys are checked before the report prefix, and both ignore case. A null key, or a
    /// key that is only the prefix, gives null. Any other report key yields a new page document on
    /// each call. For example, "reporte:ventas" becomes Name "ventas", Group "Reportes", and its
    /// SourceKey is the whole key.
    /// </summary>
    public static PrintDocumentKind? Find(string key) =>
        All.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase))
        ?? (key is not null && key.StartsWith(ReportPrefix, StringComparison.OrdinalIgnoreCase) && key.Length > ReportPrefix.Length
            // Cualquier reporte se puede disenar como documento hoja: la clave tiene que saberse en cliente,
            // asi que se sintetiza igual que en el servidor.
            ? new PrintDocumentKind(
                key,
                key[ReportPrefix.Length..],
                "Reportes",
                key,
                DocumentOutput.Page)
            : null);

    /// <summary>
    /// Find returns the first matching key, so keys must stay unique. Paired entries share a
    /// SourceKey (both sale kinds read doc:venta) and differ only in Output. Output decides the
    /// default sheet and the accepted sheets. Roll takes only Roll80 or Roll58. Label takes only
    /// Custom. Page takes any size that is not a roll, Custom included.
    /// </summary>
    public static readonly IReadOnlyList<PrintDocumentKind> All =
    [
        new(SaleTicket, "Tiquete de venta, factura y devolución", "Ventas", "doc:venta", DocumentOutput.Roll),
        new(SalePage, "Factura en hoja (PDF, correo e impresora de hojas)", "Ventas", "doc:venta", DocumentOutput.Page),
        new(QuoteTicket, "Cotización y pedido en tiquete", "Ventas", "doc:cotizacion", DocumentOutput.Roll),
        new(QuotePage, "Cotización y pedido en hoja", "Ventas", "doc:cotizacion", DocumentOutput.Page),
        new(CashReport, "Informe X y cierre Z", "Caja", "doc:caja-informe", DocumentOutput.Roll),
        new(CashCount, "Conteo de caja", "Caja", "doc:caja-conteo", DocumentOutput.Roll),
        new(Receipt, "Recibo de caja (abonos, apartados, bonos)", "Caja", "doc:recibo", DocumentOutput.Roll),
        new(ReceiptPage, "Recibo de caja en hoja", "Caja", "doc:recibo", DocumentOutput.Page),
        new(Advance, "Anticipo", "Caja", "doc:anticipo", DocumentOutput.Roll),
        new(Layaway, "Apartado", "Caja", "doc:apartado", DocumentOutput.Roll),
        new(Purchase, "Compra", "Compras", "doc:compra", DocumentOutput.Page),
        new(PurchaseOrder, "Orden de compra", "Compras", "doc:orden-compra", DocumentOutput.Page),
        new(PurchaseReturn, "Devolución a proveedor", "Compras", "doc:devolucion-proveedor", DocumentOutput.Page),
        new(SupplierCreditNote, "Nota crédito de proveedor", "Compras", "doc:nota-credito-proveedor", DocumentOutput.Page),
        new(SupplierPayment, "Pago a proveedor", "Compras", "doc:pago-proveedor", DocumentOutput.Page),
        new(ManualDebt, "Cuenta por cobrar o por pagar manual", "Compras", "doc:deuda-manual", DocumentOutput.Page),
        new(Voucher, "Comprobante de entrada o salida de inventario", "Inventario", "doc:comprobante-inventario", DocumentOutput.Page),
        new(Transfer, "Traslado entre bodegas", "Inventario", "doc:traslado", DocumentOutput.Page),
        new(KitchenOrder, "Comanda de cocina y anulación", "Restaurante", "doc:comanda", DocumentOutput.Roll),
        new(PreBill, "Precuenta de la mesa", "Restaurante", "doc:precuenta", DocumentOutput.Roll),
        new(ProductLabel, "Etiqueta de producto (impresora de etiquetas)", "Etiquetas", "doc:etiqueta", DocumentOutput.Label),
        new(ShelfTag, "Habladores de precio en hoja", "Etiquetas", "doc:hablador", DocumentOutput.Page),
    ];
}
