namespace Lanverex.Application.Abstractions;

/// <summary>Reads and builds the spreadsheet for a catalog bulk load.</summary>
public interface IProductSpreadsheet
{
    /// <summary>Rows detected in the uploaded file, without touching the catalog yet.</summary>
    Task<IReadOnlyList<ProductSheetRow>> ReadAsync( Stream content, string fileName, CancellationToken ct = default );

    /// <summary>
    /// Writes the given rows; <paramref name="warehouses"/> names the extra per-warehouse quantity columns.
    /// </summary>
    byte[] Write( IEnumerable<ProductSheetRow> rows, bool excel, IReadOnlyList<string>? warehouses = null );

    /// <summary>
    /// A sheet with the expected columns. <paramref name="warehouses"/> names the extra per-warehouse quantity columns.
    /// </summary>
    byte[] Template( IReadOnlyList<string>? warehouses = null );
}
