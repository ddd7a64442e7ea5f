using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

/// <summary>The layaway counter's panel inside the POS.</summary>
///
/// <remarks>
/// An <i>apartado</i> reserves merchandise that is paid over time and is
/// handed over in a later visit. Aside from the normal (separate) flow, one
/// is <b>born from the draft on the counter</b>: the draft is carried over
/// and the first deposit, if any, is charged at once.
/// </remarks>
public partial class LayawaysPanel
{
    [Inject] private IPosClient Pos { get; set; } = null!;
    [Inject] private ICommercialClient Commercial { get; set; }
    [Inject] private PosJs Js { get; set; } = null!;
    [Inject] private PosState State { get; set; } = null!;

    private const int Limit = 50;

    /// <summary>State tabs, in the order the lists use them.</summary>
    private static readonly (string Key, string Label)[] Filters =
    [
        ("due", "Por pagar"),
        ("paid", "Pagados"),
        ("done", "Entregados"),
        ("cancelled", "Cancelados"),
        ("all", "Todos"),
    ];

    private LayawayCountsDto? _counts;
    private IReadOnlyList<LayawayDto> _rows = [];
    private LayawayDto? _selected;
    private string _days = "30";
    private string _search = string.Empty;
    private string _filter = "due";
    private PosDateRange? _dates;
    private string? _message;
    private bool _busy;
    private bool _more;
    private int _version;

    /// <summary>The open tabs (due and paid) have no date filter; the rest do.</summary>
    private bool Dated => _filter is "done" or "cancelled" or "all";

    /// <summary>
    /// The "all" tab, or any unknown key, shows the sum of the four state counts.
    /// </summary>
    private int Count(string key) => (_counts, key) switch
    {
        (null, _) => 0,
        ({ } c, "due") => c.Due,
        ({ } c, "paid") => c.Paid,
        ({ } c, "done") => c.Done,
        ({ } c, "cancelled") => c.Cancelled,
        ({ } c, _) => c.Due + c.Paid + c.Done + c.Cancelled,
    };

    /// <summary>
    /// "all" maps to null, which means no state filter.
    /// </summary>
    private static LayawayStage? Stage(string key) => key switch
    {
        "due" => LayawayStage.Due,
        "paid" => LayawayStage.Paid,
        "done" => LayawayStage.Done,
        "cancelled" => LayawayStage.Cancelled,
        _ => null,
    };

    /// <summary>The state in the words used everywhere: while it is open the
    /// balance decides first, because a deposit is a layaway that is not yet
    /// paid off.</summary>
    private static string StateLabel(LayawayDto x) => x.Status switch
    {
        LayawayState.Completed => "Entregado",
        LayawayState.Cancelled => "Cancelado",
        _ when x.Balance <= 0 => "Pagado · por entregar",
        _ when x.DueOn is { } d && d < DateOnly.FromDateTime(DateTime.Today) => "Vencido",
        _ => "Por pagar",
    };

    /// <summary>Calm colour per state: amber while it is open, green once it
    /// is settled, and nothing at all when it was released.</summary>
    private static string StateTone(LayawayDto x) => x.Status switch
    {
        LayawayState.Completed => "ok",
        LayawayState.Cancelled => "",
        _ when x.Balance <= 0 => "accent",
        _ when x.DueOn is { } d && d < DateOnly.FromDateTime(DateTime.Today) => "danger",
        _ => "warn",
    };

    /// <summary>
    /// A zero or negative total gives 0 and avoids dividing by zero. The clamp caps overpayment at
    /// 100. For example, 250 paid of 1000 gives 25.
    /// </summary>
    private static int Percent(LayawayDto x)
        => x.Total <= 0 ? 0 : (int)Math.Clamp(x.Paid * 100m / x.Total, 0, 100);

    protected override Task OnInitializedAsync() => LoadAsync();

    protected override Task OnAfterRenderAsync(bool firstRender)
        => firstRender ? Js.FocusAsync("#lay-search") : Task.CompletedTask;

