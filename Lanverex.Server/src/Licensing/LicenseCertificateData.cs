using Lanverex.Licensing;
namespace Lanverex.Server.Licensing;

/// <summary>
/// Grupo de datos para imprimir en la ficha de licencia. Reúne la licencia firmada,
/// su fingerprint y los datos de fabricante y distribuidor para que la ficha pueda
/// identificar a cada uno como entidad propia.
/// </summary>
public sealed record LicenseCertificateData(
    LicensePayload License,
    string Token,
    Guid InstallationId,
    string Fingerprint,
    CertificateParty Manufacturer,
    CertificateParty Distributor,
    string Product,
    string Version,
    string AccentHex,
    DateTime GeneratedLocal);

/// <summary>
/// Datos ya listos para imprimir de una parte de la cadena (fabricante o
/// distribuidor), separados del registro maestro interno.
/// </summary>
public sealed record CertificateParty(
    string Name,
    string LegalName,
    string TaxId,
    string Address,
    string City,
    string Phone,
    string Email,
    string Website,
    byte[]? LogoJpeg = null)
{
    /// <summary>Nombre a mostrar: el legal si existe, si no el comercial.</summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(LegalName) ? LegalName : Name;

    /// <summary>
    /// Phone falls back to WhatsApp only when Phone is null, so an empty or blank Phone is printed
    /// as it is. LogoJpeg is left null here, so a party built this way carries no logo.
    /// </summary>
    public static CertificateParty From(SupportContact c)
        => new(c.Name, c.LegalName, c.TaxId, c.Address, c.City,
               c.Phone ?? c.WhatsApp, c.Email, c.Website);
}
