using Lanverex.Domain.Common;

namespace Lanverex.Domain.Fiscal;

/// <summary>
/// Configuración del tenant para el puente «impresora digital» (emisión mediante el
/// WebService de un tercero). La clave solo se guarda ya protegida, nunca en claro.
/// </summary>
public class DigitalPrinterSettings : Entity
{
    public DigitalPrinterSettings()
    {
        // Simulator in test is the pairing Update always accepts, so a new row is valid from the
        // start.
        Provider = DigitalPrinterProvider.Simulator;
        Environment = FiscalEnvironment.Test;
    }

    public DigitalPrinterProvider Provider { get; private set; }
    public FiscalEnvironment Environment { get; private set; }

    /// <summary>Usuario del WebService de tercero.</summary>
    public string? Username { get; private set; }

    /// <summary>Clave protegida por la infraestructura. No vuelve nunca al cliente.</summary>
    public string? SecretProtected { get; private set; }

    /// <summary>Sustituto opcional de la URL base del proveedor.</summary>
    public string? EndpointOverride { get; private set; }

    /// <summary>Serie de los comprobantes emitidos directo por el puente.</summary>
    public string? Series { get; private set; }

    public bool HasSecret => SecretProtected is not null;

    public void Update(DigitalPrinterProvider provider, FiscalEnvironment environment,
        string? username, string? endpoint, string? series)
    {
        // Blank input is stored as null, never as whitespace.
        static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        if (provider == DigitalPrinterProvider.Simulator && environment == FiscalEnvironment.Production)
            // El simulador no habla con la DIAN ni con nadie: en producción emitiría
            // comprobantes sin validez.
            throw new DomainException("digital_printer.simulator_production",
                "El simulador solo funciona en ambiente de pruebas.");

        // Update never touches SecretProtected, so changing the provider or environment keeps the
        // stored secret.
        Provider = provider;
        Environment = environment;
        Username = Clean(username);
        EndpointOverride = Clean(endpoint);
        // The series is trimmed and then upper-cased, so "a1 " is stored as "A1".
        Series = Clean(series)?.ToUpperInvariant();
    }

    /// <summary>Solo llega ya protegida: el cifrado lo hace la infraestructura.</summary>
    public void SetSecret(string protectedSecret) => SecretProtected = protectedSecret;
}
