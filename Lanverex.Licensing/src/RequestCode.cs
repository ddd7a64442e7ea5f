using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanverex.Licensing;

/// <summary>Código de solicitud de activación.</summary>
/// <remarks>Forma <c>NXR1-&lt;payload-b64url&gt;-&lt;crc&gt;</c>, con el crc de cuatro hex (SHA-256 del payload recortado a cuatro).</remarks>
public static class RequestCode
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Encode(ActivationRequest request)
    {
        string body = SignedEnvelope.B64(JsonSerializer.SerializeToUtf8Bytes(request, Json));
        return "NXR1-" + body + "-" + Check(body);
    }

    /// <summary>Dos validaciones con mensaje distinto: «código no válido» cuando falta el prefijo o es demasiado corto, y «error de digitación» cuando el control no coincide.</summary>
    public static ActivationRequest Decode(string code)
    {
        // Whitespace anywhere is dropped, so codes retyped with spaces or line breaks still
        // decode.
        string compact = new string((code ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Twelve is the shortest accepted: five-character prefix, one body character, a dash and a
        // four-character check.
        if (!compact.StartsWith("NXR1-", StringComparison.Ordinal) || compact.Length < 12)
        {
            throw new LicenseException("request.format", "El código de solicitud no es válido.");
        }

        // Cuts the five-character prefix and the five-character "-crc" tail, leaving only the
        // body.
        string body = compact.Substring(5, compact.Length - 10);
        if (compact[compact.Length - 5] != '-' || Check(body) != compact.Substring(compact.Length - 4))
        {
            throw new LicenseException("request.checksum", "El código de solicitud está incompleto o tiene un error de digitación.");
        }

        return JsonSerializer.Deserialize<ActivationRequest>(SignedEnvelope.FromB64(body), Json)
            ?? throw new LicenseException("request.format", "El código de solicitud está vacío.");
    }

    /// <summary>
    /// ToHexString gives uppercase hex and the comparison is ordinal, so a check typed in lowercase
    /// is reported as a typing error.
    /// </summary>
    private static string Check(string body) =>
        Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(body)))[..4];
}
