/*
 * Installs or removes the brand package that a license sync assigns. ApplyAsync downloads the
 * package from the panel and verifies its signature. It builds the new brand in a staging folder,
 * swaps that folder into place, reloads the brand provider and then rewrites the active.txt
 * pointer. ActiveDirectory reads that pointer to find the active brand, both here and for callers.
 * Failures of the caught exception types leave the current brand in place.
 */
using Microsoft.Extensions.Logging;
using Lanverex.Contracts;
using Lanverex.Infrastructure.Services;
using Lanverex.Licensing;
using System.Net.Http;
using System.Text.Json;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Aplica el paquete de marca de la licencia: lo descarga del panel, lo verifica, lo
/// instala en <c>DataDirectory/brand/{paquete-versión}</c> y activa su carpeta (ver
/// <see cref="ActiveDirectory"/>).
/// </summary>
public sealed class BrandPackageInstaller(
    string dataDirectory, string defaultBrandDirectory,
    FileBrandProvider brand, LicenseService licenses,
    ILogger<BrandPackageInstaller> logger)
{
    /// <summary>
    /// Web defaults make property names camelCase and matching case-insensitive, and JSON comments
    /// in brand.json are skipped instead of failing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Matched against Path.GetExtension, which includes the dot; the comparer makes ".PNG" pass
    /// too.
    /// </summary>
    private static readonly HashSet<string> AllowedAssets = new(StringComparer.OrdinalIgnoreCase)
    {
        ".svg", ".png", ".ico", ".jpg", ".jpeg", ".webp", ".woff2",
    };

    private string Folder => Path.Combine(dataDirectory, "brand");

    private string Pointer => Path.Combine(Folder, "active.txt");

    /// <summary>
    /// Carpeta de la marca activa: apunta a ella <c>DataDirectory/brand/active.txt</c>.
    /// </summary>
    public static string? ActiveDirectory(string dataDirectory)
    {
        var pointer = Path.Combine(dataDirectory, "brand", "active.txt");
        if (!File.Exists(pointer)) return null;
        // Path.GetFileName drops any directory part of the pointer text, so the result always
        // stays directly under brand. A folder without brand.json counts as no active brand.
        var folder = Path.Combine(dataDirectory, "brand", Path.GetFileName(File.ReadAllText(pointer).Trim()));
        return File.Exists(Path.Combine(folder, "brand.json")) ? folder : null;
    }

    /// <summary>
    /// A null sync changes nothing.
    /// </summary>
    public async Task ApplyAsync(SyncResponse? sync, CancellationToken ct)
    {
        if (sync is null) return;
        // Only the exception types named in the catch are logged and swallowed; any other
        // exception reaches the caller.
        try
        {
            if (sync.BrandPackageId is not { } id || sync.BrandPackageVersion is not { } version)
            {
                // Sin paquete en la licencia: vuelve la marca por defecto.
                if (ActiveDirectory(dataDirectory) is not null)
                {
                    File.Delete(Pointer);
                    brand.Reload(defaultBrandDirectory);
                    logger.LogInformation("La licencia ya no tiene paquete de marca: se vuelve a la marca por defecto.");
                }
                return;
            }

            // For example, version 3 gives the 32 hex digits of the id without hyphens, then
            // "-v3".
            var name = $"{id:N}-v{version}";
            // Mismo paquete ya instalado: nada que hacer.
            if (Path.GetFileName(ActiveDirectory(dataDirectory)) == name) return;

            var request = new HttpRequestMessage(HttpMethod.Get, $"api/v1/brand/{id}");
            licenses.Identify(request);
            using var response = await licenses.PanelHttp().SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("El panel no entregó el paquete de marca {Id} ({Status}).", id, (int)response.StatusCode);
                return;
            }

            var document = SignedEnvelope.Verify<BrandPackageDocument>(
                await response.Content.ReadAsStringAsync(ct), TrustedKeys.SigningKey());
            if (document.PackageId != id) throw new LicenseException("brand.mismatch", "El paquete recibido no es el asignado.");
            // Deserialized only for validation: malformed JSON throws JsonException, and the
            // literal null gives null.
            if (JsonSerializer.Deserialize<BrandDto>(document.BrandJson, Json) is null)
                throw new LicenseException("brand.invalid", "brand.json vacío.");

            var target = Path.Combine(Folder, name);
            var staging = target + ".tmp";
            // Clears a staging folder left by an interrupted earlier run.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            Directory.CreateDirectory(staging);
            // La marca por defecto queda como base (logo, iconos…); aquí sólo cambian
            // la identidad y los archivos que el paquete trae.
            foreach (var file in Directory.GetFiles(defaultBrandDirectory))
                if (!Path.GetFileName(file).Equals("brand.json", StringComparison.OrdinalIgnoreCase))
                    File.Copy(file, Path.Combine(staging, Path.GetFileName(file)));
            foreach (var (relative, encoded) in document.Assets)
            {
                // Only the file name is kept, so "icons/logo.png" lands as "logo.png". Two assets
                // with the same name overwrite each other, and the later one wins. Default files
                // with the same name are replaced.
                var fileName = Path.GetFileName(relative);
                if (!AllowedAssets.Contains(Path.GetExtension(fileName))) continue;
                // Invalid Base64 throws FormatException, which the catch handles.
                await File.WriteAllBytesAsync(Path.Combine(staging, fileName), Convert.FromBase64String(encoded), ct);
            }
            await File.WriteAllTextAsync(Path.Combine(staging, "brand.json"), document.BrandJson, ct);

            // Directory.Move fails if the destination exists, so a previous install of the same
            // name is removed first.
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            Directory.Move(staging, target);
            brand.Reload(target);
            // The pointer is written last. If this write fails after the reload, the next call
            // won't see this package as active and will download it again.
            await File.WriteAllTextAsync(Pointer, name, ct);
            logger.LogInformation("Paquete de marca {Id} v{Version} aplicado.", id, version);
        }
        catch (Exception exception) when (exception is HttpRequestException
                or TaskCanceledException or IOException
                or LicenseException or JsonException or FormatException)
        {
            logger.LogWarning(exception, "No se pudo aplicar el paquete de marca; se conserva la marca actual.");
        }
    }
}
