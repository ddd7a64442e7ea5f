using System.Collections.Concurrent;
using System.Text.Json;
using Lanverex.Client;
using Lanverex.Contracts;

namespace Lanverex.App;

/// <summary>
/// Almacén offline sobre archivos cifrados con AES-GCM; la clave de 32 bytes
/// se guarda en SecureStorage.
/// </summary>
public sealed class FileOfflineStore : IOfflineStore
{
    /// <summary>
    /// Next..Last is an inclusive range, and Next = Last + 1 marks it as spent. Size keeps the
    /// length as received, whatever Next has reached since. Queued holds the following block.
    /// </summary>
    private sealed record Block(string Prefix, long Next, long Last, long Size = 0, Block? Queued = null)
    {
        /// <summary>Números disponibles en total: el bloque y, si ya se le pasó, el relevo.</summary>
        public long Remaining => Math.Max(0, Last - Next + 1) + (Queued?.Remaining ?? 0);
    }

    /// <summary>Bloque nuevo que se añade a la cola de los que aún tengan números, sin tocar su cupo.</summary>
    private static Block Append(Block? chain, Block fresh)
    {
        while (chain is not null && chain.Next > chain.Last) chain = chain.Queued;
        // Spent links ahead of the tail are dropped during the walk, so used-up blocks don't pile
        // up in the file. The fresh block always ends up last.
        return chain is not null
            ? chain with { Queued = Append(chain.Queued, fresh) }
            : fresh;
    }

    /// <summary>¿De qué sucursal u oficina viene el histórico vigente de la base local?</summary>
    private sealed record Origin(string Name);

    private const string KeyName = "nx.offline-key";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private string _root;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private byte[]? _key;

    public FileOfflineStore(string root) => _root = root;

    public bool Supported => true;

    private string SnapshotFile => Path.Combine(_root, "snapshot.bin");
    private string BlockFile => Path.Combine(_root, "block.bin");
    private string PendingDir => Path.Combine(_root, "pendientes");
    private string OriginFile => Path.Combine(_root, "origen.bin");
    private string DamagedDir => Path.Combine(PendingDir, "dañadas");
    private string CashiersFile => Path.Combine(_root, "cajeros.bin");
    private string AuditDir => Path.Combine(_root, "borrados");

    /// <summary>Registra un evento para subirlo al servidor cuando recupere enlace.</summary>
    public Task AddAuditAsync(OfflineAuditEventDto entry, CancellationToken ct = default) =>
        WriteAsync(Path.Combine(AuditDir, $"{entry.Id:N}.bin"), entry, ct);

