using System.Security.Cryptography;
using System.Text;
using Lanverex.Infrastructure.Security;

namespace Lanverex.Infrastructure;

/// <summary>
/// Un secreto de appsettings puede venir cifrado con DPAPI en modo equipo, con el mismo prefijo que
/// <see cref="ProtectedConnectionString"/>; sin el prefijo se toma tal cual.
/// </summary>
public static class ConfigSecret
{
    public static string? Unprotect(string? value)
    {
        if (value is null || !value.StartsWith(ProtectedConnectionString.Prefix, StringComparison.Ordinal))
        {
            return value;
        }

        try
        {
            return Encoding.UTF8.GetString(ServerSecrets.UnprotectLocal(Convert.FromBase64String(value[ProtectedConnectionString.Prefix.Length..])));
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            throw new InvalidOperationException(
                "Un secreto de appsettings no se puede leer en este equipo (se copió de otro). Escríbalo de nuevo.", exception);
        }
    }
}
