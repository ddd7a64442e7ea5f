using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Saves a worksheet while it is being worked on, so that closing the tab, the browser or
/// the machine does not lose it.
///
/// <list type="bullet">
///   <item><description>Saving means writing the whole payload again, never a patch.</description></item>
///   <item><description>It saves on a timer <em>and</em> on demand, and never two saves at once:
///   if one is already in flight the next <see cref="SaveAsync"/> simply waits for it.</description></item>
///   <item><description>Nothing is written until something has been put on the sheet, and the
///   draft is dropped when <see cref="DiscardAsync"/> is called.</description></item>
/// </list>
/// </summary>
public sealed class SheetDraft : IDisposable
{
    private readonly IHeldDocumentClient _held;
    private readonly HeldDocumentKind _kind;
    private readonly Func<Snapshot?> _take;

    private PeriodicTimer? _timer;
    private Task<DraftSave>? _saving;
    private string? _lastPayload;
    private bool _paused;

    private static readonly TimeSpan Every = TimeSpan.FromSeconds(5);

    public SheetDraft(IHeldDocumentClient held, HeldDocumentKind kind, Func<Snapshot?> take)
    {
        _held = held;
        _kind = kind;
        _take = take;
    }

    /// <summary>Id of the saved draft, once there is one.</summary>
    public Guid? Id { get; private set; }

    /// <summary>Raised the first time a draft is written.</summary>
    public event Action<Guid>? Created;

    /// <summary>
    /// Starts saving on a timer. A failed save is retried on the next tick.
    ///
    /// Passing an already-saved sheet is how a draft is resumed — the next save updates it
    /// instead of creating a second copy.
    /// </summary>
    public void Start(Guid? resumedId = null, string? resumedPayload = null)
    {
        // Calling Start without arguments clears any earlier Id, so the next save creates a new
        // draft instead of updating the old one.
        Id = resumedId;
        _lastPayload = resumedPayload;
        _timer ??= new PeriodicTimer(Every);
        // Not awaited; the loop ends once the timer is disposed.
        _ = LoopAsync(_timer);
    }

    private async Task LoopAsync(PeriodicTimer timer)
    {
        try
        {
            while (await timer.WaitForNextTickAsync())
            {
                await SaveAsync();
            }
        }
        catch (ObjectDisposedException)
        {
            // The page went away between ticks — nothing left to save.
        }
    }

    /// <summary>
    /// Writes the sheet now. Does nothing when the sheet has not changed since the last save,
    /// or when nothing has been put on it — re-sending the same payload twenty minutes would
    /// only move its "last saved" time.
    ///
    /// A failure is swallowed and reported as such: a failed background save must never
    /// interrupt the work it is protecting. The next attempt carries the same content.
    /// </summary>
    public async Task<DraftSave> SaveAsync()
    {
        if (_paused)
        {
            return DraftSave.Nothing;
        }

        // One save at a time, and not overlapping a discard either (which pauses first).
        var running = _saving;
        if (running is { IsCompleted: false })
        {
            // Waiting before taking the snapshot means the comparison below sees the payload that
            // the earlier save just wrote.
            await running;
        }

        // Checked again because a pause can arrive while waiting. A null snapshot means nothing is
        // on the sheet yet.
        if (_paused || _take() is not { } snapshot)
        {
            return DraftSave.Nothing;
        }

        // Skipped only once a draft exists, so a resumed payload without an id is still written.
        if (snapshot.Payload == _lastPayload && Id is not null)
        {
            return DraftSave.Saved;
        }

        _saving = SaveCoreAsync(snapshot);
        return await _saving;
    }

    private async Task<DraftSave> SaveCoreAsync(Snapshot s)
    {
        try
        {
            var doc = await _held.SaveHeldDocumentAsync(Id, new SaveHeldDocumentRequest(
                _kind, s.Title, s.Summary, s.Total, s.Lines, s.Payload));

            // Read before Id is overwritten, so Created fires only for the first successful write.
            var becameDraft = Id is null;
            Id = doc.Id;
            // Set only on success, so after a failure the same content is sent again on the next
            // attempt.
            _lastPayload = s.Payload;

            if (becameDraft)
            {
                Created?.Invoke(doc.Id);
            }

            return DraftSave.Saved;
        }
        catch
        {
            // Offline, the server refusing, a name too long — all the same to the operator,
            // who is still looking at the sheet. The next tick tries again.
            return DraftSave.Failed;
        }
    }

    /// <summary>
    /// Stops saving and drops anything already saved — the sheet was sold or cancelled, so the
    /// draft is finished work and must not come back as "resume" the next time the page opens.
    /// </summary>
    public async Task DiscardAsync()
    {
        // Pausing first stops a tick from recreating the draft after the delete. It also lets a
        // save in flight finish, so its Id is known.
        await PauseAsync();

        if (Id is { } id)
        {
            try
            {
                await _held.DeleteHeldDocumentAsync(id);
            }
            catch (ApiException)
            {
                // Either it is already gone or the server is unreachable.
            }
        }

        // Cleared even when the delete failed. After Resume, the next save starts a new draft.
        Id = null;
    }

    /// <summary>
    /// Stops saving without discarding what is already saved, waiting for a save in flight.
    /// </summary>
    public async Task PauseAsync()
    {
        _paused = true;
        if (_saving is { } running)
        {
            await running;
        }
    }

    public void Resume() => _paused = false;

    public void Dispose()
    {
        _paused = true;
        _timer?.Dispose();
    }

    /// <summary>What to put on disk for the sheet as it stands.</summary>
    public sealed record Snapshot(
        string Title,
        string Summary,
        decimal Total,
        int Lines,
        string Payload);
}
