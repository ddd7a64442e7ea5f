namespace Lanverex.Contracts;

/// <summary>
/// Exportación de datos en CSV: el CSV va comprimido en BASE64 (hay que
/// descomprimirlo y decodificar BASE64 para obtener el CSV). Filtros opcionales
/// aplicables a los datos que se puede exportar.
/// </summary>
public sealed record ExportDataQuery(
    string Dataset,
    DateTime? From = null,
    DateTime? To = null,
    SaleType? SaleType = null);

/// <summary>Datasets exportables en CSV.</summary>
public static class ExportDatasets
{
    /// <summary>
    /// These values travel in ExportDataQuery.Dataset as plain strings. Changing one breaks any
    /// caller that still sends the old text, so add new datasets as new constants instead of
    /// renaming these.
    /// </summary>
    public const string RouteSalesHeaders = "header";
    public const string RouteSalesDetail = "detail";
    public const string RouteSalesAll = "all";
    public const string RouteClosures = "closures";
    public const string AuditLog = "audit";
    public const string Products = "products";

    // Compras (entradas + costo), incluye cancelaciones.
    public const string PurchaseReceiptHeaders = "purchasereceipts";
    public const string PurchaseReceiptDetail = "purchasereceiptdetail";
}

/// <summary>CSV exportado (en base64) listo para persistir como .csv.</summary>
public sealed record CsvExportDto(
    string FileName,
    string ContentBase64,
    int Rows,
    bool Compressed = true);
