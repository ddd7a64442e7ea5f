/*
 * Pays out pending tips from a register that has an open session. On init it builds one editable
 * line per settlement row with a positive Pending amount and loads the registers, preselecting the
 * register only when exactly one is active and open. The user picks a register and adjusts the
 * amounts. SaveAsync then sends the non-zero amounts, with the settlement's From/To range and the
 * chosen register, to PayTipsAsync and closes the dialog with the saved result. Any ApiException
 * message is shown in the ErrorNotice instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

public class TipPayDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter, EditorRequired] public TipSettlementDto Settlement { get; set; } = default!;

    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private IWaitersClient WaitersApi { get; set; } = default!;

    /// <summary>
    /// One row per waiter. Amount starts equal to Pending and is bound to the numeric field, while
    /// Pending stays fixed and serves as that field's Max.
    /// </summary>
    private sealed class Line
    {
        public Line(Guid? waiterId, string name, decimal pending) { WaiterId = waiterId; Name = name; Pending = pending; Amount = pending; }
        public Guid? WaiterId { get; }
        public string Name { get; }
        public decimal Pending { get; }
        public decimal Amount { get; set; }
    }

    private IReadOnlyList<RegisterAdminDto> _registers = Array.Empty<RegisterAdminDto>();
    /// <summary>
    /// The chosen register id. It stays null until one is chosen or preselected, and while it is
    /// null both SaveAsync and the Pay button are blocked.
    /// </summary>
    private Guid? _register;
    private List<Line> _lines = new();
    private string? _error;
    /// <summary>
    /// True while PayTipsAsync is running, which keeps the Pay button disabled.
    /// </summary>
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        // Built before the try, so the lines still show if loading registers fails. Rows with
        // Pending of zero or less are left out, so they are neither shown nor paid.
        _lines = Settlement.Rows.Where(r => r.Pending > 0).Select(r => new Line(r.WaiterId, r.Name, r.Pending)).ToList();
        try
        {
            _registers = await Stores.GetRegistersAsync();
            // This is the same filter the select uses for its options. With several matches
            // _register stays null and the user must choose; with none, the select is empty and
            // the message explains why.
            var open = _registers.Where(r => r.IsActive && r.HasOpenSession).ToList();
            if (open.Count == 1) _register = open[0].Id;
            if (open.Count == 0) _error = "No hay ninguna caja con turno abierto. Abra un turno para pagar las propinas en efectivo.";
        }
        catch (ApiException e) { _error = e.Message; }
    }

    private async Task SaveAsync()
    {
        // Saving without a register does nothing; the button is also disabled in that case.
        if (_register is not Guid cajaId) return;
        // Rejects any negative amount before sending. This check works on its own and does not
        // rely on the field's Min of 0.
        if (_lines.Any(l => l.Amount < 0)) { _error = "Los valores a pagar no pueden ser negativos."; return; }

        _busy = true;
        _error = null;
        try
        {
            // Amounts of zero are not sent: amounts 5000, 0 and 3000 become two payments totalling
            // 8000.
            var payments = _lines.Where(l => l.Amount > 0).Select(l => new TipPaymentInput(l.WaiterId, l.Amount)).ToList();
            var saved = await WaitersApi.PayTipsAsync(new PayTipsRequest(Settlement.From, Settlement.To, cajaId, payments));
            // Closes only after a successful call. On an ApiException the dialog stays open with
            // the message, and finally clears _busy either way.
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException e) { _error = e.Message; }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<MudDialog>(0);
        b.AddAttribute(1, "DialogContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<MudSelect<Guid?>>(2);
            b2.AddComponentParameter(3, "Label", "Caja de la que sale el dinero *");
            b2.AddComponentParameter(4, "Variant", Variant.Outlined);
            b2.AddComponentParameter(5, "Margin", Margin.Dense);
            b2.AddComponentParameter(6, "Class", "mb-3");
            b2.AddComponentParameter(7, "Value", _register);
            b2.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => _register = v));
            b2.AddAttribute(9, "ChildContent", (RenderFragment)(b3 =>
            {
                foreach (var r in _registers.Where(d => d.IsActive && d.HasOpenSession))
                {
                    b3.OpenComponent<MudSelectItem<Guid?>>(10);
                    b3.AddComponentParameter(11, "Value", (Guid?)r.Id);
                    b3.AddAttribute(12, "ChildContent", (RenderFragment)(b4 =>
                    {
                        b4.AddContent(13, r.BranchName);
                        // Separates the branch name from the register name in each option.
                        b4.AddMarkupContent(14, " · ");
                        b4.AddContent(15, r.Name);
                    }));
                    b3.CloseComponent();
                }
            }));
            b2.CloseComponent();

            b2.OpenElement(17, "div");
            b2.AddAttribute(18, "class", "nx-tip-pay");
            foreach (var row in _lines)
            {
                b2.OpenElement(19, "div");
                b2.AddAttribute(20, "class", "nx-tip-pay-row");
                b2.OpenElement(21, "span");
                b2.OpenElement(22, "b");
                b2.AddContent(23, row.Name);
                b2.CloseElement();
                b2.AddMarkupContent(24, "<br>");
                b2.OpenElement(25, "small");
                b2.AddAttribute(26, "class", "nx-text-muted");
                b2.AddContent(27, "pendiente ");
                b2.AddContent(28, PosState.Money(row.Pending));
                b2.CloseElement();
                b2.CloseElement();

                // Max is the row's pending amount, so the field caps the payment at what is owed.
                // Format N0 shows no decimals.
                b2.OpenComponent<MudNumericField<decimal>>(30);
                b2.AddComponentParameter(31, "Label", "Pagar");
                b2.AddComponentParameter(32, "Variant", Variant.Outlined);
                b2.AddComponentParameter(33, "Margin", Margin.Dense);
                b2.AddComponentParameter(34, "Min", 0m);
                b2.AddComponentParameter(35, "Max", row.Pending);
                b2.AddComponentParameter(36, "Format", "N0");
                b2.AddComponentParameter(37, "HideSpinButtons", true);
                b2.AddComponentParameter(38, "Style", "max-width:170px");
                b2.AddComponentParameter(39, "Value", row.Amount);
                // Writes the edit back into the Line, so the total and the Pay button's Disabled
                // state update on the next render.
                b2.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => row.Amount = v));
                b2.CloseComponent();
                b2.CloseElement();
            }

            b2.CloseElement();

            b2.OpenComponent<MudText>(42);
            b2.AddComponentParameter(43, "Class", "mt-3");
            b2.AddComponentParameter(44, "Align", Align.Right);
            b2.AddAttribute(45, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenElement(46, "b");
                b3.AddContent(47, "Total a pagar: ");
                // Sums every line, zeros included, from the current Amount values.
                b3.AddContent(48, PosState.Money(_lines.Sum(l => l.Amount)));
                b3.CloseElement();
            }));
            b2.CloseComponent();

            // Shows _error, which SaveAsync clears to null before each attempt.
            b2.OpenComponent<ErrorNotice>(50);
            b2.AddComponentParameter(51, "Message", _error);
            b2.CloseComponent();
        }));
        b.AddAttribute(52, "DialogActions", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<MudButton>(53);
            b2.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MudDialog.Cancel()));
            b2.AddAttribute(55, "ChildContent", (RenderFragment)(b3 => b3.AddContent(56, "Cancelar")));
            b2.CloseComponent();

            b2.OpenComponent<MudButton>(58);
            b2.AddComponentParameter(59, "Variant", Variant.Filled);
            b2.AddComponentParameter(60, "Color", Color.Primary);
            b2.AddComponentParameter(61, "Class", "nx-save-key");
            // Also disabled when every amount is zero: with amounts 0 and 0 the sum is 0, so
            // nothing can be paid.
            b2.AddComponentParameter(62, "Disabled", _busy || _register is null || _lines.Sum(l => l.Amount) <= 0);
            b2.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveAsync));
            b2.AddAttribute(64, "ChildContent", (RenderFragment)(b3 => b3.AddContent(65, "Pagar")));
            b2.CloseComponent();
        }));
        b.CloseComponent();
    }
}
