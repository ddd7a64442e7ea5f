using System.Security.Cryptography;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Confianza de verificación de licencias en el servidor de la tienda.
/// Clase pública con método virtual para que una derivada pueda sustituirlo
/// y fijar una clave de confianza propia.
/// </summary>
public class LicenseTrust
{
    /// <summary>
    /// Returns the built-in trusted key unless a derived class overrides it.
    /// </summary>
    public virtual ECDsa SigningKey() => Lanverex.Licensing.TrustedKeys.SigningKey();
}
