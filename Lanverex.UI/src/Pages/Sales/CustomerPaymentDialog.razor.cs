/*
 * Renders a dialog that takes a customer's payment against an account balance at a cash register,
 * and returns the payment as the dialog result. On initialization it loads the registers that have
 * an open session and the cash, card and transfer payment methods. It preselects the saved
 * register and the first method, and sets the amount to the full balance. The left section
 * summarizes the account, and the right section binds register, method, amount, card or reference
 * fields and a note to private fields. An integrated terminal can fill the card fields, and Accept
 * validates those fields and closes the dialog with a ReceivePaymentRequest built from them.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using Lanverex.UI.Theming;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Cobro de una cuenta por cobrar desde caja. El recibo sale en la caja indicada.
/// </summary>
public class CustomerPaymentDialog : ComponentBase
{
    /// <summary>
    /// Created once per dialog instance, so every request this instance builds carries the same
    /// key.
    /// </summary>
    private readonly Guid _operationKey = Guid.NewGuid();
    /// <summary>
    /// Holds only registers with an open session after initialization; when it is empty once
    /// loading ends, the form is replaced by an error notice.
    /// </summary>
    private List<RegisterAdminDto> _registers = [];
    private List<PaymentMethodDto> _methods = [];
    /// <summary>
    /// Id of the chosen register; null disables the accept button, which is what lets Accept
    /// dereference it with the null-forgiving operator.
    /// </summary>
    private Guid? _register;
    /// <summary>
    /// Stays true until initialization finishes, so the "no open register" notice is not shown
    /// while the list is still being fetched.
    /// </summary>
    private bool _loading = true;

    private PaymentMethodDto? _method;
    private decimal _amount;
    private string? _reference;
    /// <summary>
    /// The approval, brand and last-four fields are filled either by typing in the card text fields
    /// or by an approved terminal charge, and all of them are sent in the request.
    /// </summary>
    private string? _approval;
    private string? _brand;
    private string? _last4;
    private string? _note;
    private string? _error;
    /// <summary>
    /// True while a terminal charge is in progress; it disables both the terminal button and the
    /// accept button.
    /// </summary>
    private bool _busy;

    /// <summary>La mitad del saldo, redondeada, para el abono rápido.</summary>
    private decimal Half => Math.Round(Account.Balance / 2, 0);

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject] private IPaymentTerminal Terminal { get; set; } = null!;

    [Inject] private IUiPreferenceStore Prefs { get; set; } = null!;

    [Inject] private IStoreClient Stores { get; set; } = null!;

    [Parameter, EditorRequired] public CustomerAccountDto Account { get; set; } = null!;

    /// <summary>Fila de cartera del cliente. Puede faltar.</summary>
    [Parameter] public ReceivableRowDto? Row { get; set; }

    /// <summary>
    /// Recomputed on every access. It walks charges newest first and keeps adding them until their
    /// amounts cover the current balance. For example, with a balance of 150 and charges of 100, 80
    /// and 50 (newest first), it adds 100 (50 left) and 80 (−30 left), then stops, giving two rows.
    /// A balance of zero or less yields no rows, and the result is capped at eight.
    /// </summary>
    private IReadOnlyList<AccountEntryDto> Pending
    {
        get
        {
            var debt = Account.Balance;
            var rows = new List<AccountEntryDto>();
            foreach (var charge in Account.Entries.Where(e => e.Type == AccountEntryType.Charge).OrderByDescending(e => e.OccurredUtc))
            {
                if (debt <= 0) break;
                rows.Add(charge);
                debt -= charge.Amount;
            }

            return rows.Take(8).ToList();
        }
    }

    /// <summary>
    /// Most recent payment entry by time, or null when the account has none.
    /// </summary>
    private AccountEntryDto? LastPayment => Account.Entries.Where(e => e.Type == AccountEntryType.Payment)
        .OrderByDescending(e => e.OccurredUtc).FirstOrDefault();

    /// <summary>Cuánto de la deuda está por plazos, por edad de vencimiento.</summary>
    private static IEnumerable<(string Label, decimal Amount, string Class)> Aging(ReceivableRowDto r) =>
    [
        ("Sin vencer", r.NotDue, "ok"),
        ("1 a 30 días", r.Days1To30, "warn"),
        ("31 a 60 días", r.Days31To60, "late"),
        ("Más de 60", r.Over60, "late")
    ];

    /// <summary>
    /// Uses the invariant culture because the result goes into a CSS width, which needs a dot as
    /// decimal separator. For example, 25 of 200 gives "12.5%", and a total of zero or less gives
    /// "0%" instead of dividing by zero.
    /// </summary>
    private static string Pct(decimal value, decimal total) =>
        total <= 0 ? "0%" : Math.Round(value * 100 / total, 1).ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Takes the first letter of at most two space-separated words, so "ana maría lópez" gives
    /// "AM". A blank name gives an empty string.
    /// </summary>
    private static string Initials(string name) =>
        string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));

    protected override async Task OnInitializedAsync()
    {
        _amount = Account.Balance;
        try
        {
            var registers = await Stores.GetRegistersAsync();
            _registers = registers.Where(r => r.HasOpenSession).ToList();
            // Only active methods are fetched, then narrowed to cash, card and transfer in sort
            // order.
            var methods = await Stores.GetPaymentMethodsAsync();
            _methods = methods.Where(m => m.Kind is PayMethod.Cash or PayMethod.Card or PayMethod.Transfer)
                              .OrderBy(m => m.SortOrder).ToList();

            // The saved register is used only when the stored text parses as a Guid and matches
            // one of the open registers. Otherwise the first open register is chosen, or none when
            // there is no open register.
            var saved = Guid.TryParse(await Prefs.GetAsync("pos.register"), out var id) ? id : (Guid?)null;
            _register = _registers.FirstOrDefault(r => r.Id == saved)?.Id ?? _registers.FirstOrDefault()?.Id;
            _method = _methods.FirstOrDefault();
        }
        catch (ApiException ex) { _error = ex.Message; }
        // Cleared after either success or a caught API error, so the form or the no-register
        // notice can render.
        _loading = false;
    }

    /// <summary>
    /// Charges the current amount on the terminal with the label "ABONO". The busy flag is set
    /// before the call and cleared in the finally block, which locks both buttons for the duration.
    /// </summary>
    private async Task ChargeAsync()
    {
        _busy = true; _error = null;
        try
        {
            var charge = await Terminal.ChargeAsync(_amount, "ABONO");
            // On a decline only the message is shown, and any card data already typed is left as
            // it was.
            if (!charge.Approved) { _error = charge.Message; return; }
            // An approval copies the terminal's code, brand and last four digits into the bound
            // fields, so the card text boxes display them and Accept sends them.
            _approval = charge.ApprovalCode; _brand = charge.CardBrand; _last4 = charge.CardLast4;
        }
        // A terminal that cannot be reached is shown like a decline.
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Runs only when the accept button is enabled, which requires a register, a method, a positive
    /// amount and no charge in progress.
    /// </summary>
    private void Accept()
    {
        _error = null;
        // Rejects amounts above the balance with a message that shows the balance, and leaves the
        // dialog open.
        if (_amount > Account.Balance)
        {
            _error = $"El abono no puede ser mayor que lo que debe ({PosState.Money(Account.Balance)}).";
            return;
        }

        // A reference is required only for a transfer method that is flagged as needing one; other
        // method kinds skip this check.
        if (_method!.RequiresReference && _method.Kind == PayMethod.Transfer && string.IsNullOrWhiteSpace(_reference))
        {
            _error = "Digite la referencia de la transferencia."; return;
        }

        // The note is trimmed, and a blank note is sent as null. The card and reference fields are
        // sent as they currently stand.
        MudDialog.Close(DialogResult.Ok(new ReceivePaymentRequest(
            _register!.Value, _method.Kind, _amount, null, _method.Id, _reference,
            _brand, _last4, _approval, string.IsNullOrWhiteSpace(_note) ? null : _note.Trim(), _operationKey)));
    }

    /// <summary>
    /// Builds the dialog by hand: title, content and actions are passed as render fragments to
    /// MudDialog.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "nx-pay-dialog");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(3, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(4, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "nx-dialog-title");
        b.OpenComponent<MudText>(2);
        b.AddComponentParameter(3, "Typo", Typo.h6);
        // Shows the title given to the dialog instance by its caller.
        b.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, MudDialog.Title)));
        b.CloseComponent();
        b.OpenComponent<DocNumber>(5);
        // Shows a document number display for a cash receipt next to the title.
        b.AddComponentParameter(6, "Kind", (NumberedDocument?)NumberedDocument.CashReceipt);
        b.CloseComponent();
        b.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenComponent<DirtyGuard>(0);
        b.CloseComponent();
        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "nx-pay");
        // The regions scope the sequence numbers used inside RenderAccount and RenderForm, so they
        // can start at zero without clashing.
        b.OpenRegion(3);
        RenderAccount(b);
        b.CloseRegion();
        b.OpenRegion(4);
        RenderForm(b);
        b.CloseRegion();
        b.CloseElement();
    }

    private void RenderAccount(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "nx-pay-account");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "nx-pay-who");
        b.OpenElement(4, "span");
        b.AddAttribute(5, "class", "nx-avatar");
        b.AddContent(6, Initials(Account.Name));
        b.CloseElement();
        b.OpenElement(7, "div");
        b.OpenElement(8, "strong");
        b.AddContent(9, Account.Name);
        b.CloseElement();
        b.OpenElement(10, "small");
        b.AddContent(11, Account.Document);
        // Adds the phone only when a receivable row with a phone was supplied.
        b.AddContent(12, Row?.Phone is { } phone ? " · " + phone : "");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "nx-pay-balance");
        b.AddMarkupContent(15, "<span>Debe en total</span>");
        b.OpenElement(16, "strong");
        b.AddContent(17, PosState.Money(Account.Balance));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "nx-pay-facts");
        // Unlimited credit takes precedence over the limit value. Otherwise a zero or negative
        // limit is shown as "Sin cupo".
        RenderFact(b, 20, "Cupo",
            Account.UnlimitedCredit ? "Sin límite" : Account.CreditLimit > 0 ? PosState.Money(Account.CreditLimit) : "Sin cupo");
        RenderFact(b, 21, "Disponible", PosState.Money(Account.Available));
        // Overdue gets the "late" class only when it is positive; otherwise the class attribute is
        // added empty.
        RenderFact(b, 22, "Vencido", PosState.Money(Account.Overdue), Account.Overdue > 0 ? "late" : "");
        b.CloseElement();

        // The aging section appears only when a receivable row was passed and its balance is
        // positive, which also keeps Pct from seeing a zero total here.
        if (Row is { } row && row.Balance > 0)
        {
            b.OpenElement(23, "div");
            b.AddAttribute(24, "class", "nx-pay-aging");
            b.AddAttribute(25, "aria-label", "Deuda por edades");
            foreach (var (label, amount, css) in Aging(row))
            {
                b.OpenElement(26, "div");
                b.AddAttribute(27, "class", css);
                b.OpenElement(28, "span");
                b.AddContent(29, label);
                b.CloseElement();
                b.OpenElement(30, "div");
                b.AddAttribute(31, "class", "bar");
                b.OpenElement(32, "i");
                // Each bar's width is the bucket's share of the row balance. For example, 30
                // overdue of 120 gives "width:25%".
                b.AddAttribute(33, "style", "width:" + Pct(amount, row.Balance));
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(34, "b");
                b.AddContent(35, PosState.Money(amount));
                b.CloseElement();
                b.CloseElement();
            }

            b.CloseElement();
        }

        b.OpenElement(36, "div");
        b.AddAttribute(37, "class", "nx-pay-docs");
        b.AddMarkupContent(38, "<span class=\"nx-pay-title\">Cargos pendientes</span>");
        if (Pending.Count == 0)
        {
            b.AddMarkupContent(39, "<span class=\"nx-text-muted\">Sin cargos pendientes.</span>");
        }

        foreach (var entry in Pending)
        {
            // A charge counts as late when its due date is before today's local date; charges with
            // no due date are never late.
            var late = entry.DueOn is { } dueOn && dueOn < DateOnly.FromDateTime(DateTime.Today);
            b.OpenElement(40, "div");
            b.AddAttribute(41, "class", "nx-pay-doc");
            b.OpenElement(42, "span");
            b.AddAttribute(43, "class", "doc");
            b.AddContent(44, entry.Document);
            b.CloseElement();
            b.OpenElement(45, "span");
            b.AddAttribute(46, "class", "date");
            // Entry times are converted with BusinessTime before formatting as day/month/year.
            b.AddContent(47, BusinessTime.ToBusinessTime(entry.OccurredUtc).ToString("dd/MM/yyyy"));
            b.CloseElement();
            b.OpenElement(48, "span");
            b.AddAttribute(49, "class", "due " + (late ? "late" : ""));
            b.AddContent(50, entry.DueOn is { } due ? (late ? $"venció {due:dd/MM}" : $"vence {due:dd/MM}") : "");
            b.CloseElement();
            b.OpenElement(51, "b");
            b.AddContent(52, PosState.Money(entry.Amount));
            b.CloseElement();
            b.CloseElement();
        }

        if (LastPayment is { } last)
        {
            b.OpenElement(53, "span");
            b.AddAttribute(54, "class", "nx-text-muted nx-pay-last");
            b.AddMarkupContent(55, "Último abono: ");
            b.AddContent(56, PosState.Money(last.Amount));
            b.AddContent(57, " el ");
            b.AddContent(58, BusinessTime.ToBusinessTime(last.OccurredUtc).ToString("dd/MM/yyyy"));
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
    }

    private void RenderForm(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "nx-pay-form");
        // The notice replaces the whole form only after loading; during loading the form renders
        // with empty lists.
        if (_registers.Count == 0 && !_loading)
        {
            b.OpenComponent<ErrorNotice>(2);
            b.AddComponentParameter(3, "Message", "No hay ninguna caja con turno abierto. Abra un turno en la caja para recibir el abono.");
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<MudSelect<Guid?>>(4);
            b.AddComponentParameter(5, "Variant", Variant.Outlined);
            b.AddComponentParameter(6, "Margin", Margin.Dense);
            b.AddComponentParameter(7, "Label", "Caja que recibe");
            b.AddComponentParameter(8, "Value", _register);
            // The selection writes straight into the register field; the callback targets this
            // component, so it re-renders.
            b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _register = value));
            b.AddAttribute(10, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var reg in _registers)
                {
                    items.OpenComponent<MudSelectItem<Guid?>>(0);
                    items.AddComponentParameter(1, "Value", (Guid?)reg.Id);
                    items.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(0, reg.Name);
                        text.AddMarkupContent(1, " · ");
                        text.AddContent(2, reg.BranchName);
                    }));
                    items.CloseComponent();
                }
            }));
            b.CloseComponent();

            b.OpenComponent<MudSelect<PaymentMethodDto>>(11);
            b.AddComponentParameter(12, "Variant", Variant.Outlined);
            b.AddComponentParameter(13, "Margin", Margin.Dense);
            b.AddComponentParameter(14, "Value", _method);
            b.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<PaymentMethodDto>(this, m => _method = m));
            b.AddComponentParameter(16, "Label", "Medio de pago");
            // Shows the selected method by its name, and an empty string when none is selected.
            b.AddComponentParameter(17, "ToStringFunc", new Func<PaymentMethodDto?, string?>(m => m?.Name ?? string.Empty));
            b.AddComponentParameter(18, "Class", "mt-3");
            b.AddAttribute(19, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var m in _methods)
                {
                    items.OpenComponent<MudSelectItem<PaymentMethodDto>>(0);
                    items.AddComponentParameter(1, "Value", m);
                    items.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, m.Name)));
                    items.CloseComponent();
                }
            }));
            b.CloseComponent();

            b.OpenComponent<MudNumericField<decimal>>(20);
            b.AddComponentParameter(21, "Variant", Variant.Outlined);
            b.AddComponentParameter(22, "Margin", Margin.Dense);
            b.AddComponentParameter(23, "Class", "nx-amount mt-3 nx-pay-amount");
            b.AddComponentParameter(24, "Label", "Valor del abono");
            b.AddComponentParameter(25, "Min", 0m);
            // The field is limited to between zero and the balance and displayed with no decimals.
            // Immediate updates the amount on each keystroke, so the summary below follows the
            // typing.
            b.AddComponentParameter(26, "Max", Account.Balance);
            b.AddComponentParameter(27, "Format", "N0");
            b.AddComponentParameter(28, "HideSpinButtons", true);
            b.AddComponentParameter(29, "Immediate", true);
            b.AddComponentParameter(30, "Value", _amount);
            b.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => _amount = value));
            b.CloseComponent();

            b.OpenElement(32, "div");
            b.AddAttribute(33, "class", "nx-pay-quick");
            RenderQuickAmount(b, 34, "Todo el saldo", Account.Balance);
            // The half button is offered only for balances of at least 2. Half uses Math.Round's
            // default to-even rule, so 25 becomes 12 and 27 becomes 14.
            if (Account.Balance >= 2)
            {
                RenderQuickAmount(b, 35, "La mitad", Half);
            }

            // Skipped when the overdue amount equals the balance, since it would then repeat the
            // full-balance button.
            if (Account.Overdue > 0 && Account.Overdue < Account.Balance)
            {
                RenderQuickAmount(b, 36, "Lo vencido", Account.Overdue);
            }

            b.CloseElement();

            // Card methods show the approval, last-four and brand fields; the terminal button
            // appears only when the terminal reports being integrated.
            if (_method?.Kind == PayMethod.Card)
            {
                b.OpenElement(37, "div");
                b.AddAttribute(38, "class", "nx-pay-row mt-3");
                RenderTextField(b, 39, "Aprobación", 40, "nx-code", _approval, value => _approval = value);
                RenderTextField(b, 40, "Últimos 4", 4, "nx-digits", _last4, value => _last4 = value, InputMode.numeric);
                b.CloseElement();
                RenderTextField(b, 41, "Franquicia", 40, "mt-3", _brand, value => _brand = value);
                if (Terminal.IsIntegrated)
                {
                    b.OpenComponent<MudButton>(42);
                    b.AddComponentParameter(43, "Variant", Variant.Outlined);
                    b.AddComponentParameter(44, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm-1 14H5c-.55 0-1-.45-1-1v-5h16v5c0 .55-.45 1-1 1zm1-10H4V6h16v2z\"/>");
                    b.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ChargeAsync));
                    b.AddComponentParameter(46, "Disabled", _busy);
                    b.AddComponentParameter(47, "Class", "mt-2");
                    b.AddAttribute(48, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(0, "Cobrar en ");
                        text.AddContent(1, Terminal.Name);
                    }));
                    b.CloseComponent();
                }
            }
            else if (_method is not null && _method.Kind != PayMethod.Cash)
            {
                RenderTextField(b, 49, "Referencia de la transferencia", 60, "mt-3", _reference, value => _reference = value,
                    required: _method.RequiresReference);
            }

            RenderTextField(b, 50, "Nota (motivo u observación)", 200, "mt-3", _note, value => _note = value);

            b.OpenElement(51, "div");
            b.AddAttribute(52, "class", "nx-pay-after");
            RenderFact(b, 53, "Debe hoy", PosState.Money(Account.Balance));
            // Math.Max keeps the summary from showing negative figures. For example, a balance of
            // 100 with an amount of 30 shows "− 30" and 70 remaining, and an amount of 150 shows 0
            // remaining.
            RenderFact(b, 54, "Abono", "− " + PosState.Money(Math.Max(0, _amount)));
            RenderFact(b, 55, "Queda debiendo", PosState.Money(Math.Max(0, Account.Balance - _amount)), "total");
            b.CloseElement();
        }

        // The notice is always rendered and is given the current error, which may be null.
        b.OpenComponent<ErrorNotice>(56);
        b.AddComponentParameter(57, "Message", _error);
        b.CloseComponent();
        b.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        // Cancel closes the dialog without a result.
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancelar")));
        b.CloseComponent();
        b.AddMarkupContent(3, " ");
        b.OpenComponent<MudButton>(4);
        b.AddComponentParameter(5, "Variant", Variant.Filled);
        b.AddComponentParameter(6, "Color", Color.Primary);
        b.AddComponentParameter(7, "StartIcon", "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>");
        // These are the same conditions Accept relies on when it uses the null-forgiving operators
        // on the register and method.
        b.AddComponentParameter(8, "Disabled", _register is null || _method is null || _amount <= 0 || _busy);
        b.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Accept));
        b.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Recibir abono")));
        b.CloseComponent();
    }

    /// <summary>
    /// Wraps its markup in a region at the given sequence so the inner sequence numbers can restart
    /// at zero for each call. The class attribute is added only when a class is passed.
    /// </summary>
    private static void RenderFact(RenderTreeBuilder b, int sequence, string label, string value, string? cssClass = null)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        if (cssClass is not null) b.AddAttribute(1, "class", cssClass);
        b.OpenElement(2, "span");
        b.AddContent(3, label);
        b.CloseElement();
        b.OpenElement(4, "b");
        b.AddContent(5, value);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The button gets the "on" class when the current amount equals its amount, and a click sets
    /// the amount to that value and re-renders.
    /// </summary>
    private void RenderQuickAmount(RenderTreeBuilder b, int sequence, string label, decimal amount)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", _amount == amount ? "on" : "");
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _amount = amount));
        b.AddContent(4, label);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Renders a bound text field inside its own region. The input mode is added only when one is
    /// given, and the required flag only marks the field in the UI; Accept does its own reference
    /// check.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder b, int sequence, string label, int maxLength, string cssClass,
        string? value, Action<string?> setValue, InputMode? inputMode = null, bool required = false)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Variant", Variant.Outlined);
        b.AddComponentParameter(2, "Margin", Margin.Dense);
        b.AddComponentParameter(3, "Label", label);
        b.AddComponentParameter(4, "Required", required);
        b.AddComponentParameter(5, "MaxLength", maxLength);
        if (inputMode is { } mode) b.AddComponentParameter(6, "InputMode", mode);
        b.AddComponentParameter(7, "Class", cssClass);
        b.AddComponentParameter(8, "Value", value);
        b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string?>(this, setValue));
        b.CloseComponent();
        b.CloseRegion();
    }
}
