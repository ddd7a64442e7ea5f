namespace Lanverex.Contracts;

/// <summary>Create or full replace of a control-number range.</summary>
public sealed record SaveControlNumberRangeRequest(
    string Prefix,
    long From,
    long To,
    string PrinterName,
    string PrinterTaxId,
    string Authorization,
    DateOnly AuthorizationDate,
    Guid? RegisterId,
    bool IsActive);
