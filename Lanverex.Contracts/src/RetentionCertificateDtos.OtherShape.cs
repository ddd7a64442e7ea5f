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
