namespace Lanverex.Contracts;

/// <summary>Projection of a control-number range.</summary>
public sealed record ControlNumberRangeDto(
    Guid Id,
    string Prefix,
    long From,
    long To,
    long Next,
    long Remaining,
    string PrinterName,
    string PrinterTaxId,
    string Authorization,
    DateOnly AuthorizationDate,
    Guid? RegisterId,
    string RegisterName,
    bool IsActive);
