using System.ComponentModel;

namespace Lanverex.Server;

/// <summary>
/// Entry point that lives in <c>Program.cs</c>. Declaring it here makes the class
/// addressable from integration tests, which replace the host with <c>WebApplicationFactory</c>.
/// </summary>
#pragma warning disable CS1591
[EditorBrowsable(EditorBrowsableState.Never)]
public partial class Program;
#pragma warning restore CS1591

public partial class Program
{
    /// <summary>
    /// Asks the server for its start page and its setup state once it listens, so the first
    /// person at the till does not wait for the page, the API and the database to warm up.
    /// A failure only means nothing was warmed.
    /// </summary>
    private static async Task WarmLocalServerAsync(string listening, ILogger logger, CancellationToken ct)
    {
        // A wildcard address ("http://*:5000", "http://[::]:5000") is reached through loopback.
        var uri = new UriBuilder(listening.Replace("*", "localhost").Replace("+", "localhost"));
        if (uri.Host is "0.0.0.0" or "[::]")
        {
            uri.Host = "localhost";
        }

        using var http = new HttpClient { BaseAddress = uri.Uri, Timeout = TimeSpan.FromMinutes(1) };
        foreach (var path in new[] { "api/v1/setup", "" })
        {
            try
            {
                using var response = await http.GetAsync(path, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                logger.LogDebug(ex, "No se pudo precalentar {Path}", path);
                return;
            }
        }
    }
}
