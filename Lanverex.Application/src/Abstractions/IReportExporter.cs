using Lanverex.Contracts;

namespace Lanverex.Application.Abstractions;

/// <summary>
/// Builds .xlsx and PDF files from an already-resolved dataset.
/// </summary>
public interface IReportExporter
{
    /// <summary>
    /// generatedLocal is local time, not UTC.
    /// </summary>
    byte[] Excel( ExportRequest request, string businessName, DateTime generatedLocal );

    /// <summary>
    /// Only the PDF takes a logo, and null is allowed.
    /// </summary>
    byte[] Pdf( ExportRequest request, string businessName, DateTime generatedLocal, byte[]? logo = null );

    /// <summary>Several sheets in one .xlsx, one per report.</summary>
    byte[] Workbook( IReadOnlyList<ExportRequest> sheets, string businessName, DateTime generatedLocal );
}
