using System.ComponentModel.DataAnnotations;

namespace Lanverex.Contracts;

/// <summary>Una solicitud de derechos ARCO y su estado.</summary>
public sealed record DataRequestDto(
    Guid Id,
    DataRequestType Kind,
    string HolderName,
    string? HolderDocument,
    string? Contact,
    string? Details,
    DateOnly ReceivedOn,
    DateOnly DueOn,
    string? Answer,
    DateOnly? AnsweredOn,
    bool Overdue);
