using System.Security.Cryptography;
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Lanverex.UI.Theming;

namespace Lanverex.UI.Pos;

/// <summary>
/// Keeps the sales made while the server is unreachable on this computer and uploads
/// them when it returns. A sale rejected by the server rests under <see cref="Rejected"/>
/// until it is retried or leaves the queue.
/// </summary>
public sealed class OfflineSync
{
    // Below this many numbers left, a new block is asked for with the snapshot.
    public const int LowNumbers = 350;

    private static readonly TimeSpan SnapshotEvery = TimeSpan.FromMinutes(20);
    public static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SnapshotRetry = TimeSpan.FromMinutes(1);
    private DateTime _lastSnapshotUtc = DateTime.MinValue;
    private readonly Dictionary<Guid, OfflineRejectionDto> _held = new();
    private DateTime _retrySnapshotUtc = DateTime.MinValue;

    private readonly IOfflineStore _store;
    private readonly IOfflineClient _client;
    private readonly ISystemClient _system;
    private readonly ServerConnection _connection;
    private readonly IPosClient _pos;
    private readonly IUiPreferenceStore _prefs;
    private readonly ClientSession _session;

    private const string RegisterKey = "pos.register";

    public OfflineSync(IOfflineStore store, IOfflineClient client, ISystemClient system,
        ServerConnection connection, IPosClient pos, IUiPreferenceStore prefs, ClientSession session)
    {
        _store = store;
        _client = client;
        _system = system;
        _connection = connection;
        _pos = pos;
        _prefs = prefs;
        _session = session;
    }

    public bool Supported => _store.Supported;
    public bool ServerReachable { get; private set; } = true;
    public int Pending { get; private set; }
    public string? ForeignOrigin { get; private set; }
    /// <summary>Rejections still standing after the last upload; gone once their sale leaves the queue.</summary>
    public IReadOnlyList<OfflineRejectionDto> Rejected => _held.Values.ToList();
    /// <summary>Sales the server reported as held back.</summary>
    public int HeldOnServer { get; private set; }
    public int Damaged { get; private set; }

    public event Action? Changed;

    /// <summary>The register to take the snapshot for: the one given, the one stored, or the server's first.</summary>
    private async Task<Guid?> SnapshotRegisterAsync(Guid? current, CancellationToken ct)
    {
        // Preference order: the given register, then the snapshot's, then the saved preference,
        // then the server's first.
        if (current is { } given) return given;

        if (await _store.LoadSnapshotAsync(ct) is { RegisterId: { } stored }) return stored;

        if (await _prefs.GetAsync(RegisterKey) is { } raw && Guid.TryParse(raw, out var id)) return id;

        try
        {
            var context = await _pos.GetContextAsync(null, ct);
            return context.Registers.FirstOrDefault()?.Id;
        }
        catch (ApiException)
        {
            // Failure to reach the server yields no register rather than an exception.
            return null;
        }
    }

    public string? SnapshotError { get; private set; }

    /// <summary>Downloads the catalogue and the consecutive numbers this register is allowed.</summary>
    public async Task RefreshSnapshotAsync(Guid registerId, CancellationToken ct = default)
    {
        if (!_store.Supported) return;
        try
        {
            // Asks for more only when the device is close to running out of
            // numbers, so a day's sales do not download a block of them each.
            var low = await _store.RemainingNumbersAsync(ct) < Math.Max(LowNumbers, await _store.BlockSizeAsync(ct) / 3);
            var snapshot = await _client.GetOfflineSnapshotAsync(registerId, low, ct);
            await _store.SaveSnapshotAsync(snapshot, ct);
            // This is set only when the snapshot was saved.
            _lastSnapshotUtc = DateTime.UtcNow;
            SnapshotError = null;
        }
        catch (ApiException exception)
        {
            // Failures are kept for display instead of thrown; other exception types still
            // propagate.
            SnapshotError = exception.Message;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or InvalidOperationException)
        {
            SnapshotError = "No se pudo guardar el catálogo en este equipo: " + exception.Message;
        }
    }

    /// <summary>
    /// Takes the copy for the till's register once the last one is <see cref="SnapshotEvery"/> old, and
    /// <see cref="SnapshotRetry"/> after a try that failed.
    /// </summary>
    public async Task RefreshSnapshotWhenDueAsync(Guid? registerId, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        if (!_store.Supported || SellingOffline || now - _lastSnapshotUtc < SnapshotEvery || now < _retrySnapshotUtc) return;
        if (await SnapshotRegisterAsync(registerId, ct) is { } id) await RefreshSnapshotAsync(id, ct);
        if (SnapshotError is not null) _retrySnapshotUtc = now + SnapshotRetry;
        Changed?.Invoke();
    }

