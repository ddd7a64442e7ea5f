namespace Lanverex.Contracts;

/// <summary>Solicitud de anulación cliente→servidor.</summary>
public sealed record VoidDocumentRequest(
    VoidKind Kind,
    Guid Id,
    string Reason,
    Guid? AuthorizationId = null,
    Guid? RegisterId = null,
    string? ConfirmNumber = null);

/// <summary>Resultado de una anulación registrada.</summary>
public sealed record DocumentVoidDto(
    VoidKind Kind,
    Guid DocumentId,
    string Number,
    string Reason,
    string User,
    string? AuthorizedBy,
    DateTime VoidedUtc);
