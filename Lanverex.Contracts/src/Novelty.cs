namespace Lanverex.Contracts;

/// <summary>Una novedad de nómina.</summary>
public sealed record NoveltyDto(Guid Id, Guid EmployeeId, string Employee, int Year, int Month, int Half,
    NoveltyType Kind, string KindName, decimal Quantity, decimal Amount, DateOnly? From, DateOnly? To,
    int PriorDays, string? Notes, bool Locked);

/// <summary>Crear/editar una novedad.</summary>
public sealed record SaveNoveltyRequest(Guid EmployeeId, int Year, int Month, int Half,
    NoveltyType Kind, decimal Quantity, decimal Amount, DateOnly? From, DateOnly? To, int PriorDays, string? Notes);
