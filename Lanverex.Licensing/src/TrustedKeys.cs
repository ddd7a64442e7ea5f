using System.Reflection;
using System.Security.Cryptography;

namespace Lanverex.Licensing;

/// <summary>Claves públicas de confianza incrustadas en el módulo.</summary>
public static class TrustedKeys
{
    /// <summary>ECDSA del emisor del panel: verifica la firma de los documentos del panel.</summary>
    public static ECDsa SigningKey() => LoadEc(
        "Lanverex.Licensing.panel-signing.pub.pem");

    /// <summary>Clave pública RSA del escrow de respaldos.</summary>
    public static RSA EscrowKey()
    {
        // Each call builds a new key object that the caller owns and should dispose.
        var key = RSA.Create();
        key.ImportFromPem(Read("Lanverex.Licensing.panel-escrow.pub.pem").AsSpan());
        return key;
    }

    private static ECDsa LoadEc(string resource)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(Read(resource).AsSpan());
        return key;
    }

    private static string Read(string resource)
    {
        // A missing resource throws instead of yielding no key, so verification cannot proceed
        // without one.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"Falta la clave incrustada {resource}.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
