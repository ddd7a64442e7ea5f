namespace Lanverex.Contracts;

/// <summary>Un proveedor con retenciones en el período, para su certificado.</summary>
/// <param name="StatusCode">Código de emisión SRI de la retención. Null cuando el documento
/// aún no se ha enviado o su código está vacío.</param>
public record RetentionCertificateSupplierDto(Guid Id, string Ruc, string? Email, string? Address,
    string? City, string? Province, string? Country, RetentionEventStatus? LastEventStatus,
    string? StatusCode);

/// <summary>
/// Sent reports the outcome. Message is declared non-nullable for either outcome.
/// </summary>
public record RetentionCertificateSentDto(bool Sent, string Message);

/// <summary>Cliente de certificados de retención — proveedores del período, el PDF del
/// certificado y su envío por correo, según <see cref="RetentionType"/>.</summary>
public interface IRetentionCertificatesClient
{
    /// <summary>
    /// All three calls take kind, from and to. Use the same values so the PDF and the email cover
    /// the suppliers that were listed.
    /// </summary>
    Task<IReadOnlyList<RetentionCertificateSupplierDto>> GetRetentionCertificateSuppliersAsync(
        RetentionType kind, DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>
    /// Returns the certificate as raw PDF bytes for one supplier, kind and period.
    /// </summary>
    Task<byte[]> GetRetentionCertificatePdfAsync(Guid supplierId, RetentionType kind,
        DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>
    /// The outcome comes back in RetentionCertificateSentDto.Sent together with its Message.
    /// </summary>
    Task<RetentionCertificateSentDto> EmailRetentionCertificateAsync(Guid supplierId, RetentionType kind,
        DateOnly from, DateOnly to, CancellationToken ct = default);
}
