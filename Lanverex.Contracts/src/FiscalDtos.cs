/*
 * Enums for fiscal document kinds, fiscal printer models, customer identity document types,
 * equipment state and tax slots.
 */
namespace Lanverex.Contracts;

public enum FiscalDocumentKind
{
    Invoice = 1,
    CreditNote = 2,
    DebitNote = 3
}

public enum FiscalPrinterModel
{
    None = 0,
    Simulated = 1,
    TheFactoryHka = 2
}

/// <summary>
/// Values are explicit and non-contiguous, so only these exact integers cast to a named member.
/// </summary>
public enum CustomerDocType
{
    RegistroCivil = 11,
    TarjetaIdentidad = 12,
    CedulaCiudadania = 13,
    TarjetaExtranjeria = 21,
    CedulaExtranjeria = 22,
    Nit = 31,
    Pasaporte = 41,
    DocumentoExtranjero = 42,
    Pep = 47,
    Ppt = 48,
    NitOtroPais = 50
}

/// <summary>Estado operativo del equipamiento fiscal.</summary>
public enum DeviceState
{
    /// <summary>
    /// Zero, so an uninitialized DeviceState reads as Ready.
    /// </summary>
    Ready = 0,
    Offline = 1,
    PaperOut = 2,
    CoverOpen = 3,
    Error = 4,
    NotConfigured = 5
}

public enum FiscalTaxSlot
{
    Exempt = 0,
    Rate1 = 1,
    Rate2 = 2,
    Rate3 = 3
}
