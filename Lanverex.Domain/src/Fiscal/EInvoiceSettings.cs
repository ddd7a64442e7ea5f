using Lanverex.Domain.Common;

namespace Lanverex.Domain.Fiscal;

/// <summary>
/// Configuración de facturación electrónica: proveedor, ambiente, credenciales y envío
/// de correos.
/// </summary>
public class EInvoiceSettings : Entity
{
    /// <summary>
    /// New settings start on the simulator in the test environment, with automatic email delivered
    /// by the provider.
    /// </summary>
    public EInvoiceSettings()
    {
        Provider = FiscalProvider.Simulator;
        Environment = FiscalEnvironment.Test;
        AutoEmail = true;
        EmailSender = EInvoiceEmailSender.Provider;
    }

    public FiscalProvider Provider { get; private set; }
    public FiscalEnvironment Environment { get; private set; }
    public string? Username { get; private set; }
    /// <summary>Contraseña del proveedor, ya protegida.</summary>
    public string? SecretProtected { get; private set; }
    /// <summary>Clave que identifica al emisor ante el proveedor.</summary>
    public string? ProviderKey { get; private set; }
    /// <summary>Dirección alterna del proveedor; en blanco usa la predeterminada.</summary>
    public string? EndpointOverride { get; private set; }
    public bool AutoEmail { get; private set; }

    /// <summary>A quién se le entrega el correo con el XML y el PDF.</summary>
    public EInvoiceEmailSender EmailSender { get; private set; }

    public bool OnlyElectronic { get; private set; }

    public bool HasSecret => SecretProtected is not null;

    public void SetEmailSender(EInvoiceEmailSender sender) => EmailSender = sender;

    public void Update(FiscalProvider provider, FiscalEnvironment environment,
        string? username, string? providerKey, string? endpoint, bool autoEmail, bool onlyElectronic = false)
    {
        // onlyElectronic defaults to false, so a call that omits it switches the flag off.
        OnlyElectronic = onlyElectronic;
        Provider = provider;
        Environment = environment;
        // Blank values are stored as null, and a null endpoint means the provider default is used.
        // The secret and the email sender have their own setters and are left untouched here.
        Username = Clean(username);
        ProviderKey = Clean(providerKey);
        EndpointOverride = Clean(endpoint);
        AutoEmail = autoEmail;

        static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    public void SetSecret(string? protectedSecret) => SecretProtected = protectedSecret;
}
