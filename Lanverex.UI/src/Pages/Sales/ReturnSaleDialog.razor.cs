/*
 * Returns part or all of a sale through a MudBlazor dialog whose markup is built by hand in
 * BuildRenderTree. On open it loads the registers that have an open shift and picks a default one.
 * It also picks customer credit as the refund method when the sale was paid only that way. The
 * numeric fields, the serial picker and the "return all" button all write the per-line quantities
 * into _qty and the chosen serials into _serials, and every render reads them back, including the
 * refund total. SaveAsync validates that state, asks for supervisor approval, sends a
 * ReturnRequest and closes the dialog with the server's result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using System.Globalization;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Devuelve parte (o toda) de una venta.
/// </summary>
public class ReturnSaleDialog : ComponentBase
{
    /// <summary>Lo que se devuelve de cada línea.</summary>
    private readonly Dictionary<int, decimal?> _qty = new();

    /// <summary>
    /// Las series que vuelven, por línea serializada: el registro dice <em>qué</em> aparato es y no
    /// solo cuántos.
    /// </summary>
    private readonly Dictionary<int, List<string>> _serials = new();

    /// <summary>
    /// Required before saving; it is trimmed in the request but goes untrimmed into the supervisor
    /// prompt text.
    /// </summary>
    private string _reason = string.Empty;
    /// <summary>
    /// Starts as cash; OnInitializedAsync may switch it to customer credit, and the select in
    /// RenderOptions can change it afterwards.
    /// </summary>
    private PayMethod _method = PayMethod.Cash;

    /// <summary>
    /// Las cajas con turno abierto, de las que puede salir la devolución. Sin lista si no se pudieron leer.
    /// </summary>
    private IReadOnlyList<RegisterStatusDto>? _registers;
    /// <summary>
    /// Id of the register the refund comes from. It stays null when the registers could not be read
    /// or none has an open shift, and SaveAsync treats those two cases differently.
    /// </summary>
    private Guid? _register;
    /// <summary>
    /// Shown by ErrorNotice at the bottom of the content; each save attempt clears it first.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True only while ReturnAsync is in flight; it disables the save button so one click cannot
    /// register two returns.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog; Close hands the result to whoever opened this
    /// dialog, and Cancel is used by the Cancel button.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>La venta que se devuelve.</summary>
    [Parameter, EditorRequired] public SaleDto Sale { get; set; } = null!;

    /// <summary>
    /// Services used by SaveAsync (approval, the return call, the success toast) and by
    /// SerialsAsync (the serial picker).
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private SupervisorPrompt Supervisor { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private IPosClient Pos { get; set; } = null!;

    /// <summary>
    /// Lo que sale de la caja, redondeado a unidades por línea.
    /// </summary>
    private decimal Refund => Sale.Lines.Sum(l => l.Quantity == 0m
        ? 0m
        : Math.Round(l.Total / l.Quantity * (_qty.GetValueOrDefault(l.LineNo) ?? 0m)));

    /// <summary>
    /// Runs once before the first useful render, so the register select and the default method are
    /// ready when the user starts editing.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Only registers with an open shift are kept. The sale's own register is preferred by
            // name, otherwise the first open one is used, and if none is open _register stays
            // null.
            var registers = await Pos.GetRegisterStatusAsync();
            _registers = registers.Where(r => r.Open is not null).ToList();
            _register = (_registers.FirstOrDefault(r => r.Name == Sale.Register)
                         ?? _registers.FirstOrDefault())?.RegisterId;
        }
        catch (ApiException) { _registers = null; } // sin él, el backend avisa al guardar

        // Lo que se compró aplazado en cuenta no hay dinero al que devolverlo: va a la cuenta del cliente.
        if (Sale.Payments.All(p => p.Method == PayMethod.CustomerCredit))
        {
            // All is also true when the sale has no payments at all, so such a sale starts on
            // customer credit too.
            _method = PayMethod.CustomerCredit;
        }
    }

    /// <summary>
    /// Stores a quantity that is clamped to what is still returnable and cut to at most three
    /// decimals through the "0.###" invariant format, so it matches the field's display. For
    /// example, with 5 sold, 2 already returned and 4.12345 typed, max is 3 and 3 is stored. Zero,
    /// negative or empty input stores null rather than removing the key, and SaveAsync skips it.
    /// </summary>
    private void SetQty(SaleLineDto line, decimal? value)
    {
        var max = line.Quantity - line.Returned;
        _qty[line.LineNo] = value is > 0 ? decimal.Parse(Math.Min(value.Value, max).ToString("0.###", CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Todo lo que le queda. También se llevan sus series.</summary>
    private void ReturnAll()
    {
        // Lines with nothing left are skipped. Serialized lines get the full remaining quantity
        // plus every returnable serial, so the count check in SaveAsync passes only if those two
        // numbers agree.
        foreach (var l in Sale.Lines.Where(l => l.Quantity > l.Returned))
        {
            SetQty(l, l.Quantity - l.Returned);
            if (HasSerials(l)) _serials[l.LineNo] = l.ReturnableSerials.ToList();
        }
    }

    /// <summary>La línea se vendió con series: se eligen los aparatos, no la cantidad.</summary>
    private static bool HasSerials(SaleLineDto l) => l.Serials is { Count: > 0 };

    /// <summary>
    /// Returns an empty list for lines with no chosen serials, so render code can read Count
    /// without a null check.
    /// </summary>
    private List<string> SerialsOf(int lineNo) => _serials.GetValueOrDefault(lineNo) ?? [];

    /// <summary>
    /// Opens the serial picker preloaded with the current choice and limited to the units still
    /// returnable. The cast to int drops any fraction of that remaining quantity.
    /// </summary>
    private async Task SerialsAsync(SaleLineDto l)
    {
        var d = await Dialogs.ShowAsync<SerialPickDialog>("Series o IMEI",
            new DialogParameters<SerialPickDialog>
            {
                { x => x.ProductName, l.Name },
                { x => x.Choices, l.ReturnableSerials },
                { x => x.Initial, SerialsOf(l.LineNo) },
                { x => x.Max, (int)(l.Quantity - l.Returned) },
                // El tono del cuadro: aquí se eligen qué aparatos vuelven.
                { x => x.ChosenTitle, "Se devuelven" },
            },
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, BackdropClick = false });
        var r = await d.Result;

        // A cancelled picker, a missing result or data that is not a string list leaves both
        // dictionaries exactly as they were.
        if (r is null || r.Canceled || r.Data is not List<string> chosen) return;

        // Choosing nothing drops the line entirely, so neither a quantity nor an empty serial list
        // reaches SaveAsync.
        if (chosen.Count == 0)
        {
            // Sin nada elegido no se devuelve el producto.
            _serials.Remove(l.LineNo);
            _qty.Remove(l.LineNo);
            return;
        }

        // The quantity is derived from the serials, so three chosen devices mean a quantity of 3
        // no matter what was set before.
        _serials[l.LineNo] = chosen;
        _qty[l.LineNo] = chosen.Count; // una unidad por aparato
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: at least one line, a reason, then the
    /// register, then the serial counts. Supervisor approval is asked for only once everything is
    /// valid, and the request is sent only when approval succeeds.
    /// </summary>
    private async Task SaveAsync()
    {
        _error = null;
        // Null and zero entries are filtered out, since the comparison with a null decimal is
        // false. Serials are attached only when the list is non-empty and are sent as null
        // otherwise.
        var lines = _qty
            .Where(q => q.Value > 0)
            .Select(q => new ReturnLineInput(q.Key, q.Value!.Value,
                _serials.TryGetValue(q.Key, out var s) && s.Count > 0 ? s : null))
            .ToList();
        if (lines.Count == 0) { _error = "Indique qué productos y cuántos se devuelven."; return; }
        if (string.IsNullOrWhiteSpace(_reason)) { _error = "Escriba el motivo de la devolución."; return; }

        // A list that was read but came back empty means no shift is open anywhere. A null list
        // means the read failed, so both register checks are skipped and a null register is sent.
        if (_registers is { Count: 0 }) { _error = "No hay ninguna caja con turno abierto. Abra un turno para registrar la devolución."; return; }
        if (_registers is not null && _register is null) { _error = "Elija la caja de la que sale la devolución."; return; }

        // Las líneas con series se devuelven por aparato: la cantidad tiene que coincidir con las series elegidas.
        foreach (var l in lines.Where(l => Sale.Lines.First(s => s.LineNo == l.LineNo).Serials is { Count: > 0 }))
        {
            if ((l.Serials?.Count ?? 0) != l.Quantity)
            {
                _error = $"Elija las {PosState.Qty(l.Quantity)} series que se devuelven de {Sale.Lines.First(s => s.LineNo == l.LineNo).Name}.";
                return;
            }
        }

        // Approval is checked under the "sales.void" key, with the sale number and reason as the
        // prompt text. The supervisor id it returns travels with the request.
        var (ok, supervisorId) = await Supervisor.EnsureAsync("sales.void", $"Devolución sobre {Sale.Number}: " + _reason, reason: _reason);
        // A declined or dismissed approval ends the save silently and leaves the dialog open with
        // the user's input intact.
        if (!ok) return;

        _busy = true;
        try
        {
            // Sends the trimmed reason, the chosen method and the register id, which may be null.
            var result = await Pos.ReturnAsync(new ReturnRequest(Sale.Id, _reason.Trim(), lines, _method, supervisorId, _register));
            Snackbar.Add($"Devolución {result.Number} registrada por {PosState.Money(result.Total)}.", Severity.Success);
            // Closes the dialog and hands the server's ReturnResult-like payload back as the
            // dialog data, so the caller can refresh the sale.
            MudDialog.Close(DialogResult.Ok(result));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// The markup is built by hand; sequence numbers are fixed per code position so the renderer
    /// can match frames between renders. Content and action buttons go to the two MudDialog slots.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.body2);
        b.AddComponentParameter(2, "Class", "nx-text-muted mb-3");
        b.AddAttribute(3, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(0, "Venta ");
            t.AddContent(1, Sale.Number);
            t.AddContent(2, " · ");
            // The issue time is converted with BusinessTime before formatting; the AM/PM
            // designator comes from the current culture because no culture is passed.
            t.AddContent(3, BusinessTime.ToBusinessTime(Sale.IssuedUtc).ToString("dd/MM/yyyy h:mm tt"));
            t.AddContent(4, " · ");
            t.AddContent(5, Sale.Register);
            t.AddContent(6, " · ");
            t.AddContent(7, Sale.CustomerName);
            t.AddContent(8, " · Total ");
            t.AddContent(9, PosState.Money(Sale.Total));
        }));
        b.CloseComponent();

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "d-flex align-center justify-space-between mb-1");
        b.OpenComponent<MudText>(12);
        b.AddComponentParameter(13, "Typo", Typo.subtitle2);
        b.AddAttribute(14, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Qué se devuelve")));
        b.CloseComponent();
        b.OpenComponent<MudButton>(15);
        b.AddComponentParameter(16, "Size", Size.Small);
        b.AddComponentParameter(17, "Variant", Variant.Text);
        b.AddComponentParameter(18, "Color", Color.Primary);
        // Runs ReturnAll, which fills every line with what remains and every serialized line with
        // all of its returnable serials.
        b.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReturnAll));
        b.AddAttribute(20, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Devolver todo")));
        b.CloseComponent();
        b.CloseElement();

        b.OpenComponent<MudSimpleTable>(21);
        b.AddComponentParameter(22, "Dense", true);
        b.AddComponentParameter(23, "Elevation", 0);
        b.AddComponentParameter(24, "Class", "nx-return-lines");
        b.AddAttribute(25, "ChildContent", (RenderFragment)RenderLines);
        b.CloseComponent();

        b.OpenComponent<MudGrid>(26);
        b.AddComponentParameter(27, "Spacing", 2);
        b.AddComponentParameter(28, "Class", "mt-3");
        b.AddAttribute(29, "ChildContent", (RenderFragment)RenderOptions);
        b.CloseComponent();

        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "nx-return-total mt-3");
        b.AddMarkupContent(32, "<span>Se devuelve al cliente</span>");
        b.OpenElement(33, "strong");
        // Refund is recomputed on every render, so the total follows each quantity or serial
        // change. Each line's share is rounded to whole units, and midpoints go to the even unit.
        // For example, a 100 line of 3 units returning 2 gives 66.67, which rounds to 67.
        b.AddContent(34, PosState.Money(Refund));
        b.CloseElement();
        b.CloseElement();

        b.OpenComponent<ErrorNotice>(35);
        b.AddComponentParameter(36, "Message", _error);
        b.CloseComponent();
    }

    private void RenderLines(RenderTreeBuilder b)
    {
        b.AddMarkupContent(0, "<thead><tr><th>Producto</th><th>Vendido</th><th>Ya devuelto</th><th>Precio</th><th style=\"width:190px\">A devolver</th></tr></thead>");
        b.OpenElement(1, "tbody");
        // Every row reuses the same sequence numbers and no key is set, so rows are matched by
        // position across renders.
        foreach (var line in Sale.Lines)
        {
            var left = line.Quantity - line.Returned;
            b.OpenElement(2, "tr");
            // Rows with nothing left to return are muted but still listed, so the user sees what
            // was already returned.
            b.AddAttribute(3, "class", left <= 0m ? "nx-text-muted" : "");

            b.OpenElement(4, "td");
            b.AddContent(5, line.Name);
            b.AddContent(6, " ");
            b.OpenElement(7, "span");
            b.AddAttribute(8, "class", "nx-text-muted");
            b.AddContent(9, line.Code);
            b.CloseElement();
            // Chosen serials appear as chips under the product name, for any line that has some.
            var chosen = SerialsOf(line.LineNo);
            if (chosen.Count > 0)
            {
                b.OpenElement(10, "div");
                b.AddAttribute(11, "class", "d-flex flex-wrap gap-1 mt-1");
                foreach (var s in chosen)
                {
                    b.OpenComponent<MudChip<string>>(12);
                    b.AddComponentParameter(13, "Size", Size.Small);
                    b.AddComponentParameter(14, "Variant", Variant.Outlined);
                    b.AddAttribute(15, "ChildContent", (RenderFragment)(c => c.AddContent(0, s)));
                    b.CloseComponent();
                }
                b.CloseElement();
            }
            b.CloseElement();

            b.OpenElement(16, "td");
            b.AddContent(17, PosState.Qty(line.Quantity));
            b.AddContent(18, " ");
            b.AddContent(19, line.Unit);
            b.CloseElement();

            b.OpenElement(20, "td");
            b.AddContent(21, line.Returned > 0m ? PosState.Qty(line.Returned) : "—");
            b.CloseElement();

            b.OpenElement(22, "td");
            b.AddAttribute(23, "class", "nx-money");
            // The unit price is derived from the line total, with a guard against dividing by a
            // zero quantity.
            b.AddContent(24, PosState.Money(line.Quantity == 0m ? 0m : line.Total / line.Quantity));
            b.CloseElement();

            b.OpenElement(25, "td");
            // Serialized lines take their quantity only from the picker, which shows the chosen
            // count. Other lines get a numeric field limited to what remains, and fully returned
            // lines show a label.
            if (left > 0m && HasSerials(line))
            {
                b.OpenElement(26, "div");
                b.AddAttribute(27, "class", "d-flex align-center gap-2");
                b.OpenElement(28, "strong");
                b.AddContent(29, SerialsOf(line.LineNo).Count);
                b.CloseElement();
                b.OpenComponent<MudButton>(30);
                b.AddComponentParameter(31, "Size", Size.Small);
                b.AddComponentParameter(32, "Variant", Variant.Outlined);
                b.AddComponentParameter(33, "Color", Color.Primary);
                b.AddComponentParameter(34, "StartIcon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M9.5,6.5v3h-3v-3H9.5 M11,5H5v6h6V5L11,5z M9.5,14.5v3h-3v-3H9.5 M11,13H5v6h6V13L11,13z M17.5,6.5v3h-3v-3H17.5 M19,5h-6v6 h6V5L19,5z M13,13h1.5v1.5H13V13z M14.5,14.5H16V16h-1.5V14.5z M16,13h1.5v1.5H16V13z M13,16h1.5v1.5H13V16z M14.5,17.5H16V19h-1.5 V17.5z M16,16h1.5v1.5H16V16z M17.5,14.5H19V16h-1.5V14.5z M17.5,17.5H19V19h-1.5V17.5z M21,7L21,7c-0.55,0-1-0.45-1-1V4h-2 c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h3c0.55,0,1,0.45,1,1v3C22,6.55,21.55,7,21,7z M22,21v-3c0-0.55-0.45-1-1-1h0 c-0.55,0-1,0.45-1,1v2h-2c-0.55,0-1,0.45-1,1v0c0,0.55,0.45,1,1,1h3C21.55,22,22,21.55,22,21z M3,22h3c0.55,0,1-0.45,1-1v0 c0-0.55-0.45-1-1-1H4v-2c0-0.55-0.45-1-1-1h0c-0.55,0-1,0.45-1,1v3C2,21.55,2.45,22,3,22z M2,3v3c0,0.55,0.45,1,1,1h0 c0.55,0,1-0.45,1-1V4h2c0.55,0,1-0.45,1-1v0c0-0.55-0.45-1-1-1H3C2.45,2,2,2.45,2,3z\"/>");
                // The lambda captures this row's line, so each button opens the picker for its own
                // row.
                b.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SerialsAsync(line)));
                // The label switches once serials have been chosen for the line.
                b.AddAttribute(36, "ChildContent", (RenderFragment)(c => c.AddContent(0, SerialsOf(line.LineNo).Count == 0 ? "Elegir series" : "Cambiar series")));
                b.CloseComponent();
                b.CloseElement();
            }
            else if (left > 0m)
            {
                b.OpenComponent<MudNumericField<decimal?>>(37);
                b.AddComponentParameter(38, "Value", _qty.GetValueOrDefault(line.LineNo));
                // Every edit goes through SetQty, so clamping and rounding apply even when the
                // field's own Min and Max are bypassed.
                b.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => SetQty(line, v)));
                b.AddComponentParameter(40, "Min", (decimal?)0m);
                b.AddComponentParameter(41, "Max", (decimal?)left);
                b.AddComponentParameter(42, "Format", "0.###");
                b.AddComponentParameter(43, "Variant", Variant.Outlined);
                b.AddComponentParameter(44, "Margin", Margin.Dense);
                b.AddComponentParameter(45, "HideSpinButtons", true);
                b.AddComponentParameter(46, "Placeholder", "0");
                b.AddComponentParameter(47, "aria-label", "Cantidad a devolver de " + line.Name);
                b.CloseComponent();
            }
            else
            {
                b.AddMarkupContent(48, "<span>Devuelto</span>");
            }
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Three grid items: the reason over the full width, then the refund method and the register
    /// side by side from small screens up.
    /// </summary>
    private void RenderOptions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudItem>(0);
        b.AddComponentParameter(1, "xs", 12);
        b.AddAttribute(2, "ChildContent", (RenderFragment)(i =>
        {
            i.OpenComponent<MudTextField<string>>(0);
            i.AddComponentParameter(1, "Label", "Motivo *");
            i.AddComponentParameter(2, "Variant", Variant.Outlined);
            i.AddComponentParameter(3, "Margin", Margin.Dense);
            i.AddComponentParameter(4, "Lines", 2);
            i.AddComponentParameter(5, "MaxLength", 300);
            i.AddComponentParameter(6, "Value", _reason);
            // Bound to _reason; SaveAsync rejects an empty or whitespace-only value.
            i.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _reason = v));
            i.CloseComponent();
        }));
        b.CloseComponent();

        b.OpenComponent<MudItem>(3);
        b.AddComponentParameter(4, "xs", 12);
        b.AddComponentParameter(5, "sm", 6);
        b.AddAttribute(6, "ChildContent", (RenderFragment)(i =>
        {
            i.OpenComponent<MudSelect<PayMethod>>(0);
            i.AddComponentParameter(1, "Label", "Cómo se le devuelve el dinero");
            i.AddComponentParameter(2, "Variant", Variant.Outlined);
            i.AddComponentParameter(3, "Margin", Margin.Dense);
            i.AddComponentParameter(4, "Value", _method);
            i.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<PayMethod>(this, v => _method = v));
            i.AddAttribute(6, "ChildContent", (RenderFragment)(o =>
            {
                RenderSelectItem(o, 0, PayMethod.Cash, "Efectivo");
                RenderSelectItem(o, 10, PayMethod.Card, "Reverso en tarjeta");
                RenderSelectItem(o, 20, PayMethod.Transfer, "Transferencia");
                // Customer credit is offered only when the sale had at least one customer credit
                // payment; cash, card and transfer are always offered.
                if (Sale.Payments.Any(p => p.Method == PayMethod.CustomerCredit))
                {
                    RenderSelectItem(o, 30, PayMethod.CustomerCredit, "Abono a la cuenta del cliente");
                }
            }));
            i.CloseComponent();
        }));
        b.CloseComponent();

        b.OpenComponent<MudItem>(7);
        b.AddComponentParameter(8, "xs", 12);
        b.AddComponentParameter(9, "sm", 6);
        b.AddAttribute(10, "ChildContent", (RenderFragment)(i =>
        {
            // When the registers could not be read, a note replaces the select, and no register is
            // sent with the return.
            if (_registers is null)
            {
                i.OpenComponent<MudText>(0);
                i.AddComponentParameter(1, "Typo", Typo.body2);
                i.AddComponentParameter(2, "Class", "nx-text-muted mt-2");
                i.AddAttribute(3, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Sale de la caja de su turno abierto.")));
                i.CloseComponent();
                return;
            }

            i.OpenComponent<MudSelect<Guid?>>(4);
            i.AddComponentParameter(5, "Label", "Caja de la que sale *");
            i.AddComponentParameter(6, "Variant", Variant.Outlined);
            i.AddComponentParameter(7, "Margin", Margin.Dense);
            i.AddComponentParameter(8, "Value", _register);
            i.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => _register = v));
            i.AddAttribute(10, "ChildContent", (RenderFragment)(o =>
            {
                foreach (var r in _registers)
                {
                    o.OpenComponent<MudSelectItem<Guid?>>(0);
                    o.AddComponentParameter(1, "Value", (Guid?)r.RegisterId);
                    o.AddAttribute(2, "ChildContent", (RenderFragment)(c =>
                    {
                        c.AddContent(0, r.Name);
                        c.AddContent(1, " · turno de ");
                        // Open is not null here because OnInitializedAsync kept only registers
                        // with an open shift.
                        c.AddContent(2, r.Open!.OpenedBy);
                    }));
                    o.CloseComponent();
                }
            }));
            i.CloseComponent();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Uses seq, seq + 1 and seq + 2, which is why callers space their sequence numbers ten apart.
    /// </summary>
    private static void RenderSelectItem<T>(RenderTreeBuilder b, int seq, T value, string text)
    {
        b.OpenComponent<MudSelectItem<T>>(seq);
        b.AddComponentParameter(seq + 1, "Value", value);
        b.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        // Cancel closes the dialog without a result, and nothing is sent to the server.
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(2, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Cancelar")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddComponentParameter(4, "Variant", Variant.Filled);
        b.AddComponentParameter(5, "Color", Color.Error);
        b.AddComponentParameter(6, "DropShadow", false);
        b.AddComponentParameter(7, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1s-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm4 12h-4v3l-4.65-4.65c-.2-.2-.2-.51 0-.71L12 8v3h4v4z\"/>");
        b.AddComponentParameter(8, "Disabled", _busy);
        // Disabled while _busy is set, so a save cannot start again until ReturnAsync finishes or
        // fails.
        b.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        b.AddAttribute(10, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Registrar devolución")));
        b.CloseComponent();
    }
}
