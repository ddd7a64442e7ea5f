using Lanverex.Reporting;

namespace Lanverex.Application.Reporting;

/// <summary>
/// Writes the PDF of a document the report designer produced.
/// </summary>
public interface IReportPdfWriter
{
    /// <summary>
    /// Returns the whole PDF as bytes for one designed document.
    /// </summary>
    byte[] Write ( ReportDocument document );
}
