namespace Lanverex.Contracts;

/// <summary>Aviso de envío/recepción de traslado.</summary>
public sealed record TransferNoticeDto(
    Guid Id,
    string Number,
    TransferNoticeKind Kind,
    string From,
    string To,
    DateTime Utc,
    string By,
    string Reason);
