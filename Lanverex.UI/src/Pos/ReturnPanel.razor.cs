/*
 * Lets the cashier find a past sale or return, reopen it to reprint or resend by email, and
 * register a return, exchange or void against it. Searches go through LoadAsync, which pages
 * results 30 at a time and uses a version counter so that only the newest search writes the rows.
 * The keyboard and click handlers move a highlight and open a row through OpenAsync or
 * OpenByNumberAsync; both reset the return form and then hand off to AfterOpenAsync. The return
 * form keeps per-line quantities and serials in two dictionaries keyed by line number. Lines turns
 * them into inputs, Ready checks them, and ConfirmAsync or ExchangeAsync get supervisor approval
 * before acting. After an electronic return, WatchNoteAsync polls the resulting note in the
 * background, on a cancellation source that Dispose and BackToListAsync cancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using MudBlazor;

namespace Lanverex.UI.Pos;

/// <summary>
/// Reimprimir, devolver o anular: busca el documento. Sin documento muestra
/// el mostrador con las ventas y devoluciones recientes; con uno abierto
/// muestra el comprobante para reimprimir y, si se pidió abrirlo para
/// devolver, el formulario.
/// </summary>
public partial class ReturnPanel : IDisposable
{
    /// <summary>
    /// SVG fragments in the string form MudBlazor icons take; as constants, every render reuses the
    /// same strings.
    /// </summary>
    private const string SearchIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string EmptyIcon = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M14,9h-4C9.45,9,9,8.55,9,8v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,8.55,14.55,9,14,9z\"/><path d=\"M14,12h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,11.55,14.55,12,14,12z\"/><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H4c-0.55,0-1,0.45-1,1v2c0,1.66,1.34,3,3,3h12 c1.66,0,3-1.34,3-3V2L19.5,3.5z M15,20H6c-0.55,0-1-0.45-1-1v-1h3h4h3V20z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-2 c0-0.55-0.45-1-1-1h-2h-2H8V5h11V19z\"/><circle cx=\"17\" cy=\"8\" r=\"1\"/><circle cx=\"17\" cy=\"11\" r=\"1\"/></g>";
    private const string ReturnIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1s-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm4 12h-4v3l-4.65-4.65c-.2-.2-.2-.51 0-.71L12 8v3h4v4z\"/>";
    private const string ReceiptIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 2.21c-.13 0-.26.05-.35.15l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.8-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.09-.09-.22-.14-.35-.14V21.8c.13 0 .26-.05.35-.15l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.1.1.23.15.35.15V2.21zM17 17H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string MailIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm-.4 4.25l-7.07 4.42c-.32.2-.74.2-1.06 0L4.4 8.25c-.25-.16-.4-.43-.4-.72 0-.67.73-1.07 1.3-.72L12 11l6.7-4.19c.57-.35 1.3.05 1.3.72 0 .29-.15.56-.4.72z\"/>";
    private const string PrintIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>";
    private const string SerialsIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M9.5,6.5v3h-3v-3H9.5 M11,5H5v6h6V5L11,5z M9.5,14.5v3h-3v-3H9.5 M11,13H5v6h6V13L11,13z M17.5,6.5v3h-3v-3H17.5 M19,5h-6v6 h6V5L19,5z M13,13h1.5v1.5H13V13z M14.5,14.5H16V16h-1.5V14.5z M16,13h1.5v1.5H16V13z M13,16h1.5v1.5H13V16z M14.5,17.5H16V19h-1.5 V17.5z M16,16h1.5v1.5H16V16z M17.5,14.5H19V16h-1.5V14.5z M17.5,17.5H19V19h-1.5V17.5z M21,7L21,7c-0.55,0-1-0.45-1-1V4h-2 c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h3c0.55,0,1,0.45,1,1v3C22,6.55,21.55,7,21,7z M22,21v-3c0-0.55-0.45-1-1-1h0 c-0.55,0-1,0.45-1,1v2h-2c-0.55,0-1,0.45-1,1v0c0,0.55,0.45,1,1,1h3C21.55,22,22,21.55,22,21z M3,22h3c0.55,0,1-0.45,1-1v0 c0-0.55-0.45-1-1-1H4v-2c0-0.55-0.45-1-1-1h0c-0.55,0-1,0.45-1,1v3C2,21.55,2.45,22,3,22z M2,3v3c0,0.55,0.45,1,1,1h0 c0.55,0,1-0.45,1-1V4h2c0.55,0,1-0.45,1-1v0c0-0.55-0.45-1-1-1H3C2.45,2,2,2.45,2,3z\"/>";

    /// <summary>
    /// PosState is shared with the rest of the point of sale, so the Error, PanelKeyHandler and
    /// PanelCloseGuard values written here are seen outside this panel.
    /// </summary>
    [Inject] private PosState State { get; set; } = default!;
    [Inject] private PosJs Js { get; set; } = default!;
    [Inject] private IPosClient Pos { get; set; } = default!;
    [Inject] private IPosExtrasClient Extras { get; set; } = default!;
    [Inject] private IEInvoiceClient EInvoice { get; set; } = default!;
    [Inject] private SupervisorPrompt Supervisor { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;

    /// <summary>
    /// Abierto por Devolución o Anulación: trae de entrada el formulario de
    /// devolución.
    /// </summary>
    [Parameter] public bool ForReturn { get; set; }

    /// <summary>
    /// While this is null, LoadAsync searches PosDateRange.Today.
    /// </summary>
    private PosDateRange? _dates;
    private string _search = string.Empty;
    /// <summary>
    /// The list starts filtered to sales; SetTypeAsync replaces the filter and reloads.
    /// </summary>
    private SaleType? _type = SaleType.Sale;
    private List<SaleSummaryDto> _rows = [];
    /// <summary>
    /// _total is the server's count of matches and can exceed _rows.Count while more pages remain;
    /// _index is the highlighted row that arrows, Enter and clicks act on.
    /// </summary>
    private int _total, _index;
    /// <summary>
    /// Each LoadAsync increments this and keeps its own copy; a load whose copy no longer matches
    /// throws away its result.
    /// </summary>
    private int _version;

    /// <summary>
    /// A null _sale shows the list; once a document is open, its lines feed the return form.
    /// </summary>
    private SaleDto? _sale;
    /// <summary>
    /// Set once a return is registered; it takes precedence in Title.
    /// </summary>
    private SaleDto? _result;
    private string _reason = string.Empty;
    private PayMethod _method = PayMethod.Cash;
    /// <summary>
    /// Quantities to return per line number, stored as text formatted by PosState.Qty and parsed
    /// back in Lines; a missing key means nothing is returned from that line.
    /// </summary>
    private readonly Dictionary<int, string> _qty = [];
    // Series por línea (IMEI de celulares, por ejemplo).
    private readonly Dictionary<int, List<string>> _serials = [];
    /// <summary>
    /// The line whose serial picker is open; while it is set, the close guard intercepts a close.
    /// </summary>
    private SaleLineDto? _pickLine;

    // Quién hay delante cuando se cierra a mitad de un documento.
    private Func<bool>? _closeGuard;

    private bool _busy, _loading, _returning;
    private string? _message;

    // Devolución electrónica registrada: nota crédito o ajuste y su estado.
    private ElectronicDocumentDto? _note;
    /// <summary>
    /// True while WatchNoteAsync polls or RetryNoteAsync waits for the server.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// Cancelled by a new watch, by BackToListAsync and by Dispose.
    /// </summary>
    private CancellationTokenSource? _watch;

    /// <summary>Reenvío del documento por correo (factura, tiquete o cuenta).</summary>
    private SaleEmailDto? _mail;
    private string _mailTo = string.Empty;
    private bool _mailSave;

    private bool Returnable
    {
        get
        {
            // Only an open document of type Sale can be returned against; a return document or no
            // document gives false.
            if (_sale is not { Type: SaleType.Sale } sale)
            {
                return false;
            }

            // A line still counts while its sold quantity exceeds what was already returned: sold
            // 3, returned 2 gives true; sold 3, returned 3 does not.
            return sale.Lines.Any(l => l.Quantity > l.Returned);
        }
    }

    private bool EInvoicing => State.EInvoice is { ModuleEnabled: true };

    /// <summary>
    /// Checked in order: a registered result, then no document (the wording depends on ForReturn),
    /// then the mail form, then the return form, and otherwise the plain document view.
    /// </summary>
    private string Title => _result is not null ? "Devolución registrada"
        : _sale is null ? (ForReturn ? "Devolución" : "Reimprimir facturas")
        : _mail is not null ? "Reenviar correo"
        : _returning ? "Devolver o anular" : "Documento";

    /// <summary>
    /// The open document's number wins; with no document the match count is shown, and nothing is
    /// shown for zero matches.
    /// </summary>
    private string? Subtitle => _sale?.Number ?? (_total > 0 ? $"{_total} encontrados" : null);

    protected override async Task OnInitializedAsync()
    {
        // Clears any key handler that an earlier panel left in the shared state.
        State.PanelKeyHandler = null;
        // The guard returns true to say it handled the close. With a serial picker open, it closes
        // only the picker, scheduled through InvokeAsync rather than awaited, and keeps the panel.
        // Otherwise it returns false and the panel closes.
        _closeGuard = () =>
        {
            if (_pickLine is null)
            {
                return false;
            }

            InvokeAsync(CloseSerialsAsync);
            return true;
        };
        State.PanelCloseGuard = _closeGuard;
        await LoadAsync();
    }

    public void Dispose()
    {
        // The guard is cleared only while it is still this instance's, so a guard registered later
        // by another panel is left in place.
        if (State.PanelCloseGuard == _closeGuard)
        {
            State.PanelCloseGuard = null;
        }

        // Stops any polling still running for a note.
        _watch?.Cancel();
    }

    /// <summary>
    /// Only the adjustment kind gets its own name; every other kind, null included, is called a
    /// credit note.
    /// </summary>
    private static string NoteName(EDocKind? kind) => kind == EDocKind.PosAdjustmentNote ? "Nota de ajuste" : "Nota crédito";

    /// <summary>
    /// Espera a que la nota crédito o ajuste de una devolución Electrónica
    /// llegue a un estado concluyente, consultándola varias veces con una
    /// pausa corta entre consultas.
    /// </summary>
    private async Task WatchNoteAsync(Guid saleId)
    {
        // Cancels a previous watch first, so only one loop writes _note at a time.
        _watch?.Cancel();
        var cts = _watch = new CancellationTokenSource();
        _note = null;
        _watching = true;
        try
        {
            // At most 12 queries: the first after 800 ms and each later one after 1500 ms, which
            // is 800 + 11 × 1500 = 17,300 ms of waiting before request time.
            for (int attempt = 0; attempt < 12 && !cts.IsCancellationRequested; attempt++)
            {
                await Task.Delay(attempt == 0 ? 800 : 1500, cts.Token);
                _note = await EInvoice.GetDocumentForSaleAsync(saleId, cts.Token);
                await InvokeAsync(StateHasChanged);
                // Sent, Rejected or contingency ends the wait; any other status keeps polling
                // until the attempts run out.
                if (_note is not null && (_note.Status is EDocStatus.Sent or EDocStatus.Rejected || _note.IsContingency))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ApiException)
        {
        }
        finally
        {
            // Cancellation and API errors end the loop quietly and keep the last _note. The final
            // render is skipped once cancelled, because the canceller has moved on or disposed the
            // panel.
            _watching = false;
            if (!cts.IsCancellationRequested)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>Reencola la nota del panel, que tiene el id de su documento.</summary>
    private async Task RetryNoteAsync()
    {
        // Needs both a note and a registered return; otherwise nothing happens.
        if (_note is null || _result is null)
        {
            return;
        }

        _watching = true;
        try
        {
            _note = await EInvoice.RetryAsync(_note.Id);
        }
        catch (ApiException ex)
        {
            // Keeps the current note and shows the failure through a copy with LastError set.
            _note = _note with { LastError = ex.Message };
        }
        finally
        {
            _watching = false;
        }
    }

    private static bool HasSerials(SaleLineDto l) => l.Serials is { Count: > 0 };

    /// <summary>
    /// A line with no selection yields a new empty list that is not stored in _serials.
    /// </summary>
    private List<string> SerialsOf(int lineNo) => _serials.GetValueOrDefault(lineNo) ?? [];

    /// <summary>
    /// Abre la lista de series vendidas para contar cuántas devuelve el
    /// cliente y cuáles. Las ya devueltas no aparecen.
    /// </summary>
    private void OpenSerials(SaleLineDto line)
    {
        State.Error = null;
        // Setting the line opens the picker and arms the close guard.
        _pickLine = line;
    }

    /// <summary>
    /// Guarda lo elegido y pone la cantidad a devolver en lo que eligió, para
    /// que la cantidad coincida siempre con las series.
    /// </summary>
    private Task SaveSerialsAsync(List<string> serials)
    {
        // Only valid while a picker is open.
        int lineNo = _pickLine!.LineNo;
        // An empty choice drops both serials and quantity, so the line leaves Lines. Otherwise the
        // quantity follows the count: choosing 2 serials sets it to PosState.Qty(2).
        if (serials.Count == 0)
        {
            _serials.Remove(lineNo);
            _qty.Remove(lineNo);
        }
        else
        {
            _serials[lineNo] = serials;
            _qty[lineNo] = PosState.Qty(serials.Count);
        }

        return CloseSerialsAsync();
    }

    private async Task CloseSerialsAsync()
    {
        // Yielding after StateHasChanged lets the return form render before its reason box gets
        // focus.
        _pickLine = null;
        StateHasChanged();
        await Task.Yield();
        await Js.FocusAsync("#ret-reason");
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Focuses the search box only after the first render, when it exists.
        return firstRender ? Js.FocusAsync("#doc-search") : Task.CompletedTask;
    }

    /// <summary>
    /// Busca los documentos del rango de fechas (hoy si no hay otro), de 30
    /// en 30. La versión descarta el resultado de una búsqueda que se quedó
    /// atrás de otra.
    /// </summary>
    private async Task LoadAsync(bool append = false)
    {
        int version = ++_version;
        _loading = true;
        try
        {
            var (from, to) = _dates?.Current ?? PosDateRange.Today;
            // Sends the trimmed search, or null when it is blank. The offset is the number of rows
            // already loaded when appending and 0 otherwise, with a page size of 30: appending to
            // 60 rows asks for rows from offset 60.
            var result = await Pos.GetSalesAsync(new SalesQuery(
                from, to,
                string.IsNullOrWhiteSpace(_search) ? null : _search.Trim(),
                append ? _rows.Count : 0, 30, _type));
            // A newer search started while this one awaited, so its rows win.
            if (version != _version)
            {
                return;
            }

            // Appending builds a new list from both pages; a fresh search replaces the list and
            // resets the highlight to the first row.
            _rows = append ? [.. _rows, .. result.Items] : [.. result.Items];
            _total = result.Total;
            if (!append)
            {
                _index = 0;
            }

            State.Error = null;
        }
        catch (ApiException ex)
        {
            State.Error = ex.Message;
        }
        finally
        {
            // Only the latest load clears the flag, so an older load that finishes late does not
            // hide the indicator of a newer one.
            if (version == _version)
            {
                _loading = false;
            }
        }
    }

    private Task SearchChangedAsync()
    {
        return LoadAsync();
    }

    private Task MoreAsync()
    {
        return LoadAsync(append: true);
    }

    private Task SetTypeAsync(SaleType? type)
    {
        _type = type;
        return LoadAsync();
    }

    private async Task OnSearchKey(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "ArrowDown" when _rows.Count > 0:
                // Arrow keys keep the highlight within 0 to Count - 1: with 5 rows, Down at index
                // 4 stays at 4.
                _index = Math.Min(_rows.Count - 1, _index + 1);
                break;
            case "ArrowUp" when _rows.Count > 0:
                _index = Math.Max(0, _index - 1);
                break;
            case "Enter":
                // El número exacto que acaba de leer el escáner manda sobre la
                // fila resaltada.
                if (_rows.Count > 0)
                {
                    // A case-insensitive match on either the internal number or the electronic
                    // number.
                    var exact = _rows.FirstOrDefault(r =>
                        string.Equals(r.Number, _search.Trim(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(r.ElectronicNumber, _search.Trim(), StringComparison.OrdinalIgnoreCase));
                    await OpenAsync(exact ?? _rows[_index]);
                }
                else if (_search.Trim().Length > 0)
                {
                    // With no rows listed, the typed text is looked up directly as a document
                    // number.
                    await OpenByNumberAsync(_search.Trim());
                }
                break;
        }
    }

    private Task ClickAsync(int index)
    {
        // The first click on a row highlights it; a second click on the same row opens it.
        if (index == _index)
        {
            return OpenAsync(_rows[index]);
        }

        _index = index;
        return Task.CompletedTask;
    }

    private async Task OpenAsync(SaleSummaryDto row)
    {
        _busy = true;
        State.Error = null;
        _message = null;
        try
        {
            _sale = await Pos.GetSaleAsync(row.Id);
            ResetReturn();
        }
        catch (ApiException ex)
        {
            State.Error = ex.Message;
        }
        finally
        {
            _busy = false;
        }

        // Runs even when the fetch failed; _sale then keeps whatever value it had before.
        await AfterOpenAsync();
    }

    /// <summary>
    /// Con el documento ya abierto: si se vino a devolver y se puede, directo
    /// al formulario; si no, el foco al botón Reimprimir para reimprimir con
    /// Enter apenas se abre.
    /// </summary>
    private Task AfterOpenAsync()
    {
        // The return form opens only when the panel came for returns and the document still has
        // something left to return.
        return !ForReturn || !Returnable ? FocusReprintAsync() : StartReturnAsync();
    }

    /// <summary>
    /// "← Volver" del formulario de devolución: si el panel se abrió para
    /// devolver, vuelve a la lista de documentos; si no, al comprobante.
    /// </summary>
    private Task BackFromReturnAsync()
    {
        if (ForReturn)
        {
            return BackToListAsync();
        }
        // Without ForReturn, this only hides the form and keeps the document open.
        _returning = false;
        return Task.CompletedTask;
    }

    private async Task FocusReprintAsync()
    {
        if (_sale is null)
        {
            return;
        }

        StateHasChanged();
        await Task.Yield();
        await Js.FocusAsync("#doc-reprint");
    }

    private async Task OpenByNumberAsync(string number)
    {
        try
        {
            // Errors go to State.Error, and AfterOpenAsync still runs afterwards.
            _sale = await Pos.GetSaleByNumberAsync(number);
            ResetReturn();
        }
        catch (ApiException ex)
        {
            State.Error = ex.Message;
        }

        await AfterOpenAsync();
    }

    /// <summary>
    /// Clears the per-document form after a document loads, so quantities, serials and reason from
    /// the previous one do not carry over; _result and _note are cleared in BackToListAsync.
    /// </summary>
    private void ResetReturn()
    {
        _mail = null;
        _returning = false;
        _pickLine = null;
        _qty.Clear();
        _serials.Clear();
        _reason = string.Empty;
        _method = PayMethod.Cash;
    }

    private async Task BackToListAsync()
    {
        _sale = null;
        _result = null;
        _mail = null;
        _message = null;
        State.Error = null;
        // Stops polling for the previous return's note before reloading the list.
        _watch?.Cancel();
        _note = null;
        await LoadAsync();
        StateHasChanged();
        await Task.Yield();
        await Js.FocusAsync("#doc-search");
    }

    private async Task ReprintAsync()
    {
        _busy = true;
        State.Error = null;
        try
        {
            // The confirmation appears only when State.ReprintAsync returns true; false shows
            // nothing.
            if (await State.ReprintAsync(_sale!.Id, _sale.Number))
            {
                _message = "Copia de " + _sale.Number + " enviada a la impresora.";
            }
        }
        catch (ApiException ex)
        {
            State.Error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task StartMailAsync()
    {
        _busy = true;
        State.Error = null;
        _message = null;
        try
        {
            _mail = await EInvoice.GetSaleEmailAsync(_sale!.Id);
            _mailTo = _mail.Email ?? string.Empty;
            // Saving the address to the customer is pre-ticked only when that is allowed and no
            // address is on file.
            _mailSave = _mail.CanSaveToCustomer && _mail.Email is null;
        }
        catch (ApiException ex)
        {
            State.Error = ex.Message;
        }
        finally
        {
            _busy = false;
        }

        // Focuses the address field only when the mail data loaded.
        if (_mail is not null)
        {
            StateHasChanged();
            await Task.Yield();
            await Js.FocusAsync("#doc-mail");
        }
    }

    private Task CancelMailAsync()
    {
        _mail = null;
        return FocusReprintAsync();
    }

    private async Task OnMailKey(KeyboardEventArgs e)
    {
        // Enter sends only when nothing is in progress and an address has been typed.
        if (e.Key == "Enter" && !_busy && !string.IsNullOrWhiteSpace(_mailTo))
        {
            await SendMailAsync();
        }
    }

    private async Task SendMailAsync()
    {
        _busy = true;
        State.Error = null;
        try
        {
            var result = await EInvoice.ResendSaleEmailAsync(_sale!.Id,
                new ResendSaleEmailRequest(_mailTo.Trim(), _mail!.CanSaveToCustomer && _mailSave));
            _message = result.Message;
            _mail = null;
        }
        catch (ApiException ex)
        {
            State.Error = ex.Message;
        }
        finally
        {
            _busy = false;
        }

        // After a successful send the form closes and focus returns to Reprint; after a failure
        // the form stays open.
        if (_mail is null)
        {
            await FocusReprintAsync();
        }
    }

    private async Task StartReturnAsync()
    {
        _returning = true;
        _message = null;
        StateHasChanged();
        await Task.Yield();
        await Js.FocusAsync("#ret-reason");
    }

    private void SetQty(int lineNo, string value, decimal available)
    {
        // A cleared field removes the line's quantity.
        if (string.IsNullOrWhiteSpace(value))
        {
            _qty.Remove(lineNo);
            return;
        }

        // Unparseable or non-positive input leaves the previous value as it was; larger values are
        // capped at what is available, so typing 5 with 2 available stores PosState.Qty(2).
        if (PosState.TryParseNumber(value, out var qty) && qty > 0)
        {
            _qty[lineNo] = PosState.Qty(Math.Min(qty, available));
        }
    }

    private Task AllAsync()
    {
        // Fills every line with its remaining quantity, and on lines with serials selects all of
        // ReturnableSerials so that the counts agree for Ready.
        foreach (var line in _sale!.Lines.Where(l => l.Quantity > l.Returned))
        {
            _qty[line.LineNo] = PosState.Qty(line.Quantity - line.Returned);
            if (HasSerials(line))
            {
                _serials[line.LineNo] = [.. line.ReturnableSerials];
            }
        }

        // A default reason is filled in only when none has been typed.
        if (string.IsNullOrWhiteSpace(_reason))
        {
            _reason = "Anulación";
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Entries that fail to parse count as 0 and are dropped with the zero ones; serials are
    /// attached only when the selection is non-empty.
    /// </summary>
    private List<ReturnLineInput> Lines() => [.. _qty
        .Select(kv => new ReturnLineInput(kv.Key,
            PosState.TryParseNumber(kv.Value, out var qty) ? qty : 0,
            _serials.TryGetValue(kv.Key, out var s) && s.Count > 0 ? s : null))
        .Where(l => l.Quantity > 0)];

    /// <summary>
    /// Comprueba antes de enviar que haya motivo y que, en las líneas con
    /// series, las elegidas coincidan con la cantidad.
    /// </summary>
    private bool Ready(List<ReturnLineInput> lines)
    {
        // A reason is required for both returns and exchanges.
        if (string.IsNullOrWhiteSpace(_reason))
        {
            State.Error = "Escriba el motivo antes de continuar (por ejemplo, «producto defectuoso»).";
            return false;
        }

        foreach (var input in lines)
        {
            var sold = _sale!.Lines.First(l => l.LineNo == input.LineNo);
            // Lines without serials pass on quantity alone.
            if (!HasSerials(sold))
            {
                continue;
            }

            // On serial lines the chosen serials must match the quantity: quantity 2 with 1 serial
            // chosen stops the send.
            if ((input.Serials?.Count ?? 0) != input.Quantity)
            {
                State.Error = "Elija las series que devuelve el cliente de " + sold.Name + ".";
                return false;
            }
        }

        return true;
    }

    /// <summary>Qué vuelve a ingresar, con sus series si las tiene.</summary>
    private string Describe(ReturnLineInput input)
    {
        var sold = _sale!.Lines.First(l => l.LineNo == input.LineNo);
        // Builds text such as quantity × name, followed by the serials in parentheses when there
        // are any.
        string text = PosState.Qty(input.Quantity) + " × " + sold.Name;
        if (input.Serials is { Count: > 0 } serials)
        {
            text += " (IMEI/serie: " + string.Join(", ", serials) + ")";
        }

        return text;
    }

    /// <summary>
    /// Inicia un cambio: lo devuelto queda a favor del cliente para vender en
    /// su lugar otro producto.
    /// </summary>
    private async Task ExchangeAsync()
    {
        var lines = Lines();
        if (!Ready(lines))
        {
            return;
        }

        // Exchanges and returns both need the sales.void permission; the prompt shows the document
        // number and reason.
        var auth = await Supervisor.EnsureAsync("sales.void", "Cambio sobre " + _sale!.Number + ": " + _reason, _reason);
        if (!auth.Allowed)
        {
            return;
        }

        // Each line is credited its share of the line total, rounded to 0 decimals with
        // Math.Round's default to-even rule, and the rounded shares are added up. A line total of
        // 10,000 for 3 units, returning 1, gives 3,333.33 and so 3,333.
        decimal total = lines.Sum(i =>
        {
            var sold = _sale.Lines.First(l => l.LineNo == i.LineNo);
            // Parte proporcional del total de la línea, redondeada a pesos.
            return sold.Quantity > 0 ? Math.Round(sold.Total / sold.Quantity * i.Quantity, 0) : 0;
        });

        var descriptions = lines.Select(Describe).ToList();
        // No return is sent here; the pending exchange goes to the shared state with the
        // authorization, the credit and the descriptions.
        State.StartExchange(new PendingExchange(
            new ExchangeInput(_sale.Id, _reason, lines, auth.AuthorizationId),
            _sale.Number, total, descriptions));
    }

    private async Task ConfirmAsync()
    {
        var lines = Lines();
        if (!Ready(lines))
        {
            return;
        }

        var auth = await Supervisor.EnsureAsync("sales.void", "Devolución sobre " + _sale!.Number + ": " + _reason, _reason);
        if (!auth.Allowed)
        {
            return;
        }

        _busy = true;
        State.Error = null;
        try
        {
            // The register id is sent as null when no register is set.
            var result = await Pos.ReturnAsync(new ReturnRequest(
                _sale.Id, _reason, lines, _method, auth.AuthorizationId, State.Register?.Id));
            _result = result;
            // Una Electrónica produce nota crédito o ajuste que pasa por la
            // DIAN; se sigue hasta que se resuelva.
            if (Session.HasModule("EInvoicing") && (result.ElectronicKind is not null || _sale.ElectronicNumber is not null))
            {
                _ = WatchNoteAsync(result.Id);
            }

            // Con impresora fiscal la nota sale por ella; si no, se imprime
            // el documento.
            var fiscal = State.UsesFiscalPrinter ? await State.PrintFiscalAsync(result.Id) : null;
            if (fiscal is not null)
            {
                if (!fiscal.Success)
                {
                    // A failed fiscal print only reports the error; the document is not sent to
                    // the regular printer instead.
                    State.Error = "La nota de crédito no salió por la impresora fiscal: " + fiscal.Message
                        + " Quedó pendiente; reinténtela desde Caja.";
                }
            }
            else
            {
                await State.PrintDocumentAsync(await Pos.GetSalePrintAsync(result.Id, _method == PayMethod.Cash));
            }
        }
        catch (ApiException ex)
        {
            State.Error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
