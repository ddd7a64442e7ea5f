/*
 * Contract a payroll provider implements: submit a payroll document, query its status, and
 * download its XML, each call taking fiscal credentials.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Application.Payroll;

/// <summary>
/// The seam between payroll documents and provider APIs.
/// </summary>
public interface IPayrollProvider
{
    /// <summary>
    /// The fiscal provider kind this implementation reports.
    /// </summary>
    FiscalProvider Kind { get; }
    Task<FiscalResult> SubmitAsync( PayrollDocumentData document, FiscalCredentials credentials, CancellationToken ct );
    Task<FiscalResult> GetStatusAsync( PayrollDocumentData document, FiscalCredentials credentials, CancellationToken ct );
    Task<byte[]> DownloadXmlAsync( PayrollDocumentData document, FiscalCredentials credentials, CancellationToken ct );
}