    /// <summary>Sends the pending sales. Returns how many were accepted.</summary>
    public async Task<int> UploadAsync(CancellationToken ct = default)
    {
        // Keep the sales made on the other server, named after it.
        if ((ForeignOrigin = await _store.ForeignOriginAsync(ct)) is not null) return 0;

        await UploadAuditAsync(ct);

        var pending = await _store.PendingAsync(ct);
        var ids = pending.Select(s => s.Id).ToHashSet();

        // A retry or an edit takes a sale out of the queue for good: its
        // rejection is no longer standing.
        foreach (var id in _held.Keys.Where(id => !ids.Contains(id)).ToList()) _held.Remove(id);

        var uploaded = 0;
        HeldOnServer = 0;
        // Sales already standing as rejected are not sent again: they fail the same
        // and are kept back until a retry or an edit clears them out of the queue.
        foreach (var chunk in pending.Where(sale => !_held.ContainsKey(sale.Id)).OrderBy(s => s.IssuedUtc).Chunk(UploadBatch))
        {
            OfflineUploadResult result;
            try
            {
                result = await _client.UploadOfflineSalesAsync(new OfflineUploadRequest(chunk), ct);
            }
            catch (ApiException)
            {
                // The remaining chunks stay pending. Chunks already answered have been removed,
                // and the ordering by IssuedUtc means the oldest sales go first.
                break;
            }

            await _store.RemovePendingAsync(StoredIds(chunk, result), ct);
            uploaded += result.Accepted.Count;
            HeldOnServer += result.Rejected.Count(r => r.Held);

            // Transient and server-held rejections are not kept back, so those sales are offered
            // again next time.
            foreach (var rejection in result.Rejected.Where(r => !r.Transient && !r.Held))
                foreach (var sale in chunk.Where(s => rejection.SaleId is { } id ? s.Id == id : s.Number == rejection.Number))
                    _held[sale.Id] = rejection;
        }

        Pending = await _store.PendingCountAsync(ct);
        Damaged = await _store.DamagedCountAsync(ct);
        Changed?.Invoke();
        return uploaded;
    }

    /// <summary>
    /// The sales the server confirmed as stored. When the server names them, those ids;
    /// otherwise the sales whose number it accepted or already had, leaving out numbers
    /// shared by more than one sale of the chunk, since the answer cannot tell them apart.
    /// </summary>
    private static List<Guid> StoredIds(IReadOnlyCollection<OfflineSaleDto> chunk, OfflineUploadResult result)
    {
        // When the server lists stored ids, only sales of this chunk with those ids are removed.
        if (result.Stored is { } stored)
            return chunk.Where(s => stored.Contains(s.Id)).Select(s => s.Id).ToList();

        var done = result.Accepted.Concat(result.Duplicates).ToHashSet();
        // Two sales of the chunk both numbered 42 are left pending even if 42 was accepted, and
        // are sent again on the next upload.
        return chunk
            .GroupBy(s => s.Number)
            .Where(g => g.Count() == 1 && done.Contains(g.Key))
            .Select(g => g.Single().Id)
            .ToList();
    }

    /// <summary>Most sales sent per call, to keep requests modest.</summary>
    public const int UploadBatch = 10;

    /// <summary>Records something done while selling offline, to be uploaded later.</summary>
    public async Task RecordAuditAsync(Guid registerId, Guid? userId, string user, string action,
        IReadOnlyList<OfflineSaleLineDto> lines, CancellationToken ct = default)
    {
        // An event with no lines is not recorded.
        if (lines.Count == 0) return;
        // Each line is rounded to two decimals and discounts are ignored, so 3 × 0.333 counts as
        // 1.00.
        var value = lines.Sum(l => Math.Round(l.Quantity * l.UnitPrice, 2));
        try
        {
            await _store.AddAuditAsync(new OfflineAuditEventDto(
                Guid.NewGuid(), registerId, DateTime.UtcNow, userId, user, action, lines, value), ct);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Best effort: an untracked event never blocks the sale itself.
        }
    }

    private async Task UploadAuditAsync(CancellationToken ct)
    {
        var pending = await _store.PendingAuditAsync(ct);
        foreach (var chunk in pending.Chunk(200))
        {
            try
            {
                var result = await _client.UploadOfflineAuditAsync(new OfflineAuditUploadRequest(chunk), ct);
                await _store.RemoveAuditAsync(result.Stored, ct);
            }
            catch (ApiException)
            {
                // Audit failures end only the audit upload; the sales upload still runs.
                return;
            }
        }
    }

