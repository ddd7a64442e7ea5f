namespace Lanverex.Domain.Customers;

/// <summary>Who a campaign reaches.</summary>
public enum CampaignAudience
{
    /// <summary>
    /// Starts at 1, so 0 is not a member.
    /// </summary>
    AllWithConsent = 1,
    RecentBuyers = 2,
    WithPoints = 3,
}

/// <summary>Channel of a campaign.</summary>
public enum CampaignChannel
{
    Email = 1,
    WhatsApp = 2,
}

/// <summary>Kind of personal-data request.</summary>
public enum DataRequestKind
{
    Query = 1,
    Complaint = 2,
    Update = 3,
    Deletion = 4,
    Revocation = 5,
}

/// <summary>Identity document types.</summary>
public enum DocumentType
{
    /// <summary>
    /// Numbers are set one by one, with gaps. Each member's number is its own, not its position.
    /// </summary>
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
    NitOtroPais = 50,
}

/// <summary>Kind of loyalty movement.</summary>
public enum LoyaltyMovementKind
{
    Earn = 1,
    Redeem = 2,
    Reverse = 3,
}
