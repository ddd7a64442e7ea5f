/*
 * Defines the contract every fiscal provider implementation fulfils: submitting documents,
 * checking status, fetching XML, testing the connection, listing resolutions and looking up
 * parties. Each call receives the credentials explicitly, so the interface itself holds no shared
 * state or required call order.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Contracts;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Application.Abstractions;

public interface IFiscalProvider
{
    /// <summary>
    /// Identifies which provider an implementation stands for, letting callers choose among several
    /// registered implementations.
    /// </summary>
    FiscalProvider Kind { get; }

    Task<FiscalResult> SubmitAsync(FiscalDocumentData document, FiscalCredentials credentials, CancellationToken ct);

    Task<FiscalResult> GetStatusAsync(FiscalDocumentData document, FiscalCredentials credentials, CancellationToken ct);

    Task<byte[]> DownloadXmlAsync(FiscalDocumentData document, FiscalCredentials credentials, CancellationToken ct);

    Task<FiscalResult> TestConnectionAsync(FiscalCredentials credentials, CancellationToken ct);

    Task<IReadOnlyList<FiscalResolution>> GetResolutionsAsync(FiscalCredentials credentials, CancellationToken ct);

    Task<FiscalPartyInfo?> LookupPartyAsync(int docType, string document, FiscalCredentials credentials, CancellationToken ct);

    /// <summary>Re-envía el comprobante al correo del comprador vía el proveedor fiscal.
    /// Retorna null si el proveedor no soporta la operación.</summary>
    Task<FiscalResult?> ResendEmailAsync(FiscalDocumentData document, string email, FiscalCredentials credentials, CancellationToken ct)
    {
        // As a default interface member it returns an already completed task, so implementations
        // only override it when they support resending.
        return Task.FromResult<FiscalResult?>(null);
    }
}
