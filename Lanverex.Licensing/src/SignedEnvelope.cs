using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanverex.Licensing;

/// <summary>Documento firmado: token = <c>NX1.&lt;payload-b64url&gt;.&lt;sig-b64url&gt;</c>, firma ECDSA con SHA-256 sobre <c>NX1.&lt;payload-b64url&gt;</c>.</summary>
/// <remarks>Aquí solo firma y verifica; cada documento decide su formato y su validez.</remarks>
public static class SignedEnvelope
{
    private const string Prefix = "NX1";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Sign<T>(T payload, ECDsa privateKey)
    {
        byte[] payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        // The signed bytes are exactly the token's first two parts as text, so Verify can check
        // them without re-encoding the payload.
        byte[] signingInput = Encoding.ASCII.GetBytes($"{Prefix}.{B64(payloadBytes)}");
        byte[] signature = privateKey.SignData(signingInput, HashAlgorithmName.SHA256);
        return $"{Prefix}.{B64(payloadBytes)}.{B64(signature)}";
    }

    public static T Verify<T>(string token, ECDsa publicKey)
    {
        // A null token becomes empty and fails the three-part check as a format error, not a null
        // reference.
        string[] parts = (token ?? string.Empty).Trim().Split('.');
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            throw new LicenseException("license.format", "El código de licencia no tiene un formato válido.");
        }

        byte[] payloadBytes, signature;
        try
        {
            payloadBytes = FromB64(parts[1]);
            signature = FromB64(parts[2]);
        }
        catch (FormatException)
        {
            throw new LicenseException("license.format", "El código de licencia está incompleto o dañado.");
        }

        // Se verifica antes de mirar el contenido: un documento sin firma válida no se lee.
        if (!publicKey.VerifyData(Encoding.ASCII.GetBytes($"{Prefix}.{parts[1]}"), signature, HashAlgorithmName.SHA256))
        {
            throw new LicenseException("license.signature", "La firma del documento no es válida: fue alterado o no lo emitió el panel.");
        }

        // A validly signed payload whose JSON does not fit T is not caught here and surfaces as a
        // JsonException.
        return JsonSerializer.Deserialize<T>(payloadBytes, Json)
            ?? throw new LicenseException("license.format", "Documento vacío.");
    }

    // Base64 sin padding y con el alfabeto seguro para URL.
    internal static string B64(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static byte[] FromB64(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: a 22-character body gets two '=' back, a
        // 24-character one gets none.
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }
}
