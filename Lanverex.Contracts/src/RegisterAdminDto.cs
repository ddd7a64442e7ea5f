namespace Lanverex.Contracts;

/// <summary>Caja del tenant para el admin web.</summary>
public sealed record RegisterAdminDto(
    Guid Id,
    string Code,
    string Name,
    Guid BranchId,
    string BranchName,
    bool IsActive,
    bool HasOpenSession,
    bool SendToDianByDefault = false,
    FiscalChannelKind FiscalChannel = FiscalChannelKind.None)
{
    /// <summary>Indica si el canal fiscal de la caja es una impresora fiscal.</summary>
    public bool UsesFiscalPrinter => FiscalChannel == FiscalChannelKind.FiscalPrinter;
}