    /// <summary>Forgets the standing rejections and sends the pending sales again.</summary>
    public async Task<int> RetryRejectedAsync(CancellationToken ct = default)
    {
        // Previously rejected sales are sent again along with the rest.
        _held.Clear();
        return await UploadAsync(ct);
    }

    /// <summary>Brings the sales made against another server in.</summary>
    public async Task<OfflineUploadResult> ImportAsync(Guid registerId, CancellationToken ct = default)
    {
        var origin = await _store.ForeignOriginAsync(ct) ?? "otro servidor";
        var pending = await _store.PendingAsync(ct);
        var accepted = new List<string>();
        var duplicates = new List<string>();
        var rejected = new List<OfflineRejectionDto>();

        // In date order.
        foreach (var chunk in pending.OrderBy(s => s.IssuedUtc).Chunk(UploadBatch))
        {
            // An ApiException here is not caught. Chunks sent before it are already removed from
            // the queue.
            var result = await _client.ImportOfflineSalesAsync(
                new OfflineImportRequest(registerId, origin, chunk), ct);

            await _store.RemovePendingAsync(StoredIds(chunk, result), ct);
            accepted.AddRange(result.Accepted);
            duplicates.AddRange(result.Duplicates);
            rejected.AddRange(result.Rejected);
        }

        Pending = await _store.PendingCountAsync(ct);
        // The origin is cleared only once the queue is empty, so uploads stay blocked while any
        // imported sale remains.
        if (Pending == 0) await _store.SetForeignOriginAsync(null, ct);
        ForeignOrigin = await _store.ForeignOriginAsync(ct);
        Changed?.Invoke();
        // The import result carries no stored ids.
        return new OfflineUploadResult(accepted, duplicates, rejected, null, null);
    }

    // -------------------------------------------------- selling offline

    /// <summary>A copy of the catalogue to sell from is on this computer.</summary>
    public async Task<bool> CanSellOfflineAsync(CancellationToken ct = default)
        => _store.Supported && await _store.LoadSnapshotAsync(ct) is not null;

    /// <summary>True while the register sells from the copy on this device.</summary>
    public bool SellingOffline { get; private set; }

    /// <summary>
    /// Switches the register into offline selling when a copy of the catalogue is on this computer.
    /// </summary>
    public async Task<bool> StartSellingOfflineAsync(CancellationToken ct = default)
    {
        if (!await CanSellOfflineAsync(ct)) return false;
        // Changed fires only on an actual switch.
        if (!SellingOffline) { SellingOffline = true; Changed?.Invoke(); }
        return true;
    }

    public void StopSellingOffline()
    {
        var was = SellingOffline;
        SellingOffline = false;
        // Only an offline session is signed out; a server session stays.
        if (_session.IsOffline) _session.SignOut();
        if (was) Changed?.Invoke();
    }

    /// <summary>
    /// Remembers who signed in well enough to be able to sign in again without the
    /// server: the hash of the PIN is stored with the name and what that person was allowed.
    /// </summary>
    public async Task RememberCashierAsync(SessionDto session, string pin, CancellationToken ct = default)
    {
        // An empty PIN leaves any earlier entry for this user untouched.
        if (!_store.Supported || string.IsNullOrEmpty(pin)) return;
        try
        {
            // Any earlier entry for this user is dropped first. Someone without sales.create is
            // therefore removed and can no longer unlock offline.
            var kept = (await _store.LoadCashiersAsync(ct)).Where(c => c.UserId != session.UserId).ToList();
            if (session.Permissions.Contains("sales.create"))
            {
                // A fresh 16-byte salt per save gives the same PIN a different hash each time.
                var salt = RandomNumberGenerator.GetBytes(16);
                var hash = await Task.Run(() => Derive(pin, salt, PinIterations), ct);
                kept.Add(new OfflineCashierDto(session.UserId, session.DisplayName,
                    Convert.ToBase64String(salt), Convert.ToBase64String(hash), PinIterations, DateTime.UtcNow,
                    session.InactivityMinutes, session.Role, session.Permissions, session.MaxDiscountPercent));
            }
            await _store.SaveCashiersAsync(kept, ct);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // The sale was made; what is lost is only the offer to keep this device signed in.
        }
    }

    public const int PinIterations = 210000;

    public async Task<IReadOnlyList<OfflineCashierDto>> CashiersAsync(CancellationToken ct = default)
    {
        if (!_store.Supported) return [];
        // Entries saved more than 30 days ago are hidden, so UnlockAsync treats them as unknown
        // users.
        var since = DateTime.UtcNow.AddDays(-30);
        return (await _store.LoadCashiersAsync(ct))
            .Where(c => c.SavedUtc >= since)
            .OrderBy(c => c.Name)
            .ToList();
    }

