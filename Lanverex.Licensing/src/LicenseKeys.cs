/*
 * Creates random keys shaped as NXC plus four groups of four characters, and canonicalizes typed
 * keys.
 */
using System.Security.Cryptography;

namespace Lanverex.Licensing;

/// <summary>
/// Llaves comerciales legibles NXC-XXXX-XXXX-XXXX-XXXX.
/// </summary>
public static class LicenseKeys
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // sin 0/O/1/I

    public static string New()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        var chars = new char[16];
        // The 32-character alphabet divides 256 evenly, so every character is equally likely; byte
        // 200 maps to 'J'.
        for (var i = 0; i < 16; i++) chars[i] = Alphabet[bytes[i] % Alphabet.Length];

        var s = new string(chars);
        return $"NXC-{s[..4]}-{s[4..8]}-{s[8..12]}-{s[12..]}";
    }

    /// <summary>
    /// Null becomes empty; spaces and symbols other than hyphens are dropped.
    /// </summary>
    public static string Normalize(string key)
        => new string((key ?? string.Empty).ToUpperInvariant().Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
}
