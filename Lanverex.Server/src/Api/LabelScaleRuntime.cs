/*
 * Keeps the server's live link to the label scales and serves as the ILabelScaleGateway other code
 * calls. On host start and on each configuration change, RestartReceiversAsync stops every
 * receiver and starts one per active, non-deleted scale that receives tickets. Each receiver's
 * messages come back through OnMessageAsync, which updates that scale's status and stores tickets
 * in a fresh DI scope. SendAsync and ProbeAsync call the runner directly for each request.
 * Per-scale state, keyed by scale id, is shared by the callbacks, SendAsync and StatusOf, and a
 * one-slot semaphore keeps starts and stops from overlapping.
 */
using System.Collections.Concurrent;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Hardware.Scales;
using LabelScale = Lanverex.Domain.Scales.LabelScale;

namespace Lanverex.Server.Api;

/// <summary>
/// The label scales as the server drives them through <c>Lanverex.ScaleHost</c>
/// (<see cref="ScaleHostRunner"/>): a <c>receive</c> process per active scale that takes tickets,
/// each ticket registered (<see cref="LabelScaleService.RegisterTicketAsync"/>) and then
/// acknowledged so the host drops it; <c>send</c> and <c>probe</c> per call; and the product sync
/// when the catalog or the scales change.
/// </summary>
public sealed class LabelScaleRuntime(ScaleHostRunner runner, IServiceScopeFactory scopes, ILogger<LabelScaleRuntime> logger)
    : ILabelScaleGateway, IHostedService
{
    /// <summary>
    /// Entries are added on first send or receiver start and never removed in this class. Status
    /// and last-send data therefore survive restarts and outlive a scale that stops receiving.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ScaleHostState> states = new();
    /// <summary>
    /// One-slot gate held by StopAsync and by every restart. A restart queued by
    /// ConfigurationChanged cannot start receivers while another pass is stopping them.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cleared in StopAsync before it waits on the gate. A restart that gets the gate afterwards
    /// stops the receivers and returns at the !running check instead of starting new ones.
    /// </summary>
    private bool running;

    /// <summary>Where the scale host is: <c>Lanverex:Scales:HostPath</c>, else beside the server.</summary>
    public static string ResolveHostPath(IConfiguration configuration) =>
        configuration["Lanverex:Scales:HostPath"] is { Length: > 0 } path
            ? Path.GetFullPath(path)
            : Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Lanverex.ScaleHost.exe" : "Lanverex.ScaleHost");

    /// <summary>
    /// Host startup waits for this first restart, including the scale query, to finish.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Must be set before the restart; otherwise its !running check returns with nothing
        // started.
        running = true;
        await RestartReceiversAsync(cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        running = false;
        // Waits out any restart in progress, so receivers it started are disposed as well. The
        // host's token can cancel this wait.
        await gate.WaitAsync(cancellationToken);
        try { StopReceivers(); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Builds one ScaleProductLine per item in the scale's own format and sends the accepted lines
    /// in a single runner call. It reports which product ids were sent and which were rejected,
    /// with the reason for each.
    /// </summary>
    public async Task<LabelScaleSendOutcome> SendAsync(LabelScale scale, IReadOnlyList<LabelScaleItem> items,
        LabelScaleSendOptions options, CancellationToken ct)
    {
        // Only SAT scales get a label barcode, built from the prefix, the PLU digits and the
        // price-or-weight choice. BarcodeFor's error is discarded, so a layout it cannot build
        // reaches the runner as a null barcode, the same as for Dibal.
        var barcode = scale.IsSat ? SatPluFormat.BarcodeFor(options.Prefix, options.PluDigits, options.ValueIsPrice, out _) : null;
        // Each product goes in the scale's own form (DibalPluFormat/SatPluFormat.Normalize); one it can't take is rejected with the reason.
        var lines = new List<ScaleProductLine>();
        // sent and lines grow together, so sent lists exactly the product ids whose lines go to
        // the scale.
        var sent = new List<Guid>();
        var rejected = new List<(Guid, string)>();
        foreach (var i in items)
        {
            // The Dibal format reads the price in hundredths (4200 is 42.00); SAT takes whole pesos.
            var raw = new ScaleProductLine(i.Plu, i.Key, i.Name, scale.IsSat ? i.Price : i.Price * DibalPluFormat.PriceDivisor, i.ByUnit);
            string? error;
            // Normalize returns null and sets error when the scale cannot take the line. The SAT
            // check also depends on PluDigits.
            var line = scale.IsSat ? SatPluFormat.Normalize(raw, options.PluDigits, out error) : DibalPluFormat.Normalize(raw, out error);
            if (line is null) rejected.Add((i.ProductId, error!));
            else { lines.Add(line); sent.Add(i.ProductId); }
        }

        // With nothing acceptable there is no host call and no state update. The outcome is a
        // success with an empty message, no sent ids and every rejection.
        if (lines.Count == 0) return new LabelScaleSendOutcome(true, "", [], rejected);
        // The hotkey table, built from options.Keys, is passed only to SAT scales.
        var reply = await runner.SendAsync(Endpoint(scale), lines, ct, barcode, scale.IsSat ? SatPluFormat.HotkeyTable(options.Keys) : null);
        var state = states.GetOrAdd(scale.Id, _ => new ScaleHostState());
        // The send time and reply message are recorded whether or not the scale accepted the
        // lines, so StatusOf can report them.
        state.LastSendUtc = DateTime.UtcNow;
        state.LastSendMessage = reply.Message;
        // On a failed reply no product counts as sent, but rejections are still reported. For
        // example, three items with one rejected and a failed send give an empty sent list and one
        // rejection.
        return new LabelScaleSendOutcome(reply.Ok, reply.Message, reply.Ok ? sent : [], rejected);
    }

    /// <summary>
    /// Dibal scales are probed by the static runner call using only the IP and send port. SAT
    /// scales go through the SDK probe with the whole endpoint.
    /// </summary>
    public async Task<(bool Read, string? Report)> ProbeAsync(LabelScale scale, CancellationToken ct)
    {
        if (!scale.IsSat) return await ScaleHostRunner.ProbeAsync(scale.Ip, scale.SendPort, ct);
        var reply = await runner.ProbeSdkAsync(Endpoint(scale), ct);
        return (reply.Ok, reply.Message);
    }

    /// <summary>
    /// Uses the same BarcodeFor as SendAsync, so the description matches what a send would use. A
    /// failure without error text gets a fixed message.
    /// </summary>
    public (bool Written, string Report) DescribeLabels(int prefix, int pluDigits, bool valueIsPrice) =>
        SatPluFormat.BarcodeFor(prefix, pluDigits, valueIsPrice, out var error) is { } barcode
            ? (true, barcode.Description)
            : (false, error ?? "El formato de las etiquetas no es válido.");

    /// <summary>
    /// An unknown scale id reports the defaults of a fresh state (stopped, no times) without being
    /// added to the dictionary.
    /// </summary>
    public LabelScaleLiveStatus StatusOf(Guid scaleId)
    {
        var s = states.GetValueOrDefault(scaleId) ?? new ScaleHostState();
        // Reception counts as live only for the "escuchando" and "recibiendo" values the host
        // reports.
        return new LabelScaleLiveStatus(s.Reception is "escuchando" or "recibiendo", s.Reception, s.Message, s.LastContactUtc,
            s.LastTicketUtc, s.LastSendUtc, s.LastSendMessage);
    }

    /// <summary>
    /// Ignored before start and after stop. Otherwise the restart runs in the background with no
    /// cancellation, and the caller does not wait for it.
    /// </summary>
    public void ConfigurationChanged()
    {
        if (running)
        {
            _ = Task.Run(() => RestartReceiversAsync(CancellationToken.None));
        }
    }

    /// <summary>Sends to every active scale the prices that changed since its last send.</summary>
    public void RequestSync() => _ = Task.Run(async () =>
    {
        try
        {
            // This runs outside any request, so it creates its own scope to resolve the scoped
            // LabelScaleService.
            using var scope = scopes.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<LabelScaleService>();
            // Scales are synced one after another. An exception on one ends the loop, so later
            // scales are skipped until the next request.
            foreach (var scale in await service.GetScalesAsync())
            {
                await service.SyncProductsAsync(scale.Id, false);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "No se pudieron enviar los precios a las balanzas.");
        }
    });

    private async Task RestartReceiversAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // Everything is stopped first. A scale that was deactivated, deleted or no longer
            // receives loses its receiver, and the remaining ones are started fresh.
            StopReceivers();
            // If the host executable is absent or the service is stopping, the pass ends with
            // every receiver stopped.
            if (!running || !runner.HostAvailable)
            {
                return;
            }

            using var scope = scopes.CreateScope();
            var data = scope.ServiceProvider.GetRequiredService<IDataStore>();
            // Only scales that are not deleted, are active and are set to receive tickets get a
            // receiver.
            var scales = await data.ListAsync(data.Query<LabelScale>()
                .Where(s => s.DeletedUtc == null && s.IsActive && s.ReceiveTickets), ct);
            foreach (var scale in scales)
            {
                // The existing state is reused, so its send and ticket history carries across
                // restarts.
                var state = states.GetOrAdd(scale.Id, _ => new ScaleHostState());
                // The callback captures this scale's id and state object, so each message is
                // attributed to the right scale.
                state.Receiver = runner.StartReceiver(Endpoint(scale), message => OnMessageAsync(scale.Id, state, message));
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private void StopReceivers()
    {
        // States without a receiver are marked stopped too, and that is what StatusOf reports for
        // them.
        foreach (var state in states.Values)
        {
            state.Receiver?.Dispose();
            state.Receiver = null;
            state.Reception = "detenida";
        }
    }

    private async Task OnMessageAsync(Guid scaleId, ScaleHostState state, ScaleHostMessage message)
    {
        switch (message.Kind)
        {
            case ScaleHostMessage.Status:
                // Null fields in a status message keep the previous reception state and last
                // contact, but a null message text clears the message.
                state.Reception = message.State ?? state.Reception;
                state.Message = message.Message ?? "";
                state.LastContactUtc = message.LastContact ?? state.LastContactUtc;
                break;
            case ScaleHostMessage.Log:
                // Host errors are logged as warnings; every other level drops to debug.
                logger.Log(message.Level == "error" ? LogLevel.Warning : LogLevel.Debug, "Balanza {Scale}: {Message}", scaleId, message.Message);
                break;
            // A ticket is taken only if it carries data and the scale still has a receiver to
            // acknowledge on. Otherwise it is neither stored nor acknowledged.
            case ScaleHostMessage.Ticket when message.TicketData is { } t && state.Receiver is { } receiver:
                try
                {
                    using var scope = scopes.CreateScope();
                    // Item amounts are cast to decimal to fit the IncomingScaleTicket item tuple.
                    var ticket = new IncomingScaleTicket(t.Number, t.SaleTime, t.Total,
                        [.. t.Items.Select(i => (i.Plu, i.WeightKg, i.UnitPrice, (decimal)i.Amount))], t.Raw, t.Warnings, t.Complete);
                    // Only a ticket stored (or already stored) is acknowledged; the host keeps the rest and sends them again.
                    if (await scope.ServiceProvider.GetRequiredService<LabelScaleService>().RegisterTicketAsync(scaleId, ticket))
                    {
                        // The message's key wins; the ticket's own key is used when the message
                        // has none.
                        await receiver.AckAsync(message.Key ?? t.Key, CancellationToken.None);
                    }

                    // Set after the register call whether or not it stored the ticket. An
                    // exception skips it.
                    state.LastTicketUtc = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    // No acknowledgement on failure, so the host keeps the ticket for another try.
                    logger.LogWarning(ex, "No se pudo registrar el tiquete {Number} de la balanza {Scale}", t.Number, scaleId);
                }

                break;
        }
    }

    /// <summary>
    /// A missing PC IP is sent as an empty string.
    /// </summary>
    private static LabelScaleEndpoint Endpoint(LabelScale s) =>
        new(s.Id, s.Ip, s.SendPort, s.ReceivePort, s.PcIp ?? "", s.Model, s.Brand);

    /// <summary>
    /// Mutable per-scale status, written by receiver callbacks and SendAsync and read by StatusOf.
    /// </summary>
    private sealed class ScaleHostState
    {
        /// <summary>
        /// Null while no receiver runs for the scale.
        /// </summary>
        public ScaleReceiverProcess? Receiver { get; set; }
        public string Reception { get; set; } = "detenida";
        public string Message { get; set; } = "";
        public DateTime? LastContactUtc { get; set; }
        public DateTime? LastTicketUtc { get; set; }
        public DateTime? LastSendUtc { get; set; }
        public string? LastSendMessage { get; set; }
    }
}
