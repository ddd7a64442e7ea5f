using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanverex.Infrastructure.Security;

/// <summary>
/// Secretos del servidor: la llave de firma JWT y la llave del PIN de
/// búsqueda. Nacen la primera vez que arranca la app y se guardan en disco
/// cifrados con DPAPI (solo Windows; en otros sistemas se guardan sin cifrar).
/// </summary>
public sealed class ServerSecrets
{
    public required byte[] JwtSigningKey { get; init; }

    /// <summary>HMAC del PIN para buscar sin descifrar por entidad.</summary>
    public required byte[] PinLookupKey { get; init; }

    public static ServerSecrets LoadOrCreate(string dataDirectory)
    {
        // CreateDirectory does nothing when the folder already exists, so every run can call it.
        Directory.CreateDirectory(dataDirectory);
        var path = Path.Combine(dataDirectory, "secrets.bin");

        if (File.Exists(path))
        {
            // A file written on another machine fails here with a CryptographicException from
            // DPAPI.
            var stored = JsonSerializer.Deserialize<Stored>(Unprotect(File.ReadAllBytes(path)))
                ?? throw new InvalidOperationException("Archivo de secretos dañado.");
            return new ServerSecrets
            {
                JwtSigningKey = Convert.FromBase64String(stored.JwtSigningKey),
                PinLookupKey = Convert.FromBase64String(stored.PinLookupKey),
            };
        }

        // Keys are generated only when no file exists. Replacing them invalidates issued JWTs and
        // every stored PIN lookup value.
        var secrets = new ServerSecrets
        {
            JwtSigningKey = RandomNumberGenerator.GetBytes(64),
            PinLookupKey = RandomNumberGenerator.GetBytes(32),
        };

        var json = JsonSerializer.SerializeToUtf8Bytes(new Stored(
            Convert.ToBase64String(secrets.JwtSigningKey),
            Convert.ToBase64String(secrets.PinLookupKey)));
        File.WriteAllBytes(path, Protect(json));
        return secrets;
    }

    /// <summary>Para el respaldo: los secretos serializados.</summary>
    public string Export() => JsonSerializer.Serialize(new Stored(
        Convert.ToBase64String(this.JwtSigningKey),
        Convert.ToBase64String(this.PinLookupKey)));

    /// <summary>Lado «importar» del respaldo: escribe los secretos del ZIP en este árbol de datos.</summary>
    public static void Import(string dataDirectory, string exported)
    {
        var stored = JsonSerializer.Deserialize<Stored>(exported)
            ?? throw new InvalidOperationException("Claves del respaldo inválidas.");
        // These decode only to validate: bad Base64 throws FormatException before the existing
        // secrets.bin is overwritten.
        _ = Convert.FromBase64String(stored.JwtSigningKey);
        _ = Convert.FromBase64String(stored.PinLookupKey);

        // dataDirectory must already exist. Instances already loaded keep their old keys, and only
        // a later LoadOrCreate reads these.
        File.WriteAllBytes(Path.Combine(dataDirectory, "secrets.bin"), Protect(JsonSerializer.SerializeToUtf8Bytes(stored)));
    }

    public static byte[] ProtectLocal(byte[] data) => Protect(data);

    public static byte[] UnprotectLocal(byte[] data) => Unprotect(data);

    private static byte[] Protect(byte[] data)
    {
        // Off Windows the file holds plain JSON. Protect and Unprotect must take the same branch
        // so LoadOrCreate can read what it wrote.
        if (!OperatingSystem.IsWindows())
        {
            return data;
        }

        return ProtectWindows(data);
    }

    private static byte[] Unprotect(byte[] data)
    {
        if (!OperatingSystem.IsWindows())
        {
            return data;
        }

        return UnprotectWindows(data);
    }

    private sealed record Stored(string JwtSigningKey, string PinLookupKey);

    /// <summary>
    /// DPAPI en modo equipo (LocalMachine), sin entropía adicional: el cifrado
    /// queda ligado al equipo y no a la sesión de Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] data) =>
        ProtectedData.Protect(data, optionalEntropy: null, scope: DataProtectionScope.LocalMachine);

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] data) =>
        ProtectedData.Unprotect(data, optionalEntropy: null, scope: DataProtectionScope.LocalMachine);
}
