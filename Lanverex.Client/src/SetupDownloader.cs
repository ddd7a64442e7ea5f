using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>
/// Descarga el instalador que publica el servidor y verifica su integridad:
/// aquí solo se descarga, se verifica el SHA256 publicado y se devuelve la ruta local.
/// Instalar/arrancar lo hace el llamador del lado del escritorio.
/// </summary>
public static partial class SetupDownloader
{
    /// <summary>
    /// Exactly three numeric parts: "1.2", "1.2.3-beta" and "v1.2.3" are rejected.
    /// </summary>
    [GeneratedRegex(@"^\d+\.\d+\.\d+$")]
    private static partial Regex VersionFormat();

    /// <summary>La versión publicada mide X.Y.Z (sin sufijos ni metadatos).</summary>
    public static bool IsValidVersion(string? version)
        => version is not null && VersionFormat().IsMatch(version);

    /// <summary>Para 4.2.3 ofrece 4.2.4 y 5.0.0; descarta lo igual, anterior o mal formado.</summary>
    public static bool IsNewer(string? candidate, string? current)
    {
        // Unparsable candidate: never newer. Current null or unparsable: any parsable candidate is
        // newer.
        Version? a, c;
        if (!Version.TryParse(candidate, out a))
            return false;
        // Drops the current version's suffix, so "4.2.3-beta" compares as 4.2.3 and 4.2.3 is not
        // offered.
        return !Version.TryParse(current?.Split('+', '-')[0], out c) || a > c;
    }

    /// <summary>Nombre del instalador para una versión, p. ej. Lanverex-Setup-1.1.5.exe.</summary>
    public static string FileName(string? version)
    {
        if (!IsValidVersion(version))
            throw new InvalidDataException($"Versión inválida: {version}.");
        return $"Lanverex-Setup-{version}.exe";
    }

    /// <summary>Nombre del APK para una versión, p. ej. Lanverex-1.1.5.apk.</summary>
    public static string ApkFileName(string? version)
    {
        if (!IsValidVersion(version))
            throw new InvalidDataException($"Versión inválida: {version}.");
        return $"Lanverex-{version}.apk";
    }

    /// <summary>
    /// Descarga el instalador a <paramref name="folder"/>
    /// y devuelve la ruta verificada (SHA256 y, si se publicó, tamaño). Si ya hay un archivo
    /// de esa versión con el SHA correcto, lo reutiliza.
    /// </summary>
    public static async Task<string> DownloadAsync(
        HttpClient http, PosReleaseDto release, string folder, IProgress<int>? percent, CancellationToken ct,
        string? fileName = null)
    {
        Directory.CreateDirectory(folder);
        // An explicit fileName skips version validation. Otherwise FileName throws on a bad
        // version before any network call.
        var target = Path.Combine(folder, fileName ?? FileName(release.Version));

        if (File.Exists(target) && await MatchesAsync(target, release.Sha256, ct))
            return target; // cache válida: no descargar ni cambiar su fecha

        // Destino provisional: solo se promueve a `target` si el SHA y el tamaño
        // coinciden. Nunca deja un archivo parcial con el nombre final.
        var partial = target + ".partial";

        // ResponseHeadersRead streams the body instead of buffering it, which lets progress be
        // reported while it arrives.
        using (var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // Uses Content-Length, or else the published size. With neither, or zero, no progress
            // is reported.
            var total = response.Content.Headers.ContentLength ?? release.SizeBytes;

            await using var input = await response.Content.ReadAsStreamAsync(ct);
            // FileMode.Create truncates any .partial left by a failed or cancelled earlier try.
            await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);

            var buffer = new byte[64 * 1024];
            long read = 0;
            var lastPercent = -1;
            int n;
            while ((n = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;

                if (total is > 0)
                {
                    // 3,000,000 of 12,000,000 bytes gives 25. Reporting only on change means at
                    // most 101 reports.
                    var p = (int)(read * 100 / total.Value);
                    if (p != lastPercent)
                    {
                        lastPercent = p;
                        percent?.Report(p);
                    }
                }
            }
        }

        // This runs after the using block has closed the output. With FileShare.None still open,
        // the reads below would fail. The cheap size check comes before the hash.
        if (release.SizeBytes is { } expectedSize && new FileInfo(partial).Length != expectedSize)
        {
            File.Delete(partial);
            throw new InvalidDataException("El instalador descargado está incompleto. Intente de nuevo.");
        }
        if (!await MatchesAsync(partial, release.Sha256, ct))
        {
            File.Delete(partial);
            throw new InvalidDataException("El instalador descargado no coincide con el publicado (SHA256). No se instaló nada.");
        }

        // Overwrite replaces an existing target whose hash did not match.
        File.Move(partial, target, overwrite: true);
        return target;
    }

    /// <summary>SHA256 del archivo (en hex) igual al esperado, ignorando mayúsculas.</summary>
    public static async Task<bool> MatchesAsync(string path, string sha256, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        // ToHexString yields uppercase. The comparison ignores case and surrounding whitespace in
        // the published value.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
        return string.Equals(hash, sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
