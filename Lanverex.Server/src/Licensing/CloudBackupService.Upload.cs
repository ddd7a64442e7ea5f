/*
 * Uploads a local backup file to the licensing panel, serialised by a shared gate. The file is
 * opened with this machine's keys, split into a database dump and an optional uploaded-files
 * archive, and repackaged as a zip with the server keys and a JSON manifest. The zip is encrypted
 * with the current backup key and posted as multipart form data. The outcome is written to the
 * license state. All intermediate files live in a throwaway temp directory that is removed
 * afterwards.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using Lanverex.Infrastructure.Backup;

namespace Lanverex.Server.Licensing;

public sealed partial class CloudBackupService
{
    /// <summary>
    /// Sube un respaldo local a la nube: lo abre con las llaves de este equipo, lo reúne en el
    /// paquete que <see cref="RestoreAsync"/> lee (volcado, llaves del servidor, archivos subidos y
    /// manifiesto), lo cifra con la llave de respaldo y lo envía al panel. El resultado, éxito o
    /// la negativa del panel, queda en el estado de la licencia.
    /// </summary>
    public async Task UploadAsync(string path, CancellationToken ct)
    {
        // The gate is taken before the try block, so Release in finally runs only once the gate is
        // actually held.
        await Gate.WaitAsync(ct);
        // A fresh GUID-named directory keeps the intermediate files of separate uploads apart.
        var work = Path.Combine(Path.GetTempPath(), "lanverex-upload-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            var dump = Path.Combine(work, DatabaseEntry);
            var files = Path.Combine(work, FilesEntry);
            string serverKeys;
            var hasFiles = false;
            if (await keys.IsEncryptedAsync(path, ct))
            {
                // These are block-scoped using declarations, so both files are flushed and closed
                // when the if block ends, before the zip step reads them.
                await using var dumpOut = File.Create(dump);
                await using var filesOut = File.Create(files);
                // The splitter writes the decrypted stream into the dump and files outputs and
                // captures any embedded server keys.
                var splitter = LocalBackupFormat.SplitKeys(dumpOut, filesOut);
                await keys.DecryptAsync(path, splitter, ct);
                // When the backup carries no keys, this machine's exported secrets are used
                // instead.
                serverKeys = splitter.Keys ?? secrets.Export();
                hasFiles = splitter.HasFiles;
            }
            else
            {
                // Un volcado sin cifrar (versiones anteriores) no trae llaves: van las de este equipo.
                File.Copy(path, dump);
                serverKeys = secrets.Export();
            }

            var bundle = Path.Combine(work, "backup.zip");
            // A zip opened in Create mode allows only one open entry at a time. Each entry stream
            // is therefore closed before the next entry is created.
            using (var zip = ZipFile.Open(bundle, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(dump, DatabaseEntry, CompressionLevel.Fastest);
                if (hasFiles)
                {
                    // The files archive is added only when the source contained one, and it is
                    // stored without compression.
                    zip.CreateEntryFromFile(files, FilesEntry, CompressionLevel.NoCompression);
                }

                await using (var writer = new StreamWriter(zip.CreateEntry(SecretsEntry).Open()))
                {
                    await writer.WriteAsync(serverKeys);
                }

                // The manifest stream is disposed at the end of the zip block, before the zip
                // itself is disposed and written out.
                await using var manifest = zip.CreateEntry(ManifestEntry).Open();
                await JsonSerializer.SerializeAsync(manifest, new
                {
                    licenses.Snapshot().InstallationId,
                    MachineName = Environment.MachineName,
                    Version = Api.ApiEndpoints.ServerVersion,
                    CreatedUtc = time.GetUtcNow().UtcDateTime,
                    Source = Path.GetFileName(path),
                }, cancellationToken: ct);
            }

            var encrypted = Path.Combine(work, "backup.nxbk");
            // The nested using blocks close both streams before the encrypted file is reopened for
            // upload.
            await using (var plain = File.OpenRead(bundle))
            await using (var output = File.Create(encrypted))
            {
                await Lanverex.Licensing.BackupCrypto.EncryptAsync(plain, output, keys.Current(), ct);
            }

            await using var upload = File.OpenRead(encrypted);
            using var content = new MultipartFormDataContent();
            var file = new StreamContent(upload);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The upload name is the source file name with its extension replaced, for example
            // daily.bak becomes daily.nxbk.
            content.Add(file, "file", Path.ChangeExtension(Path.GetFileName(path), ".nxbk"));
            using var request = new HttpRequestMessage(HttpMethod.Post, Lanverex.Licensing.PanelApiRoutes.Backups) { Content = content };
            // Identify adds the licence identity to the request before it is sent.
            licenses.Identify(request);
            try
            {
                using var response = await Send(request, ct);
            }
            catch (Application.AppException ex)
            {
                // On an AppException, its message is stored as the last cloud backup status and
                // the exception is rethrown. The success marker below is then skipped.
                licenses.Update(s => s.LastCloudBackupStatus = ex.Message);
                throw;
            }

            // This is reached only if Send returned without throwing.
            licenses.Update(MarkCloudSuccess);
            logger.LogInformation("Respaldo {File} subido a la nube.", Path.GetFileName(path));
        }
        finally
        {
            // The gate is released before cleanup, so a slow delete does not hold up the next
            // upload.
            Gate.Release();
            // An IOException while deleting the temp directory is ignored, so a failed cleanup
            // does not replace the upload's own result or exception.
            try { Directory.Delete(work, true); } catch (IOException) { }
        }
    }
}
