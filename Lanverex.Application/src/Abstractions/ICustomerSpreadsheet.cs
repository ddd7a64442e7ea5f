namespace Lanverex.Application.Abstractions;

/// <summary>
/// Reads and builds the .xlsx form for bulk customer load and edit.
/// </summary>
public interface ICustomerSpreadsheet
{
    /// <summary>
    /// Reads rows for upserting into the customer catalog.
    /// </summary>
    Task<IReadOnlyList<CustomerSheetRow>> ReadAsync( Stream content, string fileName, CancellationToken ct = default );

    /// <summary>A blank sheet with the expected columns.</summary>
    byte[] Template();

}
