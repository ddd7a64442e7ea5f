using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;
using Lanverex.Application.Abstractions;

namespace Lanverex.Infrastructure.Security;

/// <summary>
/// Hash memory-hard (Argon2id) para las credenciales cortas. Las credenciales
/// usadas en el trabajo diario son 4–6 dígitos, así que el lapso de bloqueo por
/// intentos es la primera defensa y el hash costoso es la segunda: aun con la
/// base completa, revertir un PIN requiere ~19&#160;MB y dos pasadas por intento.
///
/// El hash para la búsqueda rápida (<see cref="ComputeLookup"/>) usa una llave de
/// servidor, de modo que con el respaldo de la base no se puede enumerar el
/// espacio de PINs offline.
/// </summary>
public sealed class Argon2PasswordHasher : IPasswordHasher
{
    private readonly ServerSecrets secrets;

    // OWASP Password Storage, adaptativo a interactivo.
    private const int MemoryKb = 19_456;
    private const int Iterations = 2;
    private const int Parallelism = 1;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public Argon2PasswordHasher(ServerSecrets secrets) => this.secrets = secrets;

    public string Hash(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var derived = Compute(secret, salt, MemoryKb, Iterations, Parallelism);
        // Stored format is argon2id$m=…,t=…,p=…$salt$hash. Verify splits on '$' and needs exactly
        // four parts, which works because Base64 never contains '$'.
        return $"argon2id$m={MemoryKb},t={Iterations},p={Parallelism}${Convert.ToBase64String(salt)}${Convert.ToBase64String(derived)}";
    }

    public bool Verify(string secret, string stored)
    {
        var parts = stored.Split('$');
        if (parts.Length != 4 || parts[0] != "argon2id")
        {
            return false;
        }

        var parameters = parts[1].Split(',').Select(kv => kv.Split('=')).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]));
        var salt = Convert.FromBase64String(parts[2]);
        var expected = Convert.FromBase64String(parts[3]);

        // Cost values are read from the stored string rather than the constants, so hashes made
        // before a cost change still verify.
        var actual = Compute(secret, salt, parameters["m"], parameters["t"], parameters["p"]);
        // FixedTimeEquals returns false when the lengths differ, so a stored hash that is not
        // HashBytes long never matches.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// This is deterministic for a given PIN and PinLookupKey, so replacing the key invalidates
    /// every stored lookup value.
    /// </summary>
    public string ComputeLookup(string pin) => Convert.ToHexString(
        HMACSHA256.HashData(this.secrets.PinLookupKey, Encoding.UTF8.GetBytes(pin)));

    private static byte[] Compute(string secret, byte[] salt, int memoryKb, int iterations, int parallelism)
    {
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(secret))
        {
            Salt = salt,
            MemorySize = memoryKb,
            Iterations = iterations,
            DegreeOfParallelism = parallelism,
        };
        return argon.GetBytes(HashBytes);
    }
}
