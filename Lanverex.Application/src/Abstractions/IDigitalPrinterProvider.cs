using Lanverex.Domain.Fiscal;

namespace Lanverex.Application.Abstractions;

/// <summary>
/// A digital-printer operator's API: files a document and returns the operator's result.
/// </summary>
public interface IDigitalPrinterProvider
{
    /// <summary>
    /// The operator this implementation serves.
    /// </summary>
    DigitalPrinterProvider Kind { get; }

    /// <summary>
    /// Files the document with these credentials and returns the operator's answer.
    /// </summary>
    Task<DigitalPrintResult> SubmitAsync( DigitalDocumentData document, DigitalPrinterCredentials credentials, CancellationToken ct );

    /// <summary>Checks the credentials.</summary>
    Task<DigitalPrintResult> TestAsync( DigitalPrinterCredentials credentials, CancellationToken ct );
}
