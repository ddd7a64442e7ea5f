using System.Net.Http.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Infrastructure;
using Lanverex.Infrastructure.Backup;
using Lanverex.Infrastructure.Security;
using Lanverex.Licensing;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Respaldos en la nube: el último respaldo local se sube cifrado al panel. La llave del
/// respaldo se deja una vez en el panel; para restaurar se usa la clave de recuperación o,
/// sin ella, la llave que entrega el panel.
/// </summary>
public sealed partial class CloudBackupService(LicenseService licenses, ServerSecrets secrets, BackupKeyRing keys,
    IServiceScopeFactory scopes, IOptions<LanverexOptions> options, IBackupLocation backupLocation, TimeProvider time,
    ILogger<CloudBackupService> logger, IHostPrivacy host)
{
    private const string DatabaseEntry = "database.dump";
    private const string SecretsEntry = "secrets.json";
    private const string ManifestEntry = "manifest.json";
    private const string FilesEntry = "archivos.zip";
    private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    private static readonly SemaphoreSlim Gate = new(1, 1);

    private void MarkCloudSuccess(LocalLicenseState s)
    {
        // Stored in UTC because UploadLatestIfNewAsync compares it with the local file's
        // LastWriteTimeUtc.
        s.LastCloudBackupUtc = time.GetUtcNow().UtcDateTime;
        // Éxito limpia el error previo: el indicador es el estado actual, no el historial.
        s.LastCloudBackupStatus = "Correcto";
    }

    private string DataDir => options.Value.ResolveDataDirectory();

    /// <summary>
    /// Clave de recuperación de este local en formato legible (Base32 en grupos de cuatro).
    /// Al pedirla, la llave queda marcada como mostrada.
    /// En la restauración sirve como llave del respaldo.
    /// </summary>
    public string RecoveryKey()
    {
        // The key is marked as shown only after formatting has succeeded.
        var formatted = FormatKey(keys.Current());
        keys.MarkShown();
        return formatted;
    }

    internal static string FormatKey(byte[] key)
    {
        // Each byte becomes eight bits, most significant first, so a 32-byte key gives a 256-bit
        // string.
        var bits = string.Concat(key.Select(b => Convert.ToString(b, 2).PadLeft(8, '0')));
        // Pad with zero bits to a multiple of five: 256 becomes 260, which gives 52 Base32
        // characters and 13 dash-separated groups of four.
        bits = bits.PadRight(((bits.Length + 4) / 5) * 5, '0');
        var chars = Enumerable.Range(0, bits.Length / 5)
            .Select(i => Base32[Convert.ToInt32(bits.Substring(i * 5, 5), 2)]).ToArray();
        return string.Join('-', new string(chars).Chunk(4).Select(c => new string(c)));
    }

    internal static byte[] ParseKey(string text)
    {
        // Uppercasing first makes lowercase input valid, and dashes, spaces and any character
        // outside the alphabet are dropped, so the grouped form pastes back as it is.
        var clean = new string(text.ToUpperInvariant().Where(Base32.Contains).ToArray());
        var bits = string.Concat(clean.Select(c => Convert.ToString(Base32.IndexOf(c), 2).PadLeft(5, '0')));
        // Only 256 bits are required. The 52-character form yields 260, and the four padding bits
        // and any extra characters are ignored. The result is always 32 bytes.
        if (bits.Length < 32 * 8)
        {
            throw new Application.AppException(Application.AppErrorKind.Validation, "backup.recovery_key",
                "La clave de recuperación está incompleta. Revise que la copió completa.");
        }

        return Enumerable.Range(0, 32).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
    }

    public CloudBackupStatusDto Status()
    {
        var snap = licenses.Snapshot();
        var (available, why) = Availability();
        return new CloudBackupStatusDto(available, why, snap.LastCloudBackupUtc, snap.LastCloudBackupStatus,
            snap.BackupKeyEscrowed);
    }

    /// <summary>
    /// Solo "configurado" no basta: el panel puede estar configurado aunque la licencia aún no
    /// se haya registrado. Sin token, cada "Respaldar ahora" y cada ciclo fallaría del lado
    /// del panel.
    /// </summary>
    private (bool Available, string? Why) Availability()
    {
        if (!licenses.PanelConfigured)
        {
            return (false, "Esta instalación no tiene conexión configurada con el panel de VALTEVIK.");
        }

        return licenses.HasToken
            ? (true, null)
            : (false, "La demo o licencia aún no se ha registrado en el panel. Conéctese a Internet y sincronice la licencia.");
    }

    private bool InTraining()
    {
        using var scope = scopes.CreateScope();
        var mode = scope.ServiceProvider.GetService<ITrainingMode>();
        // Without a registered ITrainingMode the server counts as not in training.
        return mode?.IsActive == true;
    }

    /// <summary>
    /// Ciclo: solo sube un respaldo más reciente que el último subido exitoso — ni re-subidas del
    /// mismo archivo cada hora, ni subidas huérfanas si el respaldo falla.
    /// Reintenta también una clave pendiente aunque no haya respaldo nuevo.
    /// </summary>
    public async Task UploadLatestIfNewAsync(CancellationToken ct)
    {
        if (!Availability().Available || InTraining())
        {
            return;
        }

        // Escrow runs first, and its network or panel errors are swallowed, so a pending key never
        // blocks the backup upload itself.
        try
        {
            await EscrowKeyAsync(keys.Current(), ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or Application.AppException)
        {
            // The escrow marker stays pending and the next cycle retries it.
            logger.LogInformation("La copia de la clave de respaldo queda pendiente: {Message}", ex.Message);
        }

        var local = LatestLocalBackup();
        if (local is null)
        {
            return;
        }

        var snap = licenses.Snapshot();
        // A file written at or before the last successful upload counts as already in the cloud.
        // Only a strictly newer file is sent.
        if (snap.LastCloudBackupUtc is { } last && local.LastWriteTimeUtc <= last)
        {
            return; // Ya está en la nube; se reintenta solo cuando haya un respaldo nuevo.
        }

        await UploadAsync(local.FullName, ct);
    }

    /// <summary>"Respaldar ahora": genera un respaldo completo y lo sube.</summary>
    public async Task<CloudBackupStatusDto> BackupNowAsync(CancellationToken ct)
    {
        var (available, why) = Availability();
        if (!available)
        {
            throw Application.AppException.Conflict("backup.cloud_unavailable", why!);
        }

        if (InTraining())
        {
            throw Application.AppException.Conflict("training.active",
                "En modo capacitación no se respalda en la nube. Termine la capacitación primero.");
        }

        using var scope = scopes.CreateScope();
        var backups = scope.ServiceProvider.GetRequiredService<IBackupService>();
        var result = await backups.RunAsync("nube", ct);
        if (!result.Success || result.FilePath is null)
        {
            throw Application.AppException.Conflict("backup.local_failed", "No se pudo generar el respaldo local: " + result.Error);
        }

        await UploadAsync(result.FilePath, ct);
        return Status();
    }

    private FileInfo? LatestLocalBackup()
    {
        var dir = backupLocation.PrimaryDirectory;
        if (!Directory.Exists(dir))
        {
            return null;
        }

        // Files whose name contains "antes-restaurar", in any case, are never picked, so they are
        // never uploaded as the latest backup.
        return PgDumpBackupService.Files(dir, null)
            .Where(f => !f.Name.Contains("antes-restaurar", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>Deja en el panel una copia envuelta de la llave. Una sola vez: marca el progreso
    /// en el estado local; si la copia falla, el marcador queda pendiente y se reintenta.</summary>
    private async Task EscrowKeyAsync(byte[] key, CancellationToken ct)
    {
        // Once the flag is set the panel is not called again; RestoreAsync clears it.
        if (licenses.Snapshot().BackupKeyEscrowed)
        {
            return;
        }

        // This call uses PanelHttp directly rather than Send, so transport errors reach the caller
        // unchanged.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/backups/key")
        {
            Content = JsonContent.Create(new EscrowKeyRequest(Lanverex.Licensing.BackupCrypto.WrapKeyForEscrow(key))),
        };
        licenses.Identify(request);
        using var response = await licenses.PanelHttp().SendAsync(request, ct);
        await EnsureOkAsync(response, ct);
        // Set only after the panel accepted the key. Any failure above leaves it false for the
        // next cycle.
        licenses.Update(s => s.BackupKeyEscrowed = true);
    }

    public async Task<IReadOnlyList<CloudBackupDto>> ListAsync(CancellationToken ct)
    {
        var (available, why) = Availability();
        if (!available)
        {
            throw Application.AppException.Conflict("backup.cloud_unavailable", why!);
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/backups");
        licenses.Identify(request);
        using var response = await Send(request, ct);
        var raw = await response.Content.ReadFromJsonAsync<List<CloudBackupInfo>>(ct) ?? [];
        var me = licenses.Snapshot().InstallationId;
        // A backup counts as from this installation only when the panel's InstallationId equals
        // the local one.
        return raw.Select(b => new CloudBackupDto(b.Id, b.FileName, b.SizeBytes, b.CreatedUtc,
            host.Hide(b.MachineName), b.InstallationId == me)).ToList();
    }

    /// <summary>
    /// Restaura un respaldo de la nube. Con la clave de recuperación se descifra directamente;
    /// sin ella, la llave se pide al panel. Un respaldo de otra instalación exige además el
    /// código de restauración.
    /// </summary>
    public async Task<RestoreResultDto> RestoreAsync(Guid backupId, string? recoveryKey, string? restoreCode, CancellationToken ct)
    {
        if (InTraining())
        {
            throw Application.AppException.Conflict("training.active",
                "En modo capacitación no se puede restaurar un respaldo. Termine la capacitación primero.");
        }

        var (available, why) = Availability();
        if (!available)
        {
            throw Application.AppException.Conflict("backup.cloud_unavailable", why!);
        }

        var code = restoreCode?.Trim();
        // An id missing from the list counts as from another installation and so also requires the
        // restore code.
        var forThisInstallation = (await ListAsync(ct)).FirstOrDefault(b => b.Id == backupId)?.FromThisInstallation == true;
        if (!forThisInstallation && string.IsNullOrEmpty(code))
        {
            throw new Application.AppException(Application.AppErrorKind.Validation, "backup.restore_code_required",
                "Escriba el código de restauración. Se lo da VALTEVIK después de confirmar que usted es el dueño; vale 24 horas.");
        }

        byte[] key;
        // A non-blank recovery key takes precedence and avoids asking the panel for the key;
        // whitespace alone counts as absent.
        if (!string.IsNullOrWhiteSpace(recoveryKey))
        {
            key = ParseKey(recoveryKey);
        }
        else
        {
            using var pulled = new HttpRequestMessage(HttpMethod.Get, $"api/v1/backups/{backupId}/key");
            licenses.Identify(pulled);
            if (!string.IsNullOrEmpty(code))
            {
                // The same code is sent again with the download below.
                pulled.Headers.Add("X-Lanverex-Restore-Code", code);
            }
            using var keyResponse = await Send(pulled, ct);
            var parsed = await keyResponse.Content.ReadFromJsonAsync<RestoreKeyResponse>(ct);
            key = Convert.FromBase64String(parsed!.KeyBase64);
        }

        // Toda la restauración se hace desde archivos a disco, nunca con el respaldo entero en
        // memoria: la base de datos completa pueden ser cientos de MB.
        var work = Path.Combine(Path.GetTempPath(), "lanverex-restore-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            var encrypted = Path.Combine(work, "backup.nxbk");
            using (var request = new HttpRequestMessage(HttpMethod.Get, $"api/v1/backups/{backupId}"))
            {
                licenses.Identify(request);
                if (!string.IsNullOrEmpty(code))
                {
                    request.Headers.Add("X-Lanverex-Restore-Code", code);
                }
                using var response = await Send(request, ct);
                await using var file = File.Create(encrypted);
                await response.Content.CopyToAsync(file, ct);
            }

            var bundle = Path.Combine(work, "backup.zip");
            try
            {
                await using var input = File.OpenRead(encrypted);
                await using var output = File.Create(bundle);
                await Lanverex.Licensing.BackupCrypto.DecryptAsync(input, output, key, ct);
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or LicenseException
                                           or InvalidDataException)
            {
                throw new Application.AppException(Application.AppErrorKind.Validation,
                    "backup.wrong_key", "No se pudo descifrar el respaldo: la clave de recuperación no corresponde.");
            }
            ZipFile.ExtractToDirectory(bundle, work);
            var database = Path.Combine(work, DatabaseEntry);
            if (!File.Exists(database))
            {
                throw Application.AppException.Conflict("backup.invalid", "El respaldo no contiene la base de datos.");
            }

            // The database is restored first. If that throws, uploaded files and secrets are left
            // as they were.
            using (var scope = scopes.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<IBackupService>().RestoreAsync(database, ct);
            }

            var files = Path.Combine(work, FilesEntry);
            if (File.Exists(files))
            {
                Lanverex.Infrastructure.Backup.UploadedFiles.Restore(DataDir, files);
            }

            // secrets.json puede faltar: entonces se sigue con las llaves del local.
            var secretsFile = Path.Combine(work, SecretsEntry);
            if (File.Exists(secretsFile))
            {
                ServerSecrets.Import(DataDir, await File.ReadAllTextAsync(secretsFile, ct));
            }

            // Secrets are reloaded from disk so the license state keeps whichever set is now in
            // place, imported or local.
            licenses.KeepAfterRestore(ServerSecrets.LoadOrCreate(DataDir));
            // The key that opened this backup becomes the current key for later backups.
            keys.Replace(key);
            licenses.Update(s => s.BackupKeyEscrowed = false); // Una llave restaurada debe copiarse al panel.
            logger.LogWarning("Respaldo {Id} restaurado; el servidor se reinicia para cargar las claves restauradas.", backupId);
            return new RestoreResultDto(true, "Respaldo restaurado. El servidor se reiniciará en unos segundos; "
                + "luego ingrese con los usuarios y PIN de siempre.");
        }
        finally
        {
            try
            {
                // Only IOException is ignored. The temporary folder is removed on success and on
                // failure alike.
                Directory.Delete(work, true);
            }
            catch (IOException)
            {
                // Basura temporal; se ignora.
            }
        }
    }

    /// <summary>
    /// Used for the list, key and download calls. The caller owns and disposes the returned
    /// response, and transport failures or timeouts become backup.panel_unreachable.
    /// </summary>
    private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // HttpCompletionOption.ResponseHeadersRead entrega la respuesta sin cargar su
            // contenido; los llamadores del panel leen lo que necesitan.
            response = await licenses.PanelTransferHttp().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw Application.AppException.Conflict("backup.panel_unreachable",
                "No se pudo contactar el panel de VALTEVIK. Revise la conexión a Internet.");
        }

        await EnsureOkAsync(response, ct);
        return response;
    }

    private static async Task EnsureOkAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        var error = await LicenseService.SafeErrorAsync(response, ct);
        // A failed response never reaches Send's caller, so it is disposed here. StatusCode is
        // still readable after disposal.
        response.Dispose();
        // The panel's own error code and message take precedence. Otherwise a 503, for example,
        // becomes "El panel respondió 503.".
        throw Application.AppException.Conflict(error?.Code ?? "backup.panel_error",
            error?.Message ?? $"El panel respondió {(int)response.StatusCode}.");
    }
}
