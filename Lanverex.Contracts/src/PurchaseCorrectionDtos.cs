namespace Lanverex.Contracts;

/// <summary>Original line normalized for the Purchase correction editor.</summary>
public sealed record PurchaseSourceLineDto(
    Guid ProductId,
    string Code,
    string Name,
    string Unit,
    bool TracksLots,
    bool TracksSerials,
    IReadOnlyList<PosPresentationDto>? Presentations = null);

/// <summary>Immutable Purchase source and the correction editor's normalized lines.</summary>
public sealed record PurchaseCorrectionSourceDto(
    Guid PurchaseId,
    string Number,
    FullPurchaseRequest Request,
    IReadOnlyList<PurchaseSourceLineDto> Lines,
    string? Blocker,
    bool FromOrder);

/// <summary>Corrected Purchase plus traceability reason and resolved authorization.</summary>
public sealed record CorrectPurchaseRequest(
    FullPurchaseRequest Purchase,
    string Reason,
    Guid? AuthorizationId = null);
