/*
 * Records one treasury document of one of three kinds: a retention suffered from a customer, a
 * card settlement, or a liability payment split over several lines. On init it seeds one line from
 * the selected balance, or else the first positive one. Only for liability payments does it also
 * load the registers that have an open session and the terminal's own register. SetKind, AddLine,
 * the customer search and Money support editing. SaveAsync validates, sends the request matching
 * Kind with a key fixed for the dialog's life, and closes with the returned document.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

/// <summary>La Tesorería: sacar plata del banco y meterla, con su documento numerado.</summary>
public partial class TreasuryDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public TreasuryKindDto Kind { get; set; }

    [Parameter] public LiabilityBalanceDto? Selected { get; set; }
    [Parameter] public IReadOnlyList<LiabilityBalanceDto> Balances { get; set; } = [];

    [Inject] private TerminalRegister Terminal { get; set; } = null!;
    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private ICustomerClient Customers { get; set; } = null!;
    [Inject] private ITreasuryClient Treasury { get; set; } = null!;

    // Las obligaciones que se saldan, y cuánto de cada una.
    private readonly List<Line> _lines = [];
    /// <summary>
    /// Generated once per dialog instance, so every save attempt from the same dialog, including a
    /// retry after an error, carries the same key.
    /// </summary>
    private readonly Guid _operationKey = Guid.NewGuid();
    private List<RegisterAdminDto> _registers = [];
    private PayMethod _method = PayMethod.Transfer;

    private CustomerDto? _customer;
    private string? _partyName, _partyDocument;
    private string? _reference, _note;
    private string? _error;
    private decimal _source, _vat, _ica;
    private decimal _gross, _commission, _commissionVat;
    private Guid? _register;
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        // Selected wins over the balance list. With neither, the single line is Other with amount
        // 0. Math.Max turns a negative balance, say -50, into 0.
        var pre = Selected ?? Balances.FirstOrDefault(b => b.Balance > 0);
        _lines.Add(new Line { Kind = pre?.Kind ?? LiabilityKind.Other,
            Amount = Math.Max(0, pre?.Balance ?? 0) });
        // Only liability payments can draw cash, so the other kinds never load registers.
        if (Kind != TreasuryKindDto.LiabilityPayment) return;
        // If either call throws ApiException the register list is emptied and the dialog still
        // opens, with _register left null when resolving never finished.
        try
        {
            var all = await Stores.GetRegistersAsync();
            // Only registers with an open session are offered as a cash source.
            _registers = all.Where(r => r.HasOpenSession).ToList();
            _register = await Terminal.ResolveAsync();
        }
        catch (ApiException) { _registers = []; }
    }

    private void SetKind(Line row, LiabilityKind kind)
    {
        row.Kind = kind;
        // Al cambiar de cuenta, si el valor no estaba escrito, se propone el saldo que esa
        // cuenta debe: que lo que haya por pagar se salde sin sumar.
        if (row.Amount == 0)
        {
            // Takes the first balance of that kind. A zero or negative balance leaves the amount
            // at 0.
            var owed = Balances.FirstOrDefault(b => b.Kind == kind);
            if (owed is { Balance: > 0 }) row.Amount = owed.Balance;
        }
    }

    /// <summary>
    /// The All check looks at every existing line. With lines A and B and positive balances A, B
    /// and C, the new line gets C. Once all are used, each new line is Other.
    /// </summary>
    private void AddLine()
    {
        // Otra cuenta que todavía no sale: las que el negocio lleva, si quedan; si no, otra.
        _lines.Add(new Line
        {
            Kind = Balances.FirstOrDefault(b => b.Balance > 0 && _lines.All(l => l.Kind != b.Kind))?.Kind
                   ?? LiabilityKind.Other
        });
    }

    /// <summary>
    /// Blank text means no filter. Final consumers are removed after the 15-item page is fetched,
    /// so fewer than 15 may come back.
    /// </summary>
    private async Task<IEnumerable<CustomerDto>> SearchCustomersAsync(string? text, CancellationToken ct) =>
        (await Customers.GetCustomersAsync(string.IsNullOrWhiteSpace(text) ? null : text, 0, 15, ct)).Items
            .Where(c => !c.IsFinalConsumer);

    private async Task SaveAsync()
    {
        _error = null;
        // Checks run before _busy is set, so a rejected save sends nothing.
        if (Kind == TreasuryKindDto.RetentionSuffered && _customer is null)
        {
            _error = "Elija el cliente.";
            return;
        }
        if (Kind == TreasuryKindDto.LiabilityPayment && _method == PayMethod.Cash && _register is null)
        {
            _error = "Elija de qué caja sale el efectivo.";
            return;
        }
        _busy = true;
        try
        {
            // Any Kind other than the two named ones becomes a liability payment. The register
            // goes only with cash, and the free account only on Other lines.
            var doc = Kind switch
            {
                TreasuryKindDto.RetentionSuffered => await Treasury.RegisterRetentionSufferedAsync(
                    new RetentionSufferedRequest(_customer!.Id, _source, _vat, _ica, _reference, _note,
                        _operationKey)),
                TreasuryKindDto.CardSettlement => await Treasury.RegisterCardSettlementAsync(
                    new CardSettlementRequest(_partyName ?? "", _partyDocument, _gross, _commission,
                        _commissionVat, _source, _vat, _ica, _reference, _note, _operationKey)),
                _ => await Treasury.PayLiabilitiesAsync(new LiabilityPaymentRequest(
                    _partyName ?? "", _partyDocument, _method,
                    _method == PayMethod.Cash ? _register : null, _reference, _note,
                    _lines.Select(l => new LiabilityLineInput(l.Kind, l.Amount,
                        l.Kind == LiabilityKind.Other ? l.Account : null)).ToList(), _operationKey)),
            };
            // Reached only on success. An ApiException keeps the dialog open showing its message,
            // and finally clears _busy either way.
            MudDialog.Close(DialogResult.Ok(doc));
        }
        catch (ApiException e) { _error = e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Builds a numeric field bound through get and set. The fixed sequence numbers 0 to 9 let
    /// Blazor diff repeated renders.
    /// </summary>
    private RenderFragment Money(string label, Func<decimal> get, Action<decimal> set) => builder =>
    {
        builder.OpenComponent<MudNumericField<decimal>>(0);
        builder.AddAttribute(1, "Variant", Variant.Outlined);
        builder.AddAttribute(2, "Margin", Margin.Dense);
        builder.AddAttribute(3, "Class", "nx-amount");
        builder.AddAttribute(4, "Label", label);
        builder.AddAttribute(5, "Min", 0m);
        builder.AddAttribute(6, "Format", CountryFormat.AmountFormat);
        builder.AddAttribute(7, "HideSpinButtons", true);
        builder.AddAttribute(8, "Value", get());
        builder.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => set(v)));
        builder.CloseComponent();
    };

    /// <summary>
    /// Mutable row edited in place by SetKind and the bound inputs.
    /// </summary>
    private sealed class Line
    {
        public LiabilityKind Kind;
        public decimal Amount;
        public string? Account;
    }
}
