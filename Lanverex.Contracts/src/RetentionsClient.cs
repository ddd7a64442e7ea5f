namespace Lanverex.Contracts;

/// <summary>Retención — DTO read-only con su tipo numérico original.</summary>
public record RetentionDto(Guid Id, string Code, string Description, decimal Percentage, DateOnly FiscalDate, int Type, string TypeText);

/// <summary>
/// The request sends only the numeric Type. TypeText appears only on RetentionDto.
/// </summary>
public record SaveRetentionRequest(string Code, string Description, decimal Percentage, DateOnly FiscalDate, int Type);
