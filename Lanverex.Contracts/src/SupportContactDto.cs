namespace Lanverex.Contracts;

/// <summary>
/// Datos de contacto para soporte. Si <see cref="IsDistributor"/> es true el
/// contacto es el de un distribuidor (intermediario); en caso contrario, es el
/// contacto del propio equipo del proveedor.
///
/// <para>
/// Lleva tambien los datos legales del vendedor (razon social, RFC, direccion
/// y ciudad) para identificar a quien vende la licencia.
/// </para>
/// </summary>
public sealed record SupportContactDto(
    string Name,
    bool IsDistributor,
    string? ContactName,
    string? Phone,
    string? WhatsApp,
    string? Email,
    string? Website,
    string? Hours,
    string? LegalName = null,
    string? TaxId = null,
    string? Address = null,
    string? City = null
);