    /// <summary>Eventos aún no sincronizados, del más antiguo al más reciente.</summary>
    public async Task<IReadOnlyList<OfflineAuditEventDto>> PendingAuditAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(AuditDir)) return [];
        var all = new List<OfflineAuditEventDto>();
        // The listing is copied first. Unreadable audit files are skipped here but stay on disk.
        foreach (var file in Directory.EnumerateFiles(AuditDir, "*.bin").ToList())
            if (await ReadAsync<OfflineAuditEventDto>(file, ct) is { } e) all.Add(e);
        return all.OrderBy(e => e.OccurredUtc).ToList();
    }

    public Task RemoveAuditAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        foreach (var id in ids)
        {
            var file = Path.Combine(AuditDir, $"{id:N}.bin");
            if (File.Exists(file)) File.Delete(file);
        }
        return Task.CompletedTask;
    }

    /// <summary>Directorio local de cajeros, para entrar offline.</summary>
    public async Task<IReadOnlyList<OfflineCashierDto>> LoadCashiersAsync(CancellationToken ct = default) =>
        await ReadAsync<List<OfflineCashierDto>>(CashiersFile, ct) ?? [];

    public async Task SaveCashiersAsync(IReadOnlyList<OfflineCashierDto> cashiers, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await WriteAsync(CashiersFile, cashiers.ToList(), ct); }
        finally { _gate.Release(); }
    }

    public async Task<OfflineSnapshotDto?> LoadSnapshotAsync(CancellationToken ct = default) =>
        await ReadAsync<OfflineSnapshotDto>(SnapshotFile, ct);

    public async Task SaveSnapshotAsync(OfflineSnapshotDto snapshot, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (snapshot.Block is { } incoming)
            {
                // El cupo puede subir mientras se trabaja: toda la lectura-escritura del
                // bloque va dentro de un lock de archivo entre procesos, o una venta
                // tomaría un número cuyo aviso aún no llegó al contador.
                var crossProcess = await LockBlockAsync(ct);
                try
                {
                    // Size is the inclusive count. For example, First 1000 and Last 1999 give Size
                    // 1000.
                    var fresh = new Block(incoming.Prefix, incoming.First, incoming.Last, incoming.Last - incoming.First + 1);
                    // Cada cupo nuevo va a la cola de los anteriores sin tocarlos.
                    await WriteAsync(BlockFile, Append(await ReadAsync<Block>(BlockFile, ct), fresh), ct);
                }
                finally { if (crossProcess is not null) await crossProcess.DisposeAsync(); }
            }

            // The block lives only in block.bin, under the file lock. The snapshot is stored
            // without it so there is a single counter.
            await WriteAsync(SnapshotFile, snapshot with { Block = null }, ct);
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<OfflineSaleDto>> PendingAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(PendingDir)) return [];
        var list = new List<OfflineSaleDto>();
        // The listing is copied to a list because MoveToDamaged moves files out of this directory
        // during the loop.
        foreach (var file in Directory.EnumerateFiles(PendingDir, "*.bin").ToList())
        {
            var sale = await ReadAsync<OfflineSaleDto>(file, ct);
            // Si la clave ya no está disponible (o el archivo está dañado por
            // completo), el registro no se puede recuperar: en lugar de abortar
            // la sincronización de TODAS las ventas se deja el archivo ilegible
            // a un lado para que el sistema siga vendiendo.
            if (sale is not null) list.Add(sale); else MoveToDamaged(file);
        }
        // Se sube del más antiguo al más reciente.
        return list.OrderBy(s => s.IssuedUtc).ToList();
    }

    /// <summary>Ventas pendientes de subir.</summary>
    public Task<int> PendingCountAsync(CancellationToken ct = default) =>
        Task.FromResult(Directory.Exists(PendingDir) ? Directory.EnumerateFiles(PendingDir, "*.bin").Count() : 0);

    public Task<int> DamagedCountAsync(CancellationToken ct = default) =>
        Task.FromResult(Directory.Exists(DamagedDir) ? Directory.EnumerateFiles(DamagedDir, "*.bin").Count() : 0);

    private void MoveToDamaged(string file)
    {
        if (!File.Exists(file)) return;
        Directory.CreateDirectory(DamagedDir);
        var dest = Path.Combine(DamagedDir, Path.GetFileName(file));
        // If the name is already taken in the damaged folder, a UTC timestamp suffix is added.
        if (File.Exists(dest)) dest = Path.Combine(DamagedDir, $"{Path.GetFileNameWithoutExtension(file)}-{DateTime.UtcNow:yyyyMMddHHmmss}.bin");
        File.Move(file, dest);
    }

    public Task AddPendingAsync(OfflineSaleDto sale, CancellationToken ct = default) =>
        WriteAsync(Path.Combine(PendingDir, $"{sale.Id:N}.bin"), sale, ct);

    public Task RemovePendingAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        foreach (var id in ids)
        {
            var file = Path.Combine(PendingDir, $"{id:N}.bin");
            // Ids with no file are ignored, so repeating a removal after a partial upload does
            // nothing.
            if (File.Exists(file)) File.Delete(file);
        }
        return Task.CompletedTask;
    }

    public async Task<string?> NextNumberAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var crossProcess = await LockBlockAsync(ct);
            try
            {
                // Spent links before the live one are skipped. Writing back only the live link
                // drops them from the file.
                var block = await ReadAsync<Block>(BlockFile, ct);
                // Salta los tramos agotados de la cola.
                while (block is not null && block.Next > block.Last && block.Queued is { } next)
                    block = next;
                // Si también se agotaron los demás, no hay número.
                if (block is null || block.Next > block.Last) return null;
                // The advance is saved before the number is returned. With Prefix "A" and Next 41,
                // the file gets Next 42 and the call yields "A41".
                await WriteAsync(BlockFile, block with { Next = block.Next + 1 }, ct);
                return $"{block.Prefix}{block.Next}";
            }
            finally { if (crossProcess is not null) await crossProcess.DisposeAsync(); }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Lockfile entre PROCESOS para el bloque de números. Sin esto, leer el
    /// contador y escribir el avance se entrelazan y dos ventas salen con el
    /// mismo número. El avance se guarda antes de entregar el número, así que
    /// un corte inesperado a lo sumo pierde un número suelto; nunca lo repite.
    /// </summary>
    private async Task<FileStream?> LockBlockAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, "block.lock");
        // Opening with FileShare.None is the lock itself, and disposing the stream releases it.
        // There are up to 101 tries, 50 ms apart (about 5 s), before the IOException reaches the
        // caller.
        for (var attempt = 0; ; attempt++)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 100) { await Task.Delay(50, ct); }
        }
    }

    public async Task<long> RemainingNumbersAsync(CancellationToken ct = default)
    {
        var block = await ReadAsync<Block>(BlockFile, ct);
        // Sums the whole chain. For example, Next 1998 in 1000..1999 plus a queued 500-number
        // block gives 2 + 500 = 502.
        return block?.Remaining ?? 0;
    }

    /// <summary>Tamaño del último bloque de la cola.</summary>
    public async Task<long> BlockSizeAsync(CancellationToken ct = default)
    {
        var block = await ReadAsync<Block>(BlockFile, ct);
        while (block?.Queued is { } next) block = next;
        // Returns 0 when there is no block file.
        return block?.Size ?? 0;
    }

    /// <summary>Quita los datos recibidos del servidor; las ventas pendientes se conservan.</summary>
    public async Task ClearServerDataAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (File.Exists(SnapshotFile)) File.Delete(SnapshotFile);
            // The delete happens under the lock, so another process in the middle of handing out a
            // number can't write the old block back afterwards.
            var crossProcess = await LockBlockAsync(ct);
            try { if (File.Exists(BlockFile)) File.Delete(BlockFile); }
            finally { if (crossProcess is not null) await crossProcess.DisposeAsync(); }
            if (File.Exists(CashiersFile)) File.Delete(CashiersFile);
        }
        finally { _gate.Release(); }
    }

    public async Task<string?> ForeignOriginAsync(CancellationToken ct = default) =>
        (await ReadAsync<Origin>(OriginFile, ct))?.Name;

    public async Task SetForeignOriginAsync(string? origin, CancellationToken ct = default)
    {
        // Null clears the stored origin.
        if (origin is null) { if (File.Exists(OriginFile)) File.Delete(OriginFile); }
        else await WriteAsync(OriginFile, new Origin(origin), ct);
    }

    /// <summary>
    /// Obtiene (o crea) la clave de cifrado del almacén en SecureStorage.
    /// </summary>
    private async Task<byte[]> KeyAsync()
    {
        // After the first read or creation, the key is cached for the life of this instance.
        if (_key is not null) return _key;
        var stored = await SecureStorage.Default.GetAsync(KeyName);
        if (!string.IsNullOrEmpty(stored)) return _key = Convert.FromBase64String(stored);

        // Sin clave no hay de dónde descifrar: lo que ya estaba en el disco se aparta sin leerlo.
        if (Directory.Exists(PendingDir))
            foreach (var file in Directory.EnumerateFiles(PendingDir, "*.bin").ToList()) MoveToDamaged(file);
        // Server-provided files and the origin are deleted. Audit files stay, and
        // PendingAuditAsync skips them once decryption fails.
        foreach (var file in new[] { SnapshotFile, BlockFile, OriginFile, CashiersFile }.Where(File.Exists))
            File.Delete(file);
        // 32 random bytes make an AES-256 key.
        _key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        await SecureStorage.Default.SetAsync(KeyName, Convert.ToBase64String(_key));
        return _key;
    }

    private async Task WriteAsync<T>(string path, T value, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // Each write gets a new 12-byte nonce, because AES-GCM must never reuse a nonce with the
        // same key.
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(System.Security.Cryptography.AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[System.Security.Cryptography.AesGcm.TagByteSizes.MaxSize];
        var cipher = new byte[plain.Length];
        using (var gcm = new System.Security.Cryptography.AesGcm(await KeyAsync(), tag.Length))
            gcm.Encrypt(nonce, plain, cipher, tag);
        var tmp = path + ".tmp";
        // File layout is nonce (12) | tag (16) | ciphertext, and the ciphertext is as long as the
        // JSON.
        await File.WriteAllBytesAsync(tmp, [.. nonce, .. tag, .. cipher], ct);
        // Writing to .tmp and then moving over the target means readers see either the old file or
        // the complete new one, never a half-written file.
        File.Move(tmp, path, overwrite: true);
    }

    private async Task<T?> ReadAsync<T>(string path, CancellationToken ct) where T : class
    {
        if (!File.Exists(path)) return null;
        try
        {
            var data = await File.ReadAllBytesAsync(path, ct);
            var nonceSize = System.Security.Cryptography.AesGcm.NonceByteSizes.MaxSize;
            var tagSize = System.Security.Cryptography.AesGcm.TagByteSizes.MaxSize;
            // Anything shorter than nonce plus tag (28 bytes) counts as damaged. A 128-byte file
            // holds 100 bytes of JSON.
            if (data.Length < nonceSize + tagSize) return null;
            var plain = new byte[data.Length - nonceSize - tagSize];
            using var gcm = new System.Security.Cryptography.AesGcm(await KeyAsync(), tagSize);
            // A different key or altered bytes fail the tag check and throw
            // CryptographicException.
            gcm.Decrypt(data.AsSpan(0, nonceSize), data.AsSpan(nonceSize + tagSize), data.AsSpan(nonceSize, tagSize), plain);
            return JsonSerializer.Deserialize<T>(plain, Json);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException or ArgumentException)
        {
            return null; // archivo dañado, se omite
        }
    }
}
