using System.Text.Json;

namespace Lanverex.Licensing;

/// <summary>Error al leer un documento o un código de licencia; Code identifica la causa.</summary>
public sealed class LicenseException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Stable cause such as "license.format"; branch on it rather than on the message.
    /// </summary>
    public string Code { get; } = code;
}
