using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
namespace Lanverex.Server.Hosting;
// The setup code, kept in a file in the data directory while it is useful.
public sealed class CloudSetupCode(string dataDirectory)
{
    public const string Header = "X-Lanverex-Setup-Code";
    public const string FileName = "setup-code.txt";
    private string FilePath => Path.Combine(dataDirectory, FileName);
    /// <summary>
    /// Timing-safe comparison. Nothing matches while the code is empty or missing, and
    /// after <see cref="Consume"/> there is nothing to guess.
    /// </summary>
    public bool Matches(string code)
    {
        // The file is read on every call, so a code stops matching as soon as it is consumed or
        // deleted.
        if (string.IsNullOrWhiteSpace(code) || !File.Exists(FilePath)) return false;
        string expected;
        try
        {
            expected = File.ReadAllText(FilePath).Trim();
        }
        catch (IOException) { return false; }
        if (expected.Length == 0) return false;
        // Both sides are normalized first, so "ab-CD 12" and "ABCD12" match.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(Normalize(code)),
            Encoding.UTF8.GetBytes(Normalize(expected)));
    }
    /// <summary>
    /// One successful setup, one code: the file is deleted.
    /// </summary>
    public void Consume()
    {
        // A missing file raises nothing. An IO failure leaves the file, and with it the code, in
        // place.
        try { File.Delete(FilePath); } catch (IOException) { }
    }
    /// <summary>
    /// Dashes and spaces do not count, case does not either: what the operator reads and what
    /// they type are not byte for byte the same.
    /// </summary>
    private static string Normalize(string code) =>
        code.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
}
