using System.Security.Cryptography;
using Lanverex.Licensing;

namespace Lanverex.Tunnel;

/// <summary>
/// Pase del túnel: prueba firmada que la suscripción vigente entrega a una instalación.
/// Con él su Vigía sale a descolgar conexiones en el relevo para que el panel
/// la alcance por Internet. Sin pase el Vigía cierra el túnel y no queda acceso
/// abierto afuera.
/// </summary>
public sealed record TunnelPass
{
    /// <summary>
    /// Kind must match this, so another document signed with the same key is not accepted as a
    /// pass.
    /// </summary>
    public const string PassKind = "tunnel-pass";

    public required string Kind { get; init; }

    /// <summary>La instalación a la que le sirve.</summary>
    public required Guid InstallationId { get; init; }

    /// <summary>Nombre de la tienda: es la dirección con que la alcanzan.</summary>
    public required string Store { get; init; }

    /// <summary>Cuándo se emitió el pase.</summary>
    public required DateTime IssuedUtc { get; init; }

    /// <summary>Hasta cuándo vale. El Vigía lo renueva solo, y al no poder renovar
    /// cierra el acceso.</summary>
    public required DateTime ExpiresUtc { get; init; }

    /// <summary>Verifica firma, tipo, tienda y vigencia del pase.</summary>
    public static TunnelPass Verify(string token, ECDsa panelKey, DateTime nowUtc)
    {
        // The signature is checked before any field is looked at.
        var pass = SignedEnvelope.Verify<TunnelPass>(token, panelKey);
        if (pass.Kind != PassKind)
            throw new LicenseException("tunnel.kind", "El documento no es un pase del túnel.");
        if (!TunnelRoutes.IsValidStore(pass.Store))
            throw new LicenseException("tunnel.store", "El pase no trae un nombre de tienda válido.");
        // One minute of grace for clock skew: a pass that expired 30 seconds ago still verifies,
        // one that expired 2 minutes ago does not.
        if (pass.ExpiresUtc < nowUtc.AddMinutes(-1))
            throw new LicenseException("tunnel.expired", "El pase del túnel venció.");
        // An issue time more than 5 minutes ahead points to a wrong local clock, as the message
        // says.
        if (pass.IssuedUtc > nowUtc.AddMinutes(5))
            throw new LicenseException("tunnel.future", "El pase del túnel tiene una fecha futura: revise el reloj del equipo.");
        return pass;
    }
}

/// <summary>Lo que el panel le entrega al Vigía y lo que este guarda: el pase y la tienda.</summary>
public sealed record TunnelPassResponse(string Pass, string Store, string Address, string RelayUrl,
    DateTime ExpiresUtc);
