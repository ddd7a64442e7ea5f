using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace Lanverex.Infrastructure.Security;

/// <summary>
/// La clave de la base es un secreto de la instalación: se cifra con DPAPI en
/// modo equipo (<see cref="ServerSecrets.ProtectLocal"/>), ligada al equipo.
/// <see cref="Unprotect"/> avisa con una excepción cuando la clave no descifra.
/// </summary>
public static class ProtectedConnectionString
{
    public const string Prefix = "dpapi:";

    /// <summary>
    /// Only the password is examined, and any password starting with the prefix counts as already
    /// protected.
    /// </summary>
    public static bool IsProtected(string connectionString) =>
        new NpgsqlConnectionStringBuilder(connectionString).Password?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Cifra solo contraseñas en texto plano: fuera de Windows, sin contraseña
    /// o con la contraseña ya cifrada deja la cadena intacta.
    /// </summary>
    public static string Protect(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        // Off Windows ProtectLocal would return the bytes unchanged, so the string is returned
        // untouched instead of being tagged with the prefix.
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(builder.Password)
            || builder.Password.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return connectionString;
        }

        // Result is the prefix plus the Base64 DPAPI blob. Unprotect strips exactly Prefix.Length
        // characters before decoding.
        builder.Password = Prefix + Convert.ToBase64String(ServerSecrets.ProtectLocal(Encoding.UTF8.GetBytes(builder.Password)));
        return builder.ConnectionString;
    }

    public static string Unprotect(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        if (builder.Password?.StartsWith(Prefix, StringComparison.Ordinal) != true)
        {
            return connectionString;
        }

        try
        {
            // A LocalMachine DPAPI blob decrypts only on the machine that made it, hence the
            // message about a file copied from another computer.
            builder.Password = Encoding.UTF8.GetString(ServerSecrets.UnprotectLocal(Convert.FromBase64String(builder.Password[Prefix.Length..])));
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            throw new InvalidOperationException(
                "La clave de la base en appsettings.local.json no se puede leer en este equipo "
                + "(se copió de otro). Repare la instalación o escriba la clave de nuevo.", exception);
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Cifra en disco la contraseña en texto plano de una configuración
    /// existente. Sin contraseña o ya cifrada no toca el archivo.
    /// </summary>
    public static bool ProtectFile(string settingsPath)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(settingsPath))
        {
            return false;
        }

        var root = JsonNode.Parse(File.ReadAllText(settingsPath))?.AsObject();
        var current = root?["ConnectionStrings"]?["Lanverex"]?.GetValue<string>();
        if (current is null || IsProtected(current))
        {
            return false;
        }

        var protected_ = Protect(current);
        // Protect returns the same string when nothing was encrypted, so this avoids rewriting the
        // file for no change.
        if (protected_ == current)
        {
            return false;
        }

        root!["ConnectionStrings"]!["Lanverex"] = protected_;
        // The whole file is rewritten with indentation. Other keys survive, but the original
        // formatting does not.
        File.WriteAllText(settingsPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return true;
    }
}