    private readonly Dictionary<Guid, (int Tries, DateTime Until)> _attempts = new();

    /// <summary>How long a register works alone before it must come back to the server.</summary>
    public static readonly TimeSpan OfflineSessionLength = TimeSpan.FromHours(12);

    /// <summary>
    /// Opens an offline session with the PIN of a cashier this device knows.
    /// Returns the reason it could not, or null when it did.
    /// </summary>
    public async Task<string?> UnlockAsync(Guid userId, string pin, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // An unknown user gets the default tuple, so the first miss counts as 1. An expired wait
        // does not reset the count, so the next miss waits longer. Only a correct PIN clears it.
        if (_attempts.TryGetValue(userId, out var tries) && tries.Until > now)
            return $"Demasiados intentos. Espere {Math.Ceiling((tries.Until - now).TotalSeconds):0} segundos.";

        var cashiers = await CashiersAsync(ct);
        var cashier = cashiers.FirstOrDefault(c => c.UserId == userId);
        if (cashier is null)
            return "Este usuario no puede vender sin conexión en este equipo: debe entrar una vez con el servidor.";

        // PBKDF2 takes a moment on purpose; it stays off the screen thread.
        var verified = await Task.Run(() => Verify(cashier, pin), ct);
        if (!verified)
        {
            var count = tries.Tries + 1;
            // The first few are not punished.
            var wait = count < FreeAttempts ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Min(900, 30 * Math.Pow(2, count - FreeAttempts)));
            _attempts[userId] = (count, now + wait);
            return wait > TimeSpan.Zero ? $"PIN incorrecto. Espere {wait.TotalSeconds:0} segundos para intentar de nuevo." : "PIN incorrecto.";
        }

        _attempts.Remove(userId);

        // An entry stored without permissions may only sell.
        var permissions = cashier.Permissions ?? ["sales.create"];
        _session.SignInOffline(new SessionDto(
            "", now + OfflineSessionLength, cashier.UserId, cashier.Name,
            cashier.Role, permissions, cashier.InactivityMinutes, cashier.MaxDiscountPercent,
            null, false, CountryFormat.Current));
        await StartSellingOfflineAsync(ct);
        return null;
    }

    private static bool Verify(OfflineCashierDto cashier, string pin)
    {
        try
        {
            var expected = Convert.FromBase64String(cashier.Hash);
            var derived = Derive(pin, Convert.FromBase64String(cashier.Salt), cashier.Iterations);
            // The comparison takes the same time however many leading bytes match.
            return CryptographicOperations.FixedTimeEquals(derived, expected);
        }
        catch (FormatException)
        {
            // A hash or salt that is not valid base64 counts as a wrong PIN and adds to the wait.
            return false;
        }
    }

    private static byte[] Derive(string pin, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(pin, salt, Math.Max(10_000, iterations), HashAlgorithmName.SHA256, 32);

    /// <summary>Wrong PINs allowed before a wait is imposed.</summary>
    public const int FreeAttempts = 5;

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (!_store.Supported) return;
        Pending = (await _store.PendingAsync(ct)).Count;
        ForeignOrigin = await _store.ForeignOriginAsync(ct);
        Damaged = await _store.DamagedCountAsync(ct);
    }

    /// <summary>Stores a sale made with the server gone and counts it as pending.</summary>
    public async Task<OfflineSaleDto> SaveSaleAsync(Guid registerId, string cashier,
        IReadOnlyList<OfflineSaleLineDto> lines, IReadOnlyList<OfflinePaymentDto> payments, CancellationToken ct = default,
        Guid? cashierId = null, Guid? warehouseId = null, Guid? operationKey = null, Guid? draftId = null,
        decimal? total = null)
    {
        // A null means the reserved block is used up; the sale is then neither stored nor
        // numbered.
        var number = await _store.NextNumberAsync(ct)
            ?? throw new InvalidOperationException("Se acabaron los consecutivos reservados para vender sin conexión. Espere a que vuelva el servidor.");

        // A given total is used as is. Otherwise it is rounded to whole units away from zero, so
        // 1,234.5 becomes 1,235.
        var sold = total ?? Math.Round(lines.Sum(l => l.Quantity * l.UnitPrice - l.Discount), 0, MidpointRounding.AwayFromZero);
        var sale = new OfflineSaleDto(
            Guid.CreateVersion7(), registerId, number, DateTime.UtcNow, cashier, lines, payments, sold,
            cashierId, warehouseId, operationKey, draftId);
        await _store.AddPendingAsync(sale, ct);
        // The count is bumped in memory rather than read back from the store.
        Pending++;
        Changed?.Invoke();
        return sale;
    }
}
