namespace Lanverex.Contracts;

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
    /// The address it was sent to comes back in RetentionCertificateSentDto.Email.
    /// </summary>
    Task<RetentionCertificateSentDto> EmailRetentionCertificateAsync(Guid supplierId, RetentionType kind,
        DateOnly from, DateOnly to, CancellationToken ct = default);
}
