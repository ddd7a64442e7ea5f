/*
 * Shows one year's income, costs, expenses and result from the ledger client, and lets a user with
 * the permission close or reverse that year and reopen the books from a chosen date. LoadAsync
 * fills _status and _lock when the dialog opens and each time the year changes. The close, reverse
 * and reopen handlers each ask for confirmation first, then replace _status or _lock with what the
 * server returns. _busy disables the action buttons while a call runs, and _error carries the last
 * ApiException message to the error notice. BuildRenderTree builds the markup by hand and hands
 * RenderContent and RenderActions to MudDialog as its two fragments.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// Cierre anual: muestra ingresos, costos, gastos y el resultado del año con
/// la cuenta a la que va, y deja cerrarlo o reversarlo.
///
/// Quien no tiene el permiso ve el mismo recuadro, en modo solo mirar: saber
/// si el año está cerrado es información contable, no secreto.
/// </summary>
public class YearCloseDialog : ComponentBase
{
    /// <summary>
    /// Icon markup passed unchanged to the chip's Icon parameter and to the close-year button's
    /// StartIcon.
    /// </summary>
    private const string LockIcon =
        "<g fill=\"none\"><path d=\"M0 0h24v24H0V0z\"/><path d=\"M0 0h24v24H0V0z\" opacity=\".87\"/></g><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM9 8V6c0-1.66 1.34-3 3-3s3 1.34 3 3v2H9z\"/>";
    /// <summary>
    /// Icon markup used as the StartIcon of the reverse button.
    /// </summary>
    private const string UndoIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12.5 8c-2.65 0-5.05.99-6.9 2.6L3.71 8.71C3.08 8.08 2 8.52 2 9.41V15c0 .55.45 1 1 1h5.59c.89 0 1.34-1.08.71-1.71l-1.91-1.91c1.39-1.16 3.160-1.88 5.12-1.88 3.16 0 5.89 1.84 7.19 4.5.27.56.91.84 1.5.64.71-.23 1.07-1.04.75-1.72C20.23 10.42 16.65 8 12.5 8z\"/>";

    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private ILedgerClient Ledger { get; set; } = null!;
    /// <summary>
    /// The dialog instance that MudBlazor cascades to the content it hosts; the close-window button
    /// calls Close on it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// This only hides the close, reverse and reopen buttons. The figures, the closed chip, the
    /// lock date and the errors render for every user.
    /// </summary>
    private bool CanManage => Session.Has("accounting.export");

    /// <summary>Por omisión, el año anterior.</summary>
    private int _year = DateTime.Today.Year - 1;
    /// <summary>El actual y los siete anteriores.</summary>
    private static IEnumerable<int> Years =>
        Enumerable.Range(0, 8).Select(i => DateTime.Today.Year - i);

    /// <summary>
    /// Null while loading. RenderContent then shows a progress bar instead of the figures, and
    /// RenderActions shows only the close-window button.
    /// </summary>
    private YearCloseDto? _status;
    /// <summary>Hasta qué día está congelada la contabilidad (el cierre del año o una exportación que cerró el periodo).</summary>
    private AccountingLockDto? _lock;
    /// <summary>
    /// The date picked for reopening. The Reabrir button stays disabled while it is null, and a
    /// successful reopen clears it.
    /// </summary>
    private DateTime? _reopenFrom;
    private string? _error;
    /// <summary>
    /// True while a close, reverse or reopen call runs; those buttons are disabled so a second
    /// click can't send another request.
    /// </summary>
    private bool _busy;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task YearChangedAsync(int year)
    {
        // Set before loading because LoadAsync reads _year.
        _year = year;
        await LoadAsync();
    }

    /// <summary>El estado del año — cerrado o no, por qué, y la cifra que se va a cruzar.</summary>
    private async Task LoadAsync()
    {
        // Clearing _status first brings back the progress bar during the fetch. _lock is not
        // cleared, so the previous lock line stays on screen until the new value arrives. If the
        // lock call throws, _status already holds the new year's figures.
        _status = null; _error = null;
        try { _status = await Ledger.GetYearCloseAsync(_year); _lock = await Ledger.GetAccountingLockAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>Reabre los libros desde el día elegido: quedan cerrados hasta el día anterior.</summary>
    private async Task ReopenAsync()
    {
        // The button is disabled without a date; this guard also keeps the method from running
        // with none.
        if (_reopenFrom is not { } picked) return;
        var from = DateOnly.FromDateTime(picked);
        // Compared with true so that both a false and a null answer from the confirmation leave
        // without calling the server.
        if (await ConfirmDialogs.ConfirmAsync(Dialogs, "Reabrir la contabilidad",
            $"¿Reabrir la contabilidad desde el {from:dd/MM/yyyy}?", "Reabrir") != true) return;

        _busy = true; _error = null;
        // _reopenFrom is cleared only on success, so after an error the same date is still picked
        // for a retry.
        try { _lock = await Ledger.ReopenAccountingAsync(new ReopenAccountingRequest(from)); _reopenFrom = null; }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task CloseYearAsync()
    {
        // Nothing to close until the status has loaded; the confirmation text is built from its
        // figures.
        if (_status is null) return;

        // A zero result counts as utilidad. Example: Result -1500 gives "con pérdida de" followed
        // by Money(1500), since the amount is shown as an absolute value.
        var tipo = _status.Result >= 0 ? "utilidad" : "pérdida";
        if (await ConfirmDialogs.ConfirmAsync(Dialogs, "Cierre anual",
            $"¿Cerrar el año {_year} con {tipo} de {PosState.Money(Math.Abs(_status.Result))}?",
            "Cerrar el año") != true) return;

        await RunAsync(() => Ledger.CloseYearAsync(new YearCloseRequest(_year)));
    }

    private async Task ReverseAsync()
    {
        if (await ConfirmDialogs.ConfirmAsync(Dialogs, "Reversar cierre",
            $"¿Reversar el cierre del año {_year}?",
            "Reversar") != true) return;

        await RunAsync(() => Ledger.ReverseYearCloseAsync(new YearCloseRequest(_year)));
    }

    /// <summary>
    /// Shared by close and reverse. It replaces _status with the returned DTO, then fetches the
    /// lock again so the lock line and the reopen picker match the new state. On failure _status
    /// keeps its previous value and only _error changes.
    /// </summary>
    private async Task RunAsync(Func<Task<YearCloseDto>> action)
    {
        _busy = true; _error = null;
        try { _status = await action(); _lock = await Ledger.GetAccountingLockAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blazor diffs the tree by these sequence numbers, so each call site keeps its own fixed
        // number, including those inside the fragments.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(64, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    /// <summary>El selector de año, las cifras del año y el aviso de error.</summary>
    private void RenderContent(RenderTreeBuilder b)
    {
        // Year selector showing _year; choosing a value calls YearChangedAsync, which reloads the
        // status for that year.
        b.OpenComponent<MudSelect<int>>(2);
        b.AddComponentParameter(3, "Value", _year);
        b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<int>(this, YearChangedAsync));
        b.AddComponentParameter(5, "Label", "Año");
        b.AddComponentParameter(6, "Variant", Variant.Outlined);
        b.AddComponentParameter(7, "Margin", Margin.Dense);
        b.AddComponentParameter(8, "Class", "mb-3");
        b.AddComponentParameter(9, "Style", "max-width:160px");
        b.AddAttribute(10, "ChildContent", (RenderFragment)(items =>
        {
            // If today's year is Y, the items run from Y down to Y-7, which includes the default
            // Y-1.
            foreach (var y in Years)
            {
                items.OpenComponent<MudSelectItem<int>>(11);
                items.AddComponentParameter(12, "Value", y);
                items.AddAttribute(13, "ChildContent", (RenderFragment)(t => t.AddContent(14, y)));
                items.CloseComponent();
            }
        }));
        b.CloseComponent();

        if (_status is null)
        {
            b.OpenComponent<MudProgressLinear>(15);
            b.AddComponentParameter(16, "Indeterminate", true);
            b.AddComponentParameter(17, "Color", Color.Primary);
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<MudSimpleTable>(18);
            b.AddComponentParameter(19, "Dense", true);
            b.AddComponentParameter(20, "Elevation", 0);
            b.AddComponentParameter(21, "Class", "nx-grid");
            b.AddAttribute(22, "ChildContent", (RenderFragment)RenderFigures);
            b.CloseComponent();

            // The chip appears only for a closed year; an open year shows just the figures.
            if (_status.Closed)
            {
                b.OpenComponent<MudChip<string>>(53);
                b.AddComponentParameter(54, "Icon", LockIcon);
                b.AddComponentParameter(55, "Color", (Color?)Color.Success);
                b.AddComponentParameter(56, "Variant", (Variant?)Variant.Text);
                b.AddComponentParameter(57, "Class", "mt-3");
                b.AddAttribute(58, "ChildContent", (RenderFragment)(t =>
                {
                    t.AddMarkupContent(59, "Cerrado");
                    // ClosedUtc goes through BusinessTime.ToBusinessTime before formatting. Each
                    // missing part is left out, so with both present the chip reads Cerrado, then
                    // "el" and the day, then "por" and the name.
                    t.AddContent(60, _status.ClosedUtc is { } closed
                        ? $" el {BusinessTime.ToBusinessTime(closed):dd/MM/yyyy}"
                        : "");
                    t.AddContent(61, _status.ClosedBy is { } by ? " por " + by : "");
                }));
                b.CloseComponent();
            }
        }

        // Does not depend on _status, and shows for every user once the lock has loaded; only the
        // reopen controls below need the permission.
        if (_lock?.ClosedThrough is { } through)
        {
            b.OpenElement(100, "div");
            b.AddAttribute(101, "class", "d-flex flex-wrap gap-3 align-center mt-3");
            b.OpenComponent<MudText>(102);
            b.AddAttribute(103, "ChildContent", (RenderFragment)(t => t.AddContent(104, $"Contabilidad cerrada hasta el {through:dd/MM/yyyy}.")));
            b.CloseComponent();
            if (CanManage)
            {
                b.OpenComponent<MudDatePicker>(105);
                b.AddComponentParameter(106, "Label", "Reabrir desde");
                b.AddComponentParameter(107, "Variant", Variant.Outlined);
                b.AddComponentParameter(108, "Margin", Margin.Dense);
                b.AddComponentParameter(109, "DateFormat", "dd/MM/yyyy");
                // through is the last locked day, so the picker allows no reopen date after it.
                b.AddComponentParameter(110, "MaxDate", (DateTime?)through.ToDateTime(TimeOnly.MinValue));
                b.AddComponentParameter(112, "Date", _reopenFrom);
                b.AddComponentParameter(113, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _reopenFrom = v));
                b.CloseComponent();
                b.OpenComponent<MudButton>(114);
                b.AddComponentParameter(115, "Variant", Variant.Outlined);
                b.AddComponentParameter(116, "Color", Color.Warning);
                b.AddComponentParameter(117, "Disabled", _busy || _reopenFrom is null);
                b.AddComponentParameter(118, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReopenAsync));
                b.AddAttribute(119, "ChildContent", (RenderFragment)(c => c.AddContent(120, "Reabrir")));
                b.CloseComponent();
            }
            b.CloseElement();
        }

        // Always rendered and handed _error, which is null when there is nothing to report.
        b.OpenComponent<ErrorNotice>(62);
        b.AddComponentParameter(63, "Message", _error);
        b.CloseComponent();
    }

    /// <summary>Ingresos, costos, gastos y el resultado con su cuenta.</summary>
    private void RenderFigures(RenderTreeBuilder t)
    {
        // Only reached from the branch of RenderContent where _status is not null.
        var status = _status!;

        t.OpenElement(23, "tbody");

        t.OpenElement(24, "tr");
        t.AddMarkupContent(25, "<td>Ingresos</td>");
        t.OpenElement(26, "td");
        t.AddAttribute(27, "style", "text-align:right");
        t.AddContent(28, PosState.Money(status.Income));
        t.CloseElement();
        t.CloseElement();

        t.OpenElement(30, "tr");
        t.AddMarkupContent(31, "<td>Costos</td>");
        t.OpenElement(32, "td");
        t.AddAttribute(33, "style", "text-align:right");
        t.AddContent(34, PosState.Money(status.Costs));
        t.CloseElement();
        t.CloseElement();

        t.OpenElement(36, "tr");
        t.AddMarkupContent(37, "<td>Gastos</td>");
        t.OpenElement(38, "td");
        t.AddAttribute(39, "style", "text-align:right");
        t.AddContent(40, PosState.Money(status.Expenses));
        t.CloseElement();
        t.CloseElement();

        t.OpenElement(42, "tr");
        t.OpenElement(43, "td");
        t.OpenElement(44, "strong");
        // The sign picks the label and the amount cell shows the absolute value. Example: Result
        // -200 reads "Pérdida a la cuenta" plus the account, with 200 on the right.
        t.AddContent(45, status.Result >= 0 ? "Utilidad" : "Pérdida");
        t.AddContent(46, " a la cuenta ");
        t.AddContent(47, status.Account);
        t.CloseElement();
        t.CloseElement();
        t.OpenElement(49, "td");
        t.AddAttribute(50, "style", "text-align:right");
        t.OpenElement(51, "strong");
        t.AddContent(52, PosState.Money(Math.Abs(status.Result)));
        t.CloseElement();
        t.CloseElement();
        t.CloseElement();

        t.CloseElement();
    }

    /// <summary>Cerrar la ventana y, con el permiso, cerrar o reversar el año.</summary>
    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(65);
        b.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
        b.AddAttribute(67, "ChildContent", (RenderFragment)(t => t.AddContent(68, "Cerrar ventana")));
        b.CloseComponent();

        // Without the permission, or before the status has loaded, the close-window button is the
        // only action.
        if (!CanManage || _status is null) return;

        if (_status.Closed)
        {
            // The tooltip shows the ReverseBlocked text and is disabled when that text is null, so
            // no empty tooltip appears.
            b.OpenComponent<MudTooltip>(69);
            b.AddComponentParameter(70, "Text", _status.ReverseBlocked ?? "");
            b.AddComponentParameter(71, "Disabled", _status.ReverseBlocked == null);
            b.AddAttribute(72, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenComponent<MudButton>(73);
                t.AddComponentParameter(74, "Variant", Variant.Outlined);
                t.AddComponentParameter(75, "Color", Color.Warning);
                t.AddComponentParameter(76, "StartIcon", UndoIcon);
                // Disabled while a call runs or when the status says the year can't be reversed.
                t.AddComponentParameter(77, "Disabled", _busy || !_status.CanReverse);
                t.AddComponentParameter(78, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReverseAsync));
                t.AddAttribute(79, "ChildContent", (RenderFragment)(c => c.AddContent(80, "Reversar el cierre")));
                t.CloseComponent();
            }));
            b.CloseComponent();
        }
        else
        {
            // Same pattern as the reverse branch, using CloseBlocked as the tooltip text and
            // CanClose for the button.
            b.OpenComponent<MudTooltip>(81);
            b.AddComponentParameter(82, "Text", _status.CloseBlocked ?? "");
            b.AddComponentParameter(83, "Disabled", _status.CloseBlocked == null);
            b.AddAttribute(84, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenComponent<MudButton>(85);
                t.AddComponentParameter(86, "Variant", Variant.Filled);
                t.AddComponentParameter(87, "Color", Color.Primary);
                t.AddComponentParameter(88, "StartIcon", LockIcon);
                t.AddComponentParameter(89, "Disabled", _busy || !_status.CanClose);
                t.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseYearAsync));
                t.AddAttribute(91, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(92, "Cerrar el año")));
                t.CloseComponent();
            }));
            b.CloseComponent();
        }
    }
}
