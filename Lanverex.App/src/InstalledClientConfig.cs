using System.Text.Json;

namespace Lanverex.App;

/// <summary>
/// The manifest the installer lays down next to the binary, naming the server that issued the install code. It is what
/// turns a code into a ticket to that server, so reading it has to be as tolerant as the installer writing it.
/// </summary>
internal sealed record InstalledClientConfig(string ServerUrl, string InstallId, bool OrderTaker = false)
{
    /// <summary>Application Data, where the per-machine installer writes it for every window to share.</summary>
    public static InstalledClientConfig Read()
    {
        // Every failure (not Windows, no file, an unreadable file or malformed JSON) returns null,
        // and callers then fall back to what preferences hold.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanverex", "client.json");
            if (!File.Exists(file))
            {
                return null;
            }

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
            JsonElement root = document.RootElement;

            string serverUrl = root.TryGetProperty("serverUrl", out JsonElement url) ? url.GetString() : null;
            // Without an installId, the file's last write time is used instead, so rewriting the
            // manifest still counts as a new install and is applied again.
            string installId = root.TryGetProperty("installId", out JsonElement id) && id.GetString() is { Length: > 0 } istr
                ? istr
                : File.GetLastWriteTimeUtc(file).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Only a JSON true counts. The string "true" or a missing field both read as false.
            bool orderTaker = root.TryGetProperty("orderTaker", out JsonElement taker) && taker.ValueKind == JsonValueKind.True;
            return new InstalledClientConfig(serverUrl, installId, orderTaker);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
