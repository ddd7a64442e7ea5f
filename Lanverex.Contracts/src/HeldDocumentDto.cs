/*
 * Immutable record describing a held document; Payload defaults to null when omitted.
 */
namespace Lanverex.Contracts;

public sealed record HeldDocumentDto(
    Guid Id, HeldDocumentKind Kind, string Title, string Summary, decimal Total,
    int Lines, string User, DateTime UpdatedUtc, string? Payload = null);
