namespace Lanverex.Application.Abstractions;

/// <summary>A catalog row for the bulk-import preview. The Excel sheet uses <c>Spanish</c> headers; a
/// comma-separated file uses <c>English</c> ones — <c>IProductImportReader</c> asks the catalog and the
/// repositories look at exactly those two languages.</summary>
/// <param name="Stock">Filled only on the two-column price-only sheet; null otherwise.</param>
/// <param name="StockByWarehouse">The columns whose header is an existing warehouse name or short code —
/// the file's own columns, not the fixed quantity the product-level <c>Stock</c> takes.</param>
public sealed record ProductSheetRow(
    int Row, string Code, string Name, string? Category, string? Unit,
    string? SaleMode, string? TaxCode, decimal? Price, decimal? Cost,
    bool? TrackStock, string? Barcodes, decimal? Stock,
    string? Brand = null,
    IReadOnlyList<WarehouseStock>? StockByWarehouse = null, IReadOnlyList<string>? Problems = null);

/// <summary>
/// One entry per file column whose header matched an existing warehouse name or short code. Columns
/// that matched nothing get no entry. Quantity is that cell's value for this product row.
/// </summary>
public sealed record WarehouseStock(string Warehouse, decimal Quantity);