    private Task SetFilterAsync(string key)
    {
        _filter = key;
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Each load takes a new version, and a response is kept only if no later load has started
        // since. Typing in the search box starts overlapping loads, so an older reply must not
        // overwrite a newer one.
        var version = ++_version;
        // A blank or whitespace-only search sends no term, and anything else is trimmed.
        var term = string.IsNullOrWhiteSpace(_search) ? null : _search.Trim();
        // _dates is set by @ref only after the first render, so the load from OnInitializedAsync
        // uses today's range.
        var (from, to) = _dates?.Current ?? PosDateRange.Today;
        try
        {
            // One row beyond Limit is requested only to learn whether more exist. For example, 51
            // rows back sets _more and shows the first 50.
            var rows = Commercial.GetLayawaysAsync(false, term, default, Stage(_filter), from, to, Limit + 1);
            // Counts use the same term and dates as the rows, so the tab badges match the visible
            // search.
            var counts = Commercial.GetLayawayCountsAsync(term, from, to, default);
            // Both requests run at once, and the results are read only after both finish.
            await Task.WhenAll(rows, counts);
            if (version != _version) return;
            _more = rows.Result.Count > Limit;
            _rows = rows.Result.Take(Limit).ToList();
            _counts = counts.Result;
        }
        catch (ApiException ex)
        {
            State.Error = ex.Message;
        }
    }

    private Task BackAsync()
    {
        // Leaving the detail clears its message and reloads the list, so changes made there show
        // up.
        _selected = null;
        _message = null;
        return LoadAsync();
    }

    /// <summary>Turns the current draft into an apartado, taking the first
    /// deposit from its prompt; it prints and the counter is left ready for
    /// the next sale.</summary>
    private async Task CreateAsync(ReceivePaymentRequest? first)
    {
        _busy = true;
        State.Error = null;
        try
        {
            // A non-numeric, zero or negative term gives no due date. For example, "30" becomes
            // today plus 30 days.
            var due = int.TryParse(_days, out var days) && days > 0
                ? DateOnly.FromDateTime(DateTime.Today.AddDays(days))
                : (DateOnly?)null;
            var layaway = await Commercial.CreateLayawayFromDraftAsync(
                State.Draft!.Id, new CreateLayawayRequest(due, first));
            await State.PrintDocumentAsync(await Commercial.GetLayawayPrintAsync(layaway.Id));
            // The draft is reloaded after printing, so the counter shows what the server now holds
            // for it.
            await State.ReloadDraftAsync();
            _message = $"Apartado {layaway.Number} creado. Saldo pendiente {PosState.Money(layaway.Balance)}.";
            // Switches to the due tab before reloading the list.
            _filter = "due";
            await LoadAsync();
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

    private async Task PayAsync(ReceivePaymentRequest request)
    {
        State.Error = null;
        try
        {
            // The server's updated layaway replaces the selection, so balance and payments include
            // this deposit.
            _selected = await Commercial.PayLayawayAsync(_selected!.Id, request);
            // The newest payment is taken as this deposit's receipt. If there are no payments,
            // nothing prints and no message is set.
            var receipt = _selected.Payments.OrderByDescending(p => p.IssuedUtc).FirstOrDefault();
            if (receipt is not null)
            {
                _message = $"Abono {receipt.Number} por {PosState.Money(receipt.Amount)}"
                    + (receipt.Change > 0 ? $". Cambio {PosState.Money(receipt.Change)}." : ".");
                await State.PrintDocumentAsync(await Commercial.GetReceiptPrintAsync(receipt.Id));
            }
        }
        catch (ApiException ex)
        {
            State.Error = ex.Message;
        }
    }

    private async Task CompleteAsync()
    {
        _busy = true;
        State.Error = null;
        try
        {
            var sale = await Commercial.CompleteLayawayAsync(_selected!.Id, State.Register.Id);
            await State.PrintDocumentAsync(await Pos.GetSalePrintAsync(sale.Id, false));
            _message = $"Apartado entregado con la venta {sale.Number}.";
            // Refetching shows the delivered state and sale number, which also hides the deliver
            // button.
            _selected = await Commercial.GetLayawayAsync(_selected!.Id);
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

    private async Task PrintLayawayAsync()
    {
        _busy = true;
        State.Error = null;
        try
        {
            await State.PrintDocumentAsync(await Commercial.GetLayawayPrintAsync(_selected!.Id));
            _message = "Apartado enviado a la impresora.";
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

    /// <summary>Reprints the receipt of a deposit.</summary>
    private async Task PrintReceiptAsync(Guid receiptId)
    {
        State.Error = null;
        try
        {
            await State.PrintDocumentAsync(await Commercial.GetReceiptPrintAsync(receiptId));
            _message = "Recibo enviado a la impresora.";
        }
        catch (ApiException ex)
        {
            State.Error = ex.Message;
        }
    }
}
