/*
 * Shows a customer-facing screen for one register in one of three modes: idle with rotating ads
 * and messages, the sale in progress as a ticket with totals, or a payment confirmation with the
 * change. After the first render, a background loop loads the ad playlist, then polls the
 * register's display snapshot once a second. Each pass diffs the snapshot to mark removed lines,
 * advances the message and ad counters, reloads the playlist now and then, and asks for a
 * re-render. BuildRenderTree reads these shared fields and derives Mode from _state and _removed
 * on every access. Videos are started through a JS module after render, once per media key.
 * Disposal cancels the loop and releases the module.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Layout;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Pos;

/// <summary>
/// Visor para el cliente. Muestra la venta en curso: cada producto al
/// escanearlo, el descuento, el total y, al terminar, el mensaje de agradecimiento
/// y el cambio.
///
/// Se abre en una ventana aparte; no usa el menu principal ni nada de la caja.
/// Obtiene sus datos sondeando la caja una vez por segundo.
/// </summary>
[Route("/visor")]
[Layout(typeof(DisplayLayout))]
public class Visor : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Read from the "caja" query value. When null, the loop never asks for a display snapshot, and
    /// the idle view adds a preview hint.
    /// </summary>
    [SupplyParameterFromQuery(Name = "caja")]
    public Guid? RegisterId { get; set; }

    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private BrandState Brand { get; set; } = null!;
    [Inject] private IDisplayAdsClient Ads { get; set; } = null!;
    [Inject] private IPosExtrasClient Extras { get; set; } = null!;

    /// <summary>
    /// In this component it is used only to format the clock text.
    /// </summary>
    private static CultureInfo Culture => CountryFormat.Culture;

    /// <summary>
    /// Cuanto tiempo pantallea la confirmacion de cobro y el cambio al cliente
    /// antes de volver a modo reposo.
    /// </summary>
    private const int DoneSeconds = 25;

    /// <summary>
    /// Cuanto puede durar un video como maximo antes de pasar al siguiente contenido.
    /// </summary>
    private const int VideoCapSeconds = 600;

    /// <summary>
    /// Last display snapshot received. It is null until the first successful poll and is replaced
    /// whole on each poll; a failed poll keeps the previous one.
    /// </summary>
    private CustomerDisplayDto? _state;
    /// <summary>
    /// Last playlist loaded. A failed reload keeps it.
    /// </summary>
    private DisplayPlaylistDto? _playlist;
    /// <summary>
    /// Position in the playlist ads. Readers always take it modulo Ads.Count, and a changed
    /// playlist resets it to 0.
    /// </summary>
    private int _adIndex;
    /// <summary>
    /// Bumped on every ad change and playlist change. It is part of the media key, so an ad shown
    /// again gets a fresh element.
    /// </summary>
    private int _adCycle;
    /// <summary>
    /// UTC moment the current ad began. The loop compares it with the image duration or the video
    /// cap.
    /// </summary>
    private DateTime _adStarted = DateTime.UtcNow;
    /// <summary>
    /// Advanced every 8 loop passes and read modulo Messages.Count.
    /// </summary>
    private int _messageIndex;
    /// <summary>
    /// Counts loop passes, not exact seconds, because each pass also waits for the poll. Message
    /// rotation and playlist reloads are keyed to it.
    /// </summary>
    private int _ticks;
    /// <summary>
    /// Local time refreshed once per pass, so the clock changes only when the loop renders.
    /// </summary>
    private DateTime _now = DateTime.Now;
    /// <summary>
    /// Cancelled on disposal to end the polling loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Cuanto tiempo permanece marcado como quitado un artículo retirado en caja.
    /// </summary>
    private const int RemovedSeconds = 4;

    /// <summary>
    /// Articulos retirados por el cajero que se muestran marcados como quitados
    /// durante un breve momento antes de desaparecer del ticket.
    /// </summary>
    private readonly List<RemovedLine> _removed = new();

    /// <summary>
    /// Copy of a line that vanished from the snapshot, its index in the previous list, and when
    /// that was noticed. The index decides where the row is reinserted, and the time decides when
    /// it expires.
    /// </summary>
    private sealed record RemovedLine(DisplayLineDto Line, int Index, DateTime AtUtc);

    /// <summary>
    /// One ticket row. Key goes to SetKey to keep element identity across renders; IsNew marks the
    /// highlighted line, and Removed marks a reinserted line.
    /// </summary>
    private sealed record Row(DisplayLineDto Line, string Key, bool IsNew, bool Removed);

    /// <summary>
    /// Recuerda que articulos retiro el cajero, para mostrarlos marcados como
    /// quitados durante RemovedSeconds. Se llama en cada sondeo.
    /// </summary>
    private void TrackRemoved(CustomerDisplayDto? before, CustomerDisplayDto? now)
    {
        // Expires marks before anything else, so they drop out even on polls with no new removals.
        // A mark noted at 10:00:00 is gone on the first poll at or after 10:00:04.
        _removed.RemoveAll(r => (DateTime.UtcNow - r.AtUtc).TotalSeconds >= RemovedSeconds);

        // With no snapshot, or a paid sale (change present), no removal marks are kept.
        if (now is null || now.Change is not null)
        {
            _removed.Clear();
            return;
        }

        // A diff needs an earlier unpaid snapshot. If the same instance is passed twice, there is
        // nothing to compare.
        if (before is null || before.Change is not null || ReferenceEquals(before, now))
        {
            return;
        }

        // Lines without a LineId cannot be matched between snapshots, so they take no part in the
        // diff.
        var current = now.Lines.Where(l => l.LineId is not null).Select(l => l.LineId!.Value).ToHashSet();
        // Drops marks whose line is back in the sale under the same id, and marks without an id.
        _removed.RemoveAll(r => r.Line.LineId is null || current.Contains(r.Line.LineId.Value));

        // Each id present before and missing now is recorded with its old index. The All check
        // keeps an id that is still marked from being added twice.
        for (var i = 0; i < before.Lines.Count; i++)
        {
            var line = before.Lines[i];
            if (line.LineId is not { } id || current.Contains(id))
            {
                continue;
            }

            if (_removed.All(r => r.Line.LineId != id))
            {
                _removed.Add(new RemovedLine(line, i, DateTime.UtcNow));
            }
        }
    }

    /// <summary>
    /// Cancels before disposing, so the loop's wait ends with OperationCanceledException and the
    /// loop returns. A disconnected JS runtime is ignored while releasing the module.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _cts.Dispose();
        if (_module is not null)
        {
            try { await _module.DisposeAsync(); } catch (JSDisconnectedException) { }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The loop starts only after the first render and is not awaited. It handles API, HTTP and
        // cancellation errors itself.
        if (firstRender) _ = PollAsync(_cts.Token);
        // AdMedia sets _videoKey while rendering a video, so each key is started once. Example:
        // after "Idle-<id>-3" has started, NextAd bumps the cycle to 4, and the new key triggers
        // another start.
        if (_videoKey is null || _videoKey == _startedVideoKey) return;
        _startedVideoKey = _videoKey;
        try
        {
            // Imported on the first video only and reused afterwards.
            _module ??= await Js.InvokeAsync<IJSObjectReference>("import", "./_content/Lanverex.UI/lanverex.js");
            // Passes the element captured in AdMedia.
            await _module.InvokeVoidAsync("playMuted", _video);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException) { }
    }

    /// <summary>
    /// Fetches the playlist and compares the ads' id plus version strings in order. On the first
    /// load, or on any difference, rotation restarts at the first ad with a new cycle. Example: if
    /// B goes from version 1 to 2 in [A1, B1], the lists differ and index 0 is shown again. An
    /// unchanged list keeps the current position.
    /// </summary>
    private async Task LoadPlaylistAsync(CancellationToken ct)
    {
        try
        {
            var next = await Ads.GetDisplayPlaylistAsync(RegisterId, ct);
            if (_playlist is null || !next.Ads.Select(a => a.Id.ToString() + a.Version)
                .SequenceEqual(_playlist.Ads.Select(a => a.Id.ToString() + a.Version)))
            {
                _adIndex = 0;
                _adCycle++;
                _adStarted = DateTime.UtcNow;
            }
            _playlist = next;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException) { }
    }

    /// <summary>
    /// Runs until cancelled. It loads the playlist first, then on each one-second tick polls the
    /// snapshot, updates counters, advances an expired ad and renders.
    /// </summary>
    private async Task PollAsync(CancellationToken ct)
    {
        await LoadPlaylistAsync(ct);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (!ct.IsCancellationRequested)
        {
            if (RegisterId is { } id)
            {
                try
                {
                    // TrackRemoved must see the old _state before it is replaced, because it diffs
                    // old against new.
                    var next = await Extras.GetCustomerDisplayAsync(id, ct);
                    TrackRemoved(_state, next);
                    _state = next;
                }
                catch (Exception ex) when (ex is ApiException or HttpRequestException) { }
            }
            _ticks++;
            _now = DateTime.Now;
            // With one-second ticks, the message changes about every 8 seconds and the playlist
            // reloads about every minute.
            if (_ticks % 8 == 0) _messageIndex++;
            if (_ticks % 60 == 0) await LoadPlaylistAsync(ct);
            var current = CurrentAd;
            if (current is not null)
            {
                // An image advances once DurationSeconds have passed. Example: a 10-second image
                // is replaced on the first tick at 10 seconds or more. A video normally advances
                // through its onended or onerror handler; this check ends it after 600 seconds
                // otherwise.
                var seen = (DateTime.UtcNow - _adStarted).TotalSeconds;
                if (current.Kind == DisplayAdKind.Image
                    ? seen >= current.DurationSeconds
                    : seen >= VideoCapSeconds)
                    NextAd();
            }
            // After the awaits, the loop may not be on the renderer's context, so the render
            // request goes through InvokeAsync.
            await InvokeAsync(StateHasChanged);
            // Cancellation ends the loop quietly.
            try { await timer.WaitForNextTickAsync(ct); } catch (OperationCanceledException) { return; }
        }
    }

    private enum VisorMode { Idle, Sale, Done }

    /// <summary>
    /// Done while the snapshot has change and UpdatedUtc is less than DoneSeconds old. Example:
    /// updated 10 s ago gives Done; at 25 s or more, the unpaid checks fail too and the screen goes
    /// Idle. Sale needs an unpaid snapshot with lines, or with removal marks still pending, so a
    /// last removed line can still show "Quitado". Otherwise Idle, including when _state is null.
    /// </summary>
    private VisorMode Mode
    {
        get
        {
            if (_state is { Change: not null } s && DateTime.UtcNow - s.UpdatedUtc < TimeSpan.FromSeconds(DoneSeconds))
                return VisorMode.Done;
            if (_state is { Change: null, Lines: { Count: > 0 } })
                return VisorMode.Sale;
            if (_state is { Change: null } && _removed.Count > 0)
                return VisorMode.Sale;
            return VisorMode.Idle;
        }
    }

    /// <summary>
    /// Keys rows by LineId, or by "l" plus index when there is none. The highlighted row also gets
    /// "-n" plus its quantity, so a quantity change there creates a new element. Removed lines go
    /// back in at their old index in ascending order, clamped to the end. Example: [A,B,C] becomes
    /// [A,C], and B is shown again at index 1.
    /// </summary>
    private IEnumerable<Row> Rows(CustomerDisplayDto s)
    {
        var rows = s.Lines.Select((l, i) => new Row(l, (l.LineId?.ToString() ?? $"l{i}") + (i == s.Highlight ? $"-n{l.Quantity}" : ""), i == s.Highlight, false)).ToList();
        foreach (var removed in _removed.OrderBy(r => r.Index))
        {
            rows.Insert(Math.Min(removed.Index, rows.Count), new Row(removed.Line, "x" + removed.Line.LineId, false, true));
        }
        return rows;
    }

    /// <summary>
    /// CSS class for the root element, taken from the current mode.
    /// </summary>
    private string ModeClass => Mode switch
    {
        VisorMode.Sale => "is-sale",
        VisorMode.Done => "is-done",
        _ => "is-idle",
    };

    /// <summary>
    /// Uses the brand's product name when the playlist is missing or its business name is blank.
    /// </summary>
    private string BusinessName =>
        string.IsNullOrWhiteSpace(_playlist?.BusinessName)
            ? Brand.ProductName
            : _playlist.BusinessName!;

    /// <summary>
    /// La FOTO o VIDEO que esta viendo el cliente en este momento.
    /// </summary>
    private DisplayPlaylistItemDto? CurrentAd =>
        _playlist is { Ads.Count: > 0 } ? _playlist.Ads[_adIndex % _playlist.Ads.Count] : null;

    /// <summary>
    /// The modulo lets _messageIndex grow without limit. It is null when there are no messages.
    /// </summary>
    private string? CurrentMessage =>
        _playlist is { Messages.Count: > 0 } ? _playlist.Messages[_messageIndex % _playlist.Messages.Count] : null;

    /// <summary>
    /// Uses ItemCount when it is positive, otherwise the number of lines. Example: ItemCount 0 with
    /// 3 lines gives "3 productos"; exactly 1 gives the singular text.
    /// </summary>
    private static string ItemsLabel(CustomerDisplayDto s)
    {
        var units = s.ItemCount > 0 ? s.ItemCount : s.Lines.Count;
        return units == 1 ? "1 producto" : $"{PosState.Qty(units)} productos";
    }

    /// <summary>
    /// Pasa a la siguiente foto o video de la secuencia.
    /// </summary>
    private void NextAd()
    {
        // With zero or one ad, nothing changes, so a single video keeps its key and relies on its
        // loop attribute.
        if (_playlist is null || _playlist.Ads.Count <= 1) return;
        _adIndex = (_adIndex + 1) % _playlist.Ads.Count;
        _adCycle++;
        _adStarted = DateTime.UtcNow;
    }

    /// <summary>
    /// Sequence numbers are fixed literals tied to source position, as Blazor's diff needs them.
    /// New elements need new unique numbers. The header is shown in Sale and Done, and in Idle only
    /// when no ad is available.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Visor del cliente");
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "visor " + ModeClass);

        if (Mode != VisorMode.Idle || CurrentAd is null)
        {
            builder.OpenElement(4, "header");
            builder.AddAttribute(5, "class", "visor-head");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "visor-brand");
            builder.OpenElement(8, "img");
            builder.AddAttribute(9, "src", Brand.IconUrl);
            builder.AddAttribute(10, "alt");
            builder.CloseElement();
            builder.OpenElement(11, "div");
            builder.OpenElement(12, "strong");
            builder.AddContent(13, BusinessName);
            builder.CloseElement();
            // Sale mode implies _state is non-null.
            if (Mode == VisorMode.Sale && !string.IsNullOrWhiteSpace(_state!.CustomerName))
            {
                builder.OpenElement(14, "small");
                builder.AddContent(15, "Cliente: ");
                builder.AddContent(16, _state.CustomerName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "visor-clock");
            builder.OpenElement(19, "strong");
            builder.AddContent(20, _now.ToString("h:mm tt", Culture));
            builder.CloseElement();
            builder.OpenElement(21, "small");
            builder.AddContent(22, _now.ToString("dddd d 'de' MMMM", Culture));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        switch (Mode)
        {
            case VisorMode.Sale:
            {
                var sale = _state!;
                builder.OpenElement(23, "main");
                builder.AddAttribute(24, "class", "visor-sale");

                builder.OpenElement(25, "section");
                builder.AddAttribute(26, "class", "visor-ticket");
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "visor-ticket-head");
                builder.AddMarkupContent(29, "<span>Su compra</span>");
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "visor-pill");
                builder.AddContent(32, ItemsLabel(sale));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "visor-lines");
                builder.OpenElement(35, "ul");
                foreach (var row in Rows(sale))
                {
                    var line = row.Line;
                    builder.OpenElement(36, "li");
                    // Removed takes precedence over new when choosing the row's class.
                    builder.AddAttribute(37, "class", "visor-line " + (row.Removed ? "is-removed" : row.IsNew ? "is-new" : ""));
                    // Key from Rows, so a removed line and its replacement get separate elements.
                    builder.SetKey(row.Key);
                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "class", "visor-line-main");
                    builder.OpenElement(40, "span");
                    builder.AddAttribute(41, "class", "visor-line-name");
                    builder.AddContent(42, line.Name);
                    builder.CloseElement();
                    builder.OpenElement(43, "span");
                    builder.AddAttribute(44, "class", "visor-line-detail");
                    builder.AddContent(45, PosState.Qty(line.Quantity));
                    builder.AddContent(46, " ");
                    builder.AddContent(47, line.Unit);
                    // The unit price is shown only when positive.
                    builder.AddContent(48, line.UnitPrice > 0 ? " × " + PosState.Money(line.UnitPrice) : "");
                    // Removed rows hide their per-line savings.
                    if (line.Discount > 0 && !row.Removed)
                    {
                        builder.OpenElement(49, "em");
                        builder.AddContent(50, "Ahorra ");
                        builder.AddContent(51, PosState.Money(line.Discount));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    if (row.Removed)
                    {
                        builder.AddMarkupContent(52, "<span class=\"visor-removed\">Quitado</span>");
                    }
                    else if (row.IsNew)
                    {
                        builder.AddMarkupContent(53, "<span class=\"visor-new\">Agregado</span>");
                    }
                    builder.OpenElement(54, "strong");
                    builder.AddAttribute(55, "class", "visor-line-total");
                    builder.AddContent(56, PosState.Money(line.Total));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(57, "aside");
                builder.AddAttribute(58, "class", "visor-side");
                // The side panel shows the current ad first. Without one, it shows the highlighted
                // line when its index is in range, or else a welcome block.
                var ad = CurrentAd;
                if (ad is not null)
                {
                    builder.OpenElement(59, "div");
                    builder.AddAttribute(60, "class", "visor-adpanel");
                    builder.AddContent(61, AdMedia(ad));
                    builder.CloseElement();
                }
                else if (sale.Highlight >= 0 && sale.Highlight < sale.Lines.Count)
                {
                    var last = sale.Lines[sale.Highlight];
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", "visor-last");
                    // Combines index and quantity so the block is recreated for each new
                    // highlighted item or quantity.
                    builder.SetKey($"{sale.Highlight}-{last.Quantity}");
                    builder.AddMarkupContent(64, "<small>Acaba de agregar</small>");
                    builder.OpenElement(65, "strong");
                    builder.AddContent(66, last.Name);
                    builder.CloseElement();
                    builder.OpenElement(67, "span");
                    builder.AddContent(68, PosState.Qty(last.Quantity));
                    builder.AddContent(69, " ");
                    builder.AddContent(70, last.Unit);
                    builder.AddMarkupContent(71, " · ");
                    builder.AddContent(72, PosState.Money(last.Total));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(73, "div");
                    builder.AddAttribute(74, "class", "visor-last");
                    builder.AddMarkupContent(75, "<small>Bienvenido</small>");
                    builder.OpenElement(76, "strong");
                    builder.AddContent(77, BusinessName);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "visor-totals");
                builder.OpenElement(80, "div");
                builder.AddMarkupContent(81, "<span>Subtotal</span>");
                builder.OpenElement(82, "span");
                // Subtotal falls back to Total when Gross is zero or less.
                builder.AddContent(83, PosState.Money(sale.Gross > 0 ? sale.Gross : sale.Total));
                builder.CloseElement();
                builder.CloseElement();
                if (sale.Discount > 0)
                {
                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "disc");
                    builder.AddMarkupContent(86, "<span>Descuentos</span>");
                    builder.OpenElement(87, "span");
                    builder.AddMarkupContent(88, "−");
                    builder.AddContent(89, PosState.Money(sale.Discount));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (sale.Tax > 0)
                {
                    builder.OpenElement(90, "div");
                    builder.AddMarkupContent(91, "<span>Impuestos incluidos</span>");
                    builder.OpenElement(92, "span");
                    builder.AddContent(93, PosState.Money(sale.Tax));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "visor-grand");
                builder.AddMarkupContent(96, "<span>Total a pagar</span>");
                builder.OpenElement(97, "strong");
                builder.AddContent(98, PosState.Money(sale.Total));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;
            }
            case VisorMode.Done:
            {
                // Done mode implies _state is non-null.
                var done = _state!;
                builder.OpenElement(99, "main");
                builder.AddAttribute(100, "class", "visor-done");
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "visor-thanks");
                builder.OpenElement(103, "span");
                builder.AddAttribute(104, "class", "visor-check");
                builder.OpenComponent<MudIcon>(105);
                builder.AddComponentParameter(106, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9 16.17L5.53 12.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.18 4.18c.39.39 1.02.39 1.41 0L20.29 7.71c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L9 16.17z\"/>");
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(107, "h1");
                // The default thanks text is used when the snapshot has no message.
                builder.AddContent(108, done.Message ?? "¡Gracias por su compra!");
                builder.CloseElement();
                builder.OpenElement(109, "p");
                builder.AddContent(110, "Fue un gusto atenderle en ");
                builder.AddContent(111, BusinessName);
                builder.AddContent(112, ".");
                builder.CloseElement();
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "visor-paygrid");
                builder.OpenElement(115, "div");
                builder.AddMarkupContent(116, "<span>Total</span>");
                builder.OpenElement(117, "strong");
                builder.AddContent(118, PosState.Money(done.Total));
                builder.CloseElement();
                builder.CloseElement();
                // The received amount appears only when the snapshot carries it.
                if (done.Paid is { } paid)
                {
                    builder.OpenElement(119, "div");
                    builder.AddMarkupContent(120, "<span>Recibido</span>");
                    builder.OpenElement(121, "strong");
                    builder.AddContent(122, PosState.Money(paid));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                // Zero change, an exact payment, hides the change block.
                if (done.Change is { } change && change > 0)
                {
                    builder.OpenElement(123, "div");
                    builder.AddAttribute(124, "class", "visor-change");
                    builder.AddMarkupContent(125, "<span>Su cambio</span>");
                    builder.OpenElement(126, "strong");
                    builder.AddContent(127, PosState.Money(change));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                break;
            }
            default:
            {
                var ad = CurrentAd;
                if (ad is not null)
                {
                    builder.OpenElement(128, "main");
                    builder.AddAttribute(129, "class", "visor-idle with-ads");
                    builder.OpenElement(130, "div");
                    builder.AddAttribute(131, "class", "visor-stage");
                    builder.AddContent(132, AdMedia(ad));
                    builder.CloseElement();
                    builder.OpenElement(133, "div");
                    builder.AddAttribute(134, "class", "visor-band");
                    builder.OpenElement(135, "img");
                    builder.AddAttribute(136, "src", Brand.IconUrl);
                    builder.AddAttribute(137, "alt");
                    builder.CloseElement();
                    builder.OpenElement(138, "div");
                    builder.AddAttribute(139, "class", "visor-band-text");
                    builder.OpenElement(140, "strong");
                    builder.AddContent(141, "Bienvenido a ");
                    builder.AddContent(142, BusinessName);
                    builder.CloseElement();
                    var message = CurrentMessage;
                    if (message is not null)
                    {
                        builder.OpenElement(143, "span");
                        // Keyed by text, so each rotated message gets a new element.
                        builder.SetKey(message);
                        builder.AddContent(144, message);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    // CurrentAd being non-null means _playlist is set. Dots appear only for more
                    // than one ad, and the dot at the same modulo position as CurrentAd is marked
                    // "on".
                    if (_playlist!.Ads.Count > 1)
                    {
                        builder.OpenElement(145, "div");
                        builder.AddAttribute(146, "class", "visor-dots");
                        for (var i = 0; i < _playlist.Ads.Count; i++)
                        {
                            builder.OpenElement(147, "i");
                            builder.AddAttribute(148, "class", i == _adIndex % _playlist.Ads.Count ? "on" : "");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.OpenElement(149, "div");
                    builder.AddAttribute(150, "class", "visor-clock");
                    builder.OpenElement(151, "strong");
                    builder.AddContent(152, _now.ToString("h:mm tt", Culture));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(153, "main");
                    builder.AddAttribute(154, "class", "visor-idle");
                    builder.OpenElement(155, "div");
                    builder.AddAttribute(156, "class", "visor-welcome");
                    builder.OpenElement(157, "img");
                    builder.AddAttribute(158, "src", Brand.IconUrl);
                    builder.AddAttribute(159, "alt");
                    builder.CloseElement();
                    builder.AddMarkupContent(160, "<small>Bienvenido a</small>");
                    builder.OpenElement(161, "h1");
                    builder.AddContent(162, BusinessName);
                    builder.CloseElement();
                    var message = CurrentMessage;
                    if (message is not null)
                    {
                        builder.OpenElement(163, "p");
                        builder.SetKey(message);
                        builder.AddContent(164, message);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    // Without a register, the page is only a preview and says how to open it from
                    // the register.
                    if (RegisterId is null)
                    {
                        builder.AddMarkupContent(165, "<p class=\"visor-hint\">Vista previa. En la caja use Más acciones › Pantalla del cliente para ver la venta aquí.</p>");
                    }
                    builder.CloseElement();
                }
                break;
            }
        }

        // Closes the root div opened at sequence 2.
        builder.CloseElement();
    }

    /// <summary>
    /// Atajo de mostrar la foto o el video como fondo del visor.
    /// </summary>
    private RenderFragment AdMedia(DisplayPlaylistItemDto ad) => builder =>
    {
        // The URL carries the version, so a new version gives a different address.
        var url = Ads.DisplayAdFileUrl(ad.Id, ad.Version);
        // Mode, ad id and cycle together. Moving between Idle and Sale changes the key, so the
        // element is rebuilt, and a video is started again after render.
        var key = $"{Mode}-{ad.Id}-{_adCycle}";
        if (ad.Kind == DisplayAdKind.Video)
        {
            // Set during render and read in OnAfterRenderAsync to decide whether to start
            // playback.
            _videoKey = key;
            builder.OpenElement(0, "video");
            builder.AddAttribute(1, "class", "visor-media");
            builder.AddAttribute(2, "src", url);
            builder.AddAttribute(3, "autoplay");
            builder.AddAttribute(4, "muted");
            builder.AddAttribute(5, "playsinline");
            // Loops only when it is the sole ad, since NextAd does not advance a single ad.
            builder.AddAttribute(6, "loop", _playlist!.Ads.Count == 1);
            // Ending or failing to load moves to the next ad. Because the callback targets this
            // component, it is re-rendered afterwards.
            builder.AddAttribute(7, "onended", EventCallback.Factory.Create<EventArgs>(this, NextAd));
            builder.AddAttribute(8, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, NextAd));
            builder.SetKey(key);
            // Captures the element handed to playMuted.
            builder.AddElementReferenceCapture(9, value => _video = value);
            builder.CloseElement();
        }
        else
        {
            // Cleared for images, so OnAfterRenderAsync starts nothing.
            _videoKey = null;
            builder.OpenElement(10, "img");
            builder.AddAttribute(11, "class", "visor-media");
            builder.AddAttribute(12, "src", url);
            builder.AddAttribute(13, "alt", "");
            builder.SetKey(key);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Element of the video rendered most recently.
    /// </summary>
    private ElementReference _video;
    /// <summary>
    /// Key of the video rendered most recently, or null after an image.
    /// </summary>
    private string? _videoKey;
    /// <summary>
    /// Key of the last video passed to playMuted.
    /// </summary>
    private string? _startedVideoKey;
    /// <summary>
    /// JS module, imported lazily and disposed with the component.
    /// </summary>
    private IJSObjectReference? _module;
}
