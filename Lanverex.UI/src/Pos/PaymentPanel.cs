/*
 * Runs the checkout dialog of a point-of-sale sale. It loads the payment methods from the store
 * service, or from the offline engine when offline, and lets the cashier pick one by F-key or
 * tile. Amounts in cash, foreign currency, card, gift card, credit, advance or points are added to
 * `_tenders` until nothing remains, and the list is then handed to `PosState.CheckoutAsync`.
 * Totals such as `Total`, `Remaining`, `CashGiven`, `Change`, `Shown` and `Paid` are recomputed on
 * every read from `_tenders`, the raw field texts and the shared `State`, so every handler and
 * every render sees the same numbers without caching. Keys reach `OnKey` either from the inputs or
 * through `State.PanelKeyHandler`. A close guard and the void calls make sure card payments
 * approved on an integrated terminal are voided before the dialog closes or after a failed
 * checkout. The markup is built by hand with `RenderTreeBuilder`, using fixed sequence numbers at
 * each call site.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pos;

/// <summary>
/// Cobro. Diseño en dos columnas: a la izquierda los medios de pago (botones
/// grandes con su tecla), a la derecha el ingreso (un solo campo de valor,
/// teclado numérico en pantalla y billetes sugeridos para el efectivo).
/// Los atajos F1–F8, F9 y F11 responden con o sin el foco en un campo.
/// </summary>
public partial class PaymentPanel : ComponentBase, IDisposable
{
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISellersClient SellersClient { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private IPaymentTerminal Terminal { get; set; } = default!;
    [Inject] private ICommercialClient Commercial { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    /// <summary>
    /// Used only while `State.Offline` is set; in that case it replaces the store call when loading
    /// payment methods.
    /// </summary>
    [Inject] private OfflinePosEngine Offline { get; set; } = default!;
    [Inject] private PosJs Js { get; set; } = default!;
    /// <summary>
    /// Shared with the surrounding sale screen. This panel reads the draft, tip, split, rates and
    /// e-invoice flags from it, and writes back the seller, tip, key handler and close guard.
    /// </summary>
    [Inject] private PosState State { get; set; } = default!;

    /// <summary>Franquicias que ofrece la caja (las más usadas, en orden).</summary>
    private static readonly string[] Brands = ["Visa", "Mastercard", "American Express", "Diners", "Débito Maestro", "Otra"];

    /// <summary>Teclas de la ventana de cobro (<c>Alt+T</c> despliega la lista).</summary>
    public static readonly (string Keys, string Description)[] Keys =
    [
        ("F1…F8", "Elegir el medio de pago"),
        ("F9", "Todo lo que falta; otra vez, cobrar"),
        ("Enter", "Agregar el pago o confirmar"),
        ("F11", "Factura electrónica sí o no"),
        ("Alt+C", "Cambiar el cliente"),
        ("Esc", "Volver a la venta"),
        ("Alt+T", "Mostrar u ocultar estas teclas")
    ];

    /// <summary>
    /// Methods offered on the tiles, already filtered and sorted. The F-key index maps straight
    /// into this list (F1 is the first entry), so its order decides the shortcuts.
    /// </summary>
    private List<PaymentMethodDto> _methods = [];
    /// <summary>
    /// Payments added so far. Every total below sums this list. Entries carrying a
    /// `TerminalTransactionId` are charges already approved on the terminal, and they leave the
    /// list only after a successful void.
    /// </summary>
    private readonly List<Tender> _tenders = [];
    /// <summary>El medio de pago elegido.</summary>
    private PaymentMethodDto? _selected;
    /// <summary>
    /// Raw text of the cash, amount and foreign-currency inputs. A blank text means "everything
    /// that remains", not zero, which is why several properties test for whitespace before parsing.
    /// </summary>
    private string _cash = string.Empty;
    private string _amount = string.Empty;
    /// <summary>
    /// Holds the approval number for manual card payments and the transaction reference for other
    /// methods. It is cleared with the other fields whenever a method is selected.
    /// </summary>
    private string _reference = string.Empty;
    private string _code = string.Empty;
    private string _last4 = string.Empty;
    private string _brand = Brands[0];
    /// <summary>
    /// Gift card or store credit found by the last code lookup. `CanAdd` requires it to be active,
    /// unexpired and to have enough balance; `AddTenderAsync` takes its code from here.
    /// </summary>
    private GiftCardDto? _card;
    /// <summary>
    /// When true, the change of a foreign cash payment is returned in that currency and recorded in
    /// the tender's `ChangeText`; otherwise the change is given in legal currency.
    /// </summary>
    private bool _changeForeign;
    /// <summary>
    /// Names the field the on-screen number pad writes to: "cash", "amount", "reference" or
    /// "foreign". The onfocus handlers and the selection code keep it in step with the focused
    /// input; any other value is treated as cash.
    /// </summary>
    private string _target = "cash";
    private string _foreign = string.Empty;
    /// <summary>
    /// Feeds the general error notice. `_terminalError` feeds a separate notice used for failed
    /// voids and for the blocked tip change.
    /// </summary>
    private string? _error;
    private bool _showKeys;
    private string? _terminalError;
    /// <summary>
    /// True while a terminal charge or void is being awaited. It disables the add, remove and
    /// confirm buttons and stops `AddTenderAsync` and F9 from starting a second operation.
    /// </summary>
    private bool _charging;
    /// <summary>
    /// Keeps the exact delegate this instance registered, so `Dispose` can tell whether
    /// `State.PanelCloseGuard` still belongs to it.
    /// </summary>
    private Func<bool>? _closeGuard;
    private IReadOnlyList<SellerOptionDto> _sellers = [];
    private SellerModeKind _sellerMode;
    private string _sellerQuery = string.Empty;
    /// <summary>
    /// `_sellerMissing` adds the "missing" class to the seller box after a required seller was not
    /// chosen. `_focusSeller` asks the next `OnAfterRenderAsync` to focus the seller input.
    /// </summary>
    private bool _sellerMissing;
    private bool _focusSeller;
    /// <summary>
    /// Text of the free tip input; it is read only when Enter is pressed, in `TipKey`.
    /// </summary>
    private string _tipText = string.Empty;

    /// <summary>
    /// Mientras falte, lo que falta o sobra del efectivo tipeado. Cuando alcanza, el
    /// cambio: lo de efectivo más lo que se devuelve en divisas, desglosado.
    /// </summary>
    private string ChangeLabel
    {
        get
        {
            // While something remains, this shows the absolute value of `Shown`. With 30,000
            // remaining it shows 30,000 (missing) when no cash is typed, and 20,000 (change) when
            // 50,000 is typed.
            if (Remaining > 0) return PosState.Money(Math.Abs(Shown));

            // Tenders with a `ChangeText` are foreign cash payments whose change goes back in that
            // currency. Their legal-value change is taken out of `Change`, so it is not also
            // listed as cash. Example: `Change` 15,000, one of them 10,000 returned abroad, gives
            // the cash part 5,000 plus that tender's foreign text.
            var nota = _tenders
                .Where(t => t.ChangeText != null && t.Change > 0)
                .ToList();
            var efectivo = Change - nota.Sum(t => t.Change);
            var partes = nota.Select(t => t.ChangeText!).ToList();
            // The cash part comes first when it is positive, and also when there are no foreign
            // parts, so the label is never empty; it then shows a zero amount.
            if (efectivo > 0 || partes.Count == 0) partes.Insert(0, PosState.Money(efectivo));
            return string.Join(" + ", partes);
        }
    }

    // ---- vendedor ------------------------------------------------------

    /// <summary>Hay por donde elegir: la lista está, no es cuenta de mesa y la caja está en línea.</summary>
    private bool ShowSeller =>
        _sellerMode != SellerModeKind.Off && _sellers.Count > 0 && !State.IsDiningBill && !State.Offline;

    /// <summary>El vendedor elegido, si entre los activos sigue estando (pudo darse de baja).</summary>
    private SellerOptionDto? ChosenSeller => State.SellerId is { } id
        ? _sellers.FirstOrDefault(s => s.Id == id)
        : null;

    /// <summary>
    /// True only when the box is visible, the mode is Required and no active seller is chosen. A
    /// required seller therefore never blocks an offline or dining-bill checkout, because
    /// `ShowSeller` is false there.
    /// </summary>
    private bool SellerRequiredMissing =>
        ShowSeller && _sellerMode == SellerModeKind.Required && ChosenSeller == null;

    /// <summary>
    /// Coincidencias de lo escrito: primero por código exacto, luego por código que
    /// empieza por ahí, después por nombre que lo contiene.
    /// </summary>
    private IEnumerable<SellerOptionDto> SellerMatches
    {
        get
        {
            // An empty query shows the first twelve sellers in list order, without filtering.
            var q = _sellerQuery.Trim();
            if (q.Length == 0) return _sellers.Take(12);
            // Sorting on negated tests puts false (a match) before true. The order is exact code,
            // then code prefix, then the rest by name. Example: query "12" over codes "12", "120"
            // and a seller named "Lote 12" lists "12", then "120", then the name match, with at
            // most twelve results.
            return _sellers
                .Where(s => s.Code.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                            || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => !s.Code.Equals(q, StringComparison.OrdinalIgnoreCase))
                .ThenBy(s => !s.Code.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                .ThenBy(s => s.Name)
                .Take(12);
        }
    }

    private async Task LoadSellersAsync()
    {
        // Offline and on dining bills the list is not requested, so the mode stays Off, the list
        // stays empty and `ShowSeller` is false.
        if (State.Offline || State.IsDiningBill) return;
        try
        {
            // The register id may be null when no register is set; the call then receives null.
            var r = await SellersClient.GetPosSellersAsync(State.Register?.Id);
            _sellerMode = r.Mode;
            _sellers = r.Sellers;
        }
        catch (ApiException)
        {
            // El maestro es opcional en la venta: si no carga, se cobra igual sin vendedor.
            _sellerMode = SellerModeKind.Off;
            _sellers = [];
        }
        // Only when the box is visible is a stale `SellerId` cleared, for example after the seller
        // was deactivated, so an inactive id is not kept.
        if (!ShowSeller) return;
        if (ChosenSeller == null) State.SellerId = null;
        // `OnAfterRenderAsync` reads this flag after the first render and moves focus to the
        // seller input when a required seller is missing.
        _focusSeller = SellerRequiredMissing;
    }

    /// <summary>Enter en la casilla del vendedor: elige el que diga el código o el único que coincida.</summary>
    private async Task SellerKey(KeyboardEventArgs e)
    {
        // Other keys are ignored here; typing reaches `_sellerQuery` through the input binding.
        if (e.Key != "Enter") return;
        var q = _sellerQuery.Trim();
        // Enter on an empty box blocks only when a seller is required. Otherwise it moves on to
        // the payment field, which lets the cashier skip an optional seller.
        if (q.Length == 0)
        {
            if (SellerRequiredMissing)
            {
                _sellerMissing = true;
                _error = "Elija el vendedor que atendió al cliente.";
                return;
            }
            await Js.FocusAsync(FocusFor(_selected));
            return;
        }
        // An exact code match wins even when other sellers also match. Failing that, a single
        // filtered match is taken. Example: "12" with codes "12" and "120" picks "12"; text
        // matching two names shows the "several" message. Since `SellerMatches` stops at twelve, a
        // long match list also counts as several.
        var exact = _sellers.FirstOrDefault(s => s.Code.Equals(q, StringComparison.OrdinalIgnoreCase));
        var matches = SellerMatches.ToList();
        if (exact == null && matches.Count == 1) exact = matches[0];
        if (exact != null) await PickSellerAsync(exact);
        else _error = matches.Count == 0
            ? $"No hay un vendedor con «{q}»."
            : "Varios vendedores coinciden: toque el que es o digite su código.";
    }

    private async Task PickSellerAsync(SellerOptionDto seller)
    {
        // Choosing a seller clears the query, the missing mark and any error.
        State.SellerId = seller.Id;
        _sellerQuery = string.Empty;
        _sellerMissing = false;
        _error = null;
        // The render and the yield let the chosen-seller view replace the input before focus moves
        // to the payment field picked by `FocusFor`.
        StateHasChanged();
        await Task.Yield();
        await Js.FocusAsync(FocusFor(_selected));
    }

    /// <summary>Quita el vendedor para volver a elegir (solo mientras no se cobre).</summary>
    private async Task ClearSellerAsync()
    {
        // The "#pay-seller" input exists only while no seller is chosen. The render and yield put
        // it back in the page before focusing it.
        State.SellerId = null;
        StateHasChanged();
        await Task.Yield();
        await Js.FocusAsync("#pay-seller");
    }

    /// <summary>Antes de cobrar: el cliente siempre se indica (puede ser consumidor final) y, si el local lo pide, el vendedor.</summary>
    private async Task<bool> EnsureSellerAsync()
    {
        // The customer check comes first and is skipped offline. It blocks a draft whose customer
        // is still pending.
        if (State.Draft?.CustomerPending == true && !State.Offline)
        {
            _error = "Indique el cliente de la venta (Alt+C); puede ser consumidor final.";
            return false;
        }
        // Returns true when both checks pass.
        if (!SellerRequiredMissing) return true;
        // The missing mark is set and rendered before focusing, so the input shows as missing when
        // the cashier lands on it.
        _sellerMissing = true;
        _error = "Elija el vendedor que atendió al cliente.";
        StateHasChanged();
        await Task.Yield();
        await Js.FocusAsync("#pay-seller");
        return false;
    }

    /// <summary>Total del recibo y de las facturas: lo de las líneas más la propina.</summary>
    private decimal Total => (State.Draft?.Total ?? 0) + State.Tip;

    /// <summary>Lo que toca por persona al dividir por igual. El cobro no es estricto: cualquiera paga cualquier cosa después.</summary>
    private decimal PerPerson => State.SplitParts > 1 ? Math.Ceiling(Total / State.SplitParts) : Total;

    /// <summary>Valor de la persona <paramref name="n"/> en una división por valor; la última absorbe el redondeo.</summary>
    private decimal ValueShare(int n)
    {
        // Shares follow the proportions of `State.SplitAmounts` of `Total` and are rounded to
        // whole units. The last person gets `Total` minus the earlier shares, computed
        // recursively, so the shares add up to `Total` exactly. Example: amounts 1, 1, 1 with
        // `Total` 100 give 33, 33 and 34.
        var values = State.SplitAmounts;
        var whole = values.Sum();
        // With a zero or negative sum the proportions are undefined, so every share is 0 instead
        // of dividing by zero.
        if (whole <= 0) return 0;
        if (n == values.Count - 1) return Total - Enumerable.Range(0, n).Sum(ValueShare);
        return Math.Round(values[n] * Total / whole, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Lo que abona la nota crédito del cambio: hasta el total de ESTA venta.
    /// </summary>
    private decimal ExchangeApplied => Math.Min(State.Exchange?.Credit ?? 0m, Total);

    /// <summary>
    /// Lo que falta: el total menos el cambio y lo puesto; jamás negativo (el
    /// excedente es devolución).
    /// </summary>
    private decimal Remaining => Math.Max(0, Total - ExchangeApplied - _tenders.Sum(t => t.Input.Amount));

    /// <summary>Medio de pago tipo efectivo en moneda legal (donde ocurren el cambio y los billetes sugeridos).</summary>
    private PaymentMethodDto? CashMethod =>
        _methods.FirstOrDefault(m => m.Kind == PayMethod.Cash && m.Currency == null);

    /// <summary>
    /// A null method counts as cash, so with nothing selected the cash entry and cash rules apply.
    /// A cash method with a currency is foreign cash, not cash here.
    /// </summary>
    private static bool IsCash(PaymentMethodDto? m) =>
        m == null || (m.Kind == PayMethod.Cash && m.Currency == null);

    /// <summary>El efectivo efectivamente entregado: lo tipeado, o lo que falta si pagó el total.</summary>
    private decimal CashGiven => Remaining == 0 ? 0m : (string.IsNullOrWhiteSpace(_cash) ? Remaining : Parse(_cash));

    /// <summary>Hay un medio de efectivo y es el elegido.</summary>
    private bool CashCounts => CashMethod != null && IsCash(_selected);

    /// <summary>El efectivo se tipeó a mano: permite pagar de más para que la caja dé la devuelta.</summary>
    private bool CashTyped => CashCounts && Remaining > 0 && !string.IsNullOrWhiteSpace(_cash);

    /// <summary>Valor exacto sin efectivo tipeado: Enter cobra justo lo que falta.</summary>
    private bool CashExact => CashCounts && Remaining > 0 && string.IsNullOrWhiteSpace(_cash);

    /// <summary>Lo pagado: el total con el IGTF, menos lo que falta, más el efectivo tipeado.</summary>
    private decimal Paid
    {
        // `Total + Igtf - Remaining` is what the exchange credit and the tenders already cover,
        // IGTF included. Typed cash is added only while something remains. Example: `Total`
        // 100,000, no tenders, 120,000 typed gives 100,000 − 100,000 + 120,000 = 120,000; with the
        // cash field blank it gives 0.
        get
        {
            var typed = CashTyped ? CashGiven : 0m;
            return Total + Igtf - Remaining + typed;
        }
    }

    /// <summary>Lo que se muestra bajo el efectivo: negativo = cuánto falta, positivo = cambio, cero = alcanza.</summary>
    private decimal Shown
    {
        get
        {
            // Negative means missing and positive means change. With 30,000 remaining, typed
            // 20,000 gives −10,000, typed 50,000 gives 20,000 and a blank field gives −30,000.
            // Text that fails to parse counts as typed 0, so it also gives −30,000.
            if (Remaining > 0) return CashTyped ? CashGiven - Remaining : -Remaining;
            return Change;
        }
    }

    /// <summary>Lo que va a la devuelta: el de los pagos (descontados con exactitud) o la diferencia del efectivo tipeado.</summary>
    private decimal Change
    {
        get
        {
            // While something remains with cash selected, a blank field makes `CashGiven` equal
            // `Remaining`, so the change is 0. With another method selected the result is the
            // negative remainder, which keeps the footer's change label hidden.
            if (Remaining > 0) return CashCounts ? CashGiven - Remaining : -Remaining;
            // Once nothing remains, change is the exchange credit beyond this sale plus each
            // tender's recorded change. Example: credit 120,000 on a total of 100,000 returns
            // 20,000.
            var cramBack = Math.Max(0m, (State.Exchange?.Credit ?? 0m) - Total);
            return cramBack + _tenders.Sum(t => t.Change);
        }
    }

    /// <summary>Billetes convenientes para los botones de sugerencia.</summary>
    private IReadOnlyList<decimal> Suggestions => PaymentMath.Suggest(Remaining);

    /// <summary>Confirmar: hay algo que cobrar y, si es efectivo, alcanza con él.</summary>
    private bool CanPay =>
        Total > 0
        && State.LineMissingSerials == null
        && (Remaining == 0 || (CashCounts && CashGiven >= Remaining));

    /// <summary>El valor del ingreso: lo tipeado, o todo lo que falta si no se tocó.</summary>
    private decimal AmountValue => string.IsNullOrWhiteSpace(_amount) ? Remaining : Parse(_amount);

    private bool CanAdd
    {
        get
        {
            // A method must be selected, and the amount must be above zero and not above
            // `Remaining`; a blank amount means `Remaining`. A legal-currency non-cash tender
            // therefore cannot exceed what is left.
            if (_selected is not { } m) return false;
            var value = AmountValue;
            if (value <= 0 || value > Remaining) return false;
            // Rules by method kind. A card with an integrated terminal needs no typed approval. A
            // gift card or store credit needs a looked-up card that is active, unexpired and has
            // enough balance. Customer credit needs unlimited credit or enough available. An
            // advance needs enough available. Points need a positive point value, at least the
            // minimum held, and ceil(value / `PointValue`) points available: with `PointValue` 10,
            // a value of 95 needs 10 points. Any other kind needs a reference only if it demands
            // one.
            return m.Kind switch
            {
                PayMethod.Card
                    => Terminal.IsIntegrated || !m.RequiresReference || _reference.Trim().Length > 0,
                PayMethod.GiftCard or PayMethod.StoreCredit
                    => _card is { IsActive: true, IsExpired: false } && _card.Balance >= value,
                PayMethod.CustomerCredit
                    => State.Draft?.CustomerCreditUnlimited == true || value <= (State.Draft?.CustomerCreditAvailable ?? 0),
                PayMethod.Advance
                    => value <= (State.Draft?.CustomerAdvanceAvailable ?? 0),
                PayMethod.Points
                    => State.Draft is { PointValue: > 0 } d
                       && d.CustomerPoints >= d.PointsMinRedeem
                       && Math.Ceiling(value / d.PointValue) <= d.CustomerPoints,
                _ => !m.RequiresReference || _reference.Trim().Length > 0
            };
        }
    }

    /// <summary>Lo tipeado cubre justo lo que falta con un medio sin efectivo: Enter confirma el cobro completo.</summary>
    private bool PendingCoversAll =>
        _selected is { } m && m.Kind != PayMethod.Cash && m.Currency == null
        && Remaining > 0 && CanAdd && AmountValue == Remaining;

    /// <summary>
    /// El efectivo tipeado paga por debajo de lo que falta. Enter NO confirma: el
    /// cobro no se cierra siendo un pago parcial por error; el «Agregar» deja el
    /// efectivo en la lista y permite sumar el resto con otro medio.
    /// </summary>
    private bool CashPartial =>
        CashCounts && Remaining > 0 && !string.IsNullOrWhiteSpace(_cash)
        && CashGiven > 0 && CashGiven < Remaining;

    /// <summary>La mitad de lo que falta, para cubrir la cuenta entre dos.</summary>
    private string Half => PosState.Amount(Math.Ceiling(Remaining / 2m));

    /// <summary>
    /// El medio pide número y todavía no hay. No aplica a ninguno de efectivo, y en
    /// el datáfono integrado el número lo pone el propio datáfono tras aprobar el cobro.
    /// </summary>
    private bool MissingReference(PaymentMethodDto m) => m.Kind switch
    {
        PayMethod.Card => !Terminal.IsIntegrated && m.RequiresReference && _reference.Trim().Length == 0,
        PayMethod.Transfer => m.RequiresReference && _reference.Trim().Length == 0,
        _ => false
    };

    /// <summary>
    /// These ids must match the inputs rendered in `RenderMethodEntry` and `RenderForeignEntry`:
    /// manual cards use the approval input, other methods the generic reference input.
    /// </summary>
    private static string ReferenceSelector(PaymentMethodDto m) =>
        m.Kind == PayMethod.Card ? "#pay-approval" : "#pay-reference";

    /// <summary>Vacía el campo para cobrar todo lo que falta; en un medio que pide referencia lleva a ella.</summary>
    private async Task AllRemaining()
    {
        // Clearing a field is how "all that remains" is expressed, since blank cash, amount or
        // foreign text reads as the full remainder. Cash and foreign methods return without moving
        // focus.
        if (IsCash(_selected)) { _cash = string.Empty; return; }
        if (_selected?.Currency != null) { _foreign = string.Empty; return; }
        _amount = string.Empty;
        // For other methods, focus jumps to the reference field when the method still needs one.
        await FocusNextAsync();
    }

    /// <summary>La mitad de lo que falta.</summary>
    private async Task HalfRemaining()
    {
        // Below 2 there is no half worth offering, matching the button shown only from 2 upward.
        // `Half` rounds up: 15,001 remaining gives 7,501. Foreign methods get no half.
        if (Remaining < 2) return;
        if (IsCash(_selected)) { _cash = Half; return; }
        if (_selected?.Currency != null) return;
        _amount = Half;
        await FocusNextAsync();
    }

    /// <summary>Tras llenarle el valor a un medio sin efectivo, lleva al campo de referencia (datáfono y billetera digital).</summary>
    private async Task FocusNextAsync()
    {
        // Nothing happens unless a reference is still missing. The target is switched so the
        // number pad types into the reference, and a render is requested before focusing.
        if (_selected is not { } m || !MissingReference(m)) return;
        _target = "reference";
        StateHasChanged();
        await Js.FocusAsync(ReferenceSelector(m));
    }

    /// <summary>
    /// Efectivo por debajo de lo que falta: se agrega a la lista de pagos y el resto
    /// se completa con otro medio.
    /// </summary>
    private async Task AddCashAsync()
    {
        // Only a cash amount below the remainder becomes its own tender; amount and tendered are
        // equal, so no change is recorded. Example: 50,000 remaining and 20,000 typed adds a
        // 20,000 tender, leaves 30,000, and clears the field for the next entry.
        if (!CashPartial) return;
        var given = CashGiven;
        _tenders.Add(new Tender("Efectivo",
            new PaymentInput(PayMethod.Cash, given, given, null, null, null, CashMethod?.Id)));
        _cash = string.Empty;
        _target = "cash";
        await Js.FocusAsync("#pay-cash");
    }

    /// <summary>El valor que está entrando se toma del campo de foco.</summary>
    private string CurrentValue => _target switch
    {
        "amount" => _amount,
        "reference" => _reference,
        "foreign" => _foreign,
        _ => _cash
    };

    /// <summary>
    /// Cash and amount text goes through `PosState.AmountText` before being stored; reference and
    /// foreign text is stored as typed. An unknown target writes cash, the same fallback
    /// `CurrentValue` uses.
    /// </summary>
    private void SetCurrentValue(string value)
    {
        if (_target == "foreign") { _foreign = value; return; }
        if (_target == "amount") { _amount = PosState.AmountText(value); return; }
        if (_target == "reference") { _reference = value; return; }
        _cash = PosState.AmountText(value);
    }

    /// <summary>«A crédito» solo a un cliente real, con cupo: no tiene sentido un crédito sin de quién cobrarlo.</summary>
    private bool Allowed(PaymentMethodDto m)
    {
        // Only customer credit can be refused; every other kind is always allowed.
        if (m.Kind != PayMethod.CustomerCredit) return true;
        return CreditBlock() == null;
    }

    /// <summary>La razón de por qué una venta no puede quedar fiada (sin permiso, al consumidor final o sin cupo); <c>null</c> si sí puede.</summary>
    private (string Title, string Body)? CreditBlock()
    {
        // Checks run in a fixed order: the "sales.credit" permission, a real (non-final-consumer)
        // customer, unlimited credit (accepted at once), a limit above zero, and available credit
        // above zero. The first failing rule decides the message, so a final-consumer sale by a
        // user without the permission reports the permission problem.
        var dr = State.Draft;
        if (!Session.Has("sales.credit"))
            return ("Sin permiso", "Su usuario no tiene permiso para vender a crédito. Pida a un administrador que lo cobre o que le dé el permiso.");
        if (dr == null || dr.CustomerIsFinalConsumer)
            return ("Elija un cliente", "Para vender a crédito primero elija el cliente con «Cambiar», arriba. Al consumidor final no se le fía.");
        if (dr.CustomerCreditUnlimited) return null;
        if (dr.CustomerCreditLimit <= 0)
            return ("Sin cupo", $"{dr.CustomerName} no tiene cupo de crédito. Para fiarle, asígnele un cupo o márquelo con crédito sin límite en su ficha («Cambiar» cliente, arriba).");
        if (dr.CustomerCreditAvailable <= 0)
            return ("Cupo agotado", $"{dr.CustomerName} ya usó todo su cupo: cupo {PosState.Money(dr.CustomerCreditLimit)}, debe {PosState.Money(dr.CustomerBalance)}. " +
                                    "Puede recibir un abono a su cuenta o aumentarle el cupo en su ficha.");
        return null;
    }

    /// <summary>Mientras siga bloqueado «A crédito»: el motivo para el letrero del medio de pago; <c>null</c> si puede usarse.</summary>
    private string? BlockedCaption(PaymentMethodDto m) =>
        m.Kind == PayMethod.CustomerCredit ? CreditBlock()?.Title : null;

    protected override async Task OnInitializedAsync()
    {
        // Los atajos llegan al cobro desde la ventana abierta y el cobro pregunta antes
        // de cerrarse si ya hay algo aprobado en el datáfono.
        State.PanelKeyHandler = OnKeyFromService;
        State.PanelCloseGuard = _closeGuard = GuardClose;

        try
        {
            // Offline, methods come from the local engine; online, from the store client. Exchange
            // methods are never tiles. Advance and points appear only when the customer has them.
            // The list is sorted by `SortOrder`, which fixes the F-key order. An `ApiException`
            // leaves the list empty and shows its message.
            var all = State.Offline ? await Offline.GetPaymentMethodsAsync() : await Stores.GetPaymentMethodsAsync(false);
            _methods = all.Where(m => m.Kind != PayMethod.Exchange
                                      && OffersAdvance(m)
                                      && OffersPoints(m))
                          .OrderBy(m => m.SortOrder).ToList();
        }
        catch (ApiException ex) { _error = ex.Message; }

        // The default is legal cash, else the first allowed method. The target is set by kind, as
        // `SelectAsync` does, but without clearing fields or moving focus. If nothing is allowed,
        // the selection stays null and the panel behaves as cash.
        _selected = CashMethod ?? _methods.FirstOrDefault(Allowed);
        if (_selected?.Currency != null) _target = "foreign";
        else if (_selected is { Kind: not PayMethod.Cash }) _target = "amount";
        // Publishes the e-invoice suggestion for the default method before the first render.
        UpdateMethodRule();
        // Sellers load last; any focus request it makes is carried out in `OnAfterRenderAsync`.
        await LoadSellersAsync();
    }

    /// <summary>
    /// Suelta las teclas y la guarda de cierre, para que no queden colgadas de esta
    /// instancia.
    /// </summary>
    public void Dispose()
    {
        State.PanelKeyHandler = null;
        // If another instance has since installed its own guard, that guard is left in place; only
        // this instance's own delegate is removed.
        if (State.PanelCloseGuard == _closeGuard) State.PanelCloseGuard = null;
    }

    /// <summary>Cobros con tarjeta que ya quedaron aprobados en el datáfono.</summary>
    private static bool IsTerminal(Tender t) => t.Input.TerminalTransactionId != null;

    /// <summary>
    /// Cerrar el cobro con tarjetas ya aprobadas: en vez de abandonar en silencio, el
    /// cajero decide. Al cancelar el cierre no ocurre y el cobro sigue intacto.
    /// </summary>
    private bool GuardClose()
    {
        // Without terminal-approved tenders it returns false. Otherwise it starts the confirmation
        // (only once, tracked by `_askingClose`) and returns true without waiting; any actual
        // close then happens inside `AskCloseAsync`.
        if (!_tenders.Any(IsTerminal)) return false;
        // The dialog runs on the component's dispatcher and is not awaited, because the guard must
        // answer at once.
        if (!_askingClose) _ = InvokeAsync(AskCloseAsync);
        return true;
    }

    private async Task AskCloseAsync()
    {
        // Set for the whole dialog so repeated close attempts do not open a second one; reset in
        // finally even if the dialog or a void throws.
        _askingClose = true;
        try
        {
            var approved = _tenders.Where(IsTerminal).ToList();
            // Only used to choose singular or plural wording in the message.
            var one = approved.Count == 1;
            if (await ConfirmDialogs.ConfirmAsync(Dialogs,
                    "Hay cobros aprobados en el datáfono",
                    $"{(one ? "Un pago" : $"{approved.Count} pagos")} con tarjeta por {PosState.Money(approved.Sum(t => t.Input.Amount))} ya {(one ? "está aprobado" : "están aprobados")}. "
                    + "Para salir del cobro hay que anularlos en el datáfono.",
                    yesText: "Anular y salir", cancelText: "Seguir cobrando") != true)
                return;
            // Voids run one by one. The first failure stops the loop with an error shown; payments
            // voided before it are already removed. `State.Close` runs only after every approved
            // tender was voided.
            foreach (var t in approved)
                if (!await VoidTerminalAsync(t)) return; // nada se cierra: el cobro sigue para reintentar
            State.Close();
        }
        finally { _askingClose = false; }
    }

    /// <summary>
    /// Anula un cobro con tarjeta ya aprobado en el datáfono. Solo se quita de la
    /// lista si la terminal confirmó la anulación; en cualquier otro caso el cobro
    /// queda intacto para que el cajero reintente o termine con lo aprobado.
    /// </summary>
    private async Task<bool> VoidTerminalAsync(Tender t)
    {
        // The error is cleared and the busy flag rendered before the call. Any exception becomes a
        // declined result carrying its message, so callers handle a single failure path;
        // `_charging` is reset in finally.
        _terminalError = null;
        _charging = true;
        StateHasChanged();
        CardChargeResult r;
        try { r = await Terminal.VoidAsync(t.Input.TerminalTransactionId, t.Input.Amount); }
        catch (Exception ex) { r = new CardChargeResult(false, null, null, null, null, ex.Message); }
        finally { _charging = false; }

        if (r.Approved)
        {
            // Removing a tender can change which methods suggest e-invoicing, so the rule is
            // recomputed.
            _tenders.Remove(t);
            UpdateMethodRule();
            StateHasChanged();
            return true;
        }
        // The tender stays in the list; the message tells the cashier to retry or finish with it.
        _terminalError = $"El datáfono no anuló el pago de {PosState.Money(t.Input.Amount)} ({t.Label}): {r.Message} "
                         + $"Revise que el datáfono esté conectado e intente de nuevo, o termine el cobro con este pago.";
        StateHasChanged();
        return false;
    }

    /// <summary>Total del recibo solo (sin la propina): la regla de factura electrónica aplica al recibo.</summary>
    private decimal SaleTotal => State.Draft?.Total ?? 0m;

    /// <summary>
    /// The customer can be changed only online and only before any tender is added, matching the
    /// button tooltip asking to remove payments first.
    /// </summary>
    private bool CanChangeCustomer => _tenders.Count == 0 && !State.Offline;

    /// <summary>El campo está vacío: lo que falta (sin efectivo tipeado) o lo que falta en divisa (sin tipear nada).</summary>
    private bool ValueIsAll =>
        IsCash(_selected) ? string.IsNullOrWhiteSpace(_cash)
        : _selected?.Currency == null ? string.IsNullOrWhiteSpace(_amount)
        : string.IsNullOrWhiteSpace(_foreign);

    /// <summary>Si el local deja al cajero decidir: tiene el permiso y la caja no es «siempre electrónica».</summary>
    private bool CanChooseElectronic => Session.Has("einvoice.choose") && !State.OnlyElectronic;

    /// <summary>
    /// True when the id belongs to a loaded method whose rule suggests e-invoicing for `SaleTotal`,
    /// the receipt without tip. A null or unknown id gives false.
    /// </summary>
    private bool SuggestsDian(Guid? methodId) =>
        methodId is { } id && _methods.Any(m => m.Id == id && m.SuggestsElectronicFor(SaleTotal));

    /// <summary>Recalcula el aviso según haya elegido o agregado ya un medio de pago con regla de factura electrónica.</summary>
    private void UpdateMethodRule() =>
        State.SetMethodSuggestsDian((_selected?.SuggestsElectronicFor(SaleTotal) ?? false)
            || _tenders.Any(t => SuggestsDian(t.Input.MethodId)));

    /// <summary>
    /// Reentry flag for `AskCloseAsync`; only that method sets and clears it.
    /// </summary>
    private bool _askingClose;

    private async Task RemoveTenderAsync(Tender t)
    {
        // Terminal-approved tenders need a confirmation and a successful void. If the cashier
        // declines or the void fails, the tender stays. Other tenders are removed straight away.
        if (IsTerminal(t))
        {
            if (await ConfirmDialogs.ConfirmAsync(Dialogs, "Anular pago con tarjeta",
                    $"El pago de {PosState.Money(t.Input.Amount)} ya está aprobado en el datáfono. Al quitarlo se anula en el datáfono.",
                    yesText: "Anular y quitar", cancelText: "No quitar") is true)
                await VoidTerminalAsync(t);
            return;
        }
        _tenders.Remove(t);
        UpdateMethodRule();
    }

    /// <summary>F11: alterna la factura electrónica cuando la caja deja al cajero decidir.</summary>
    private void ToggleElectronic()
    {
        // Needs both the state's ability to send and the cashier's right to choose, the same
        // conditions that enable the switch and show the F11 hint.
        if (State.CanSendToDian && CanChooseElectronic) State.ToggleSendToDian();
    }

    /// <summary>
    /// Al abrir el cobro el foco va al vendedor si está obligado a elegirlo, y si no
    /// al campo del medio de pago en curso.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // On the first render focus goes to the payment field unless seller focus was requested.
        if (firstRender && !_focusSeller) await Js.FocusAsync(FocusFor(_selected));
        // Seller focus wins whenever it is flagged, on any render. The flag is cleared before
        // awaiting so it is not repeated.
        if (_focusSeller)
        {
            _focusSeller = false;
            await Js.FocusAsync("#pay-seller");
        }
    }

    private async Task SelectAsync(PaymentMethodDto m)
    {
        // A refused method, which can only be customer credit, is not selected. The reason dialog
        // is shown and the current selection and fields stay as they were.
        if (!Allowed(m))
        {
            // Crédito sin permiso, al consumidor final o sin cupo: no se marca el medio; se explica.
            if (m.Kind == PayMethod.CustomerCredit && CreditBlock() is { } block)
                await ConfirmDialogs.ConfirmAsync(Dialogs, "No se puede vender a crédito", block.Body, "Entendido",
                    tone: ConfirmTone.Info);
            return;
        }
        // Selecting resets every entry field, the looked-up card and the change-currency choice,
        // even when the same method is chosen again, so no typed value carries over between
        // methods.
        _selected = m;
        _error = null;
        _card = null;
        UpdateMethodRule();
        _cash = _amount = _reference = _code = _last4 = _foreign = string.Empty;
        _changeForeign = false;
        // Foreign methods type into the foreign field, legal cash into cash, all others into the
        // amount field.
        _target = m.Currency != null ? "foreign" : (m.Kind == PayMethod.Cash ? "cash" : "amount");
        StateHasChanged();
        // The yield lets the new method's inputs render before focus is moved to them.
        await Task.Yield();
        await Js.FocusAsync(FocusFor(m));
    }

    /// <summary>
    /// Maps a method to the input that should get focus; null counts as cash. Gift cards and store
    /// credit start at the code field so they can be scanned. The ids must match those in the entry
    /// renderers.
    /// </summary>
    private static string FocusFor(PaymentMethodDto? m)
    {
        if (m?.Currency != null) return "#pay-foreign";
        return (m?.Kind ?? PayMethod.Cash) switch
        {
            PayMethod.Cash => "#pay-cash",
            PayMethod.GiftCard or PayMethod.StoreCredit => "#pay-code",
            _ => "#pay-amount",
        };
    }

    /// <summary>
    /// Las teclas que reparte la ventana abierta llegan aquí como si se hubieran
    /// pulsado en el cobro.
    /// </summary>
    private Task OnKeyFromService(string key) => InvokeAsync(async () =>
    {
        // The key comes from outside the component's own events, so it is run through
        // `InvokeAsync` and followed by an explicit render.
        await OnKey(new KeyboardEventArgs { Key = key });
        StateHasChanged();
    });

    /// <summary>«Del anticipo» se ofrece solo si el cliente tiene anticipos por aplicar.</summary>
    private bool OffersAdvance(PaymentMethodDto m) =>
        m.Kind != PayMethod.Advance || State.Draft?.CustomerAdvanceAvailable > 0m;

    /// <summary>«Con puntos» se ofrece solo si el cliente tiene puntos.</summary>
    private bool OffersPoints(PaymentMethodDto m) =>
        m.Kind != PayMethod.Points
        || State.Draft is { PointValue: > 0, CustomerPoints: > 0 };

    /// <summary>F1…F8 eligen el medio; Enter confirma el valor en curso.</summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        // Empty keys are ignored.
        if (string.IsNullOrEmpty(e.Key)) return;
        // Only "F1" to "F8" select methods. The index is the digit minus '1', so F3 selects the
        // third method. Keys past the end of the method list are ignored.
        if (e.Key.Length == 2 && e.Key[0] == 'F' && e.Key[1] is >= '1' and <= '8')
        {
            var index = e.Key[1] - '1';
            if (index < _methods.Count) await SelectAsync(_methods[index]);
            return;
        }
        // "Alt+T" and "Alt+C" arrive as plain strings from the key service. "Alt+C" does nothing
        // while the customer cannot be changed.
        if (e.Key is "Alt+T") { _showKeys = !_showKeys; return; }
        if (e.Key is "Alt+C") { if (CanChangeCustomer) State.ChangeCustomerFromPayment(); return; }
        // F9 on a blank field, which already means "all", confirms when confirming is possible and
        // nothing is busy; otherwise it clears the field. Example: the first F9 clears a typed
        // 20,000, and a second F9 with exact cash confirms the sale.
        if (e.Key == "F9")
        {
            if (ValueIsAll)
            {
                if ((PendingCoversAll || CanPay) && !State.Busy && !_charging) { await ConfirmAsync(); return; }
            }
            await AllRemaining();
            return;
        }
        if (e.Key == "F11") { ToggleElectronic(); return; }
        // Las demás teclas de función no cuentan.
        if (e.Key.Length is 2 or 3 && e.Key[0] == 'F') return;
        // From here on only Enter does anything.
        if (e.Key != "Enter") return;
        // Enter is resolved in this order: foreign method, other non-cash method, partial cash,
        // then full payment. The `Remaining > 0` tests send Enter straight to `PayAsync` once
        // nothing remains. For a non-cash foreign method that needs a reference, the first Enter
        // only moves to the reference field.
        if (_selected is { Currency: { } } mf && Remaining > 0)
        {
            if (_target == "foreign" && mf.Kind != PayMethod.Cash && mf.RequiresReference
                && _reference.Trim().Length == 0)
            {
                _target = "reference";
                await Js.FocusAsync("#pay-reference");
            }
            else if (CanAddForeign(mf)) await AddForeignAsync();
        }
        else if (_selected is { Kind: not PayMethod.Cash } m2 && Remaining > 0)
        {
            // For a legal non-cash method, a missing reference moves focus first. A value covering
            // everything confirms the whole checkout. A smaller valid value is added as a tender.
            if (_target == "amount" && MissingReference(m2)) await FocusNextAsync();
            else if (PendingCoversAll) await ConfirmAsync();
            else if (CanAdd) await AddTenderAsync();
        }
        else if (CashPartial) await AddCashAsync();
        else if (CanPay) await PayAsync();
    }

    /// <summary>Enter en el código: la primera vez busca la tarjeta y su saldo; con la tarjeta ya cargada, agrega el pago.</summary>
    private async Task OnCodeKey(KeyboardEventArgs e)
    {
        // Only Enter matters in the code field.
        if (e.Key != "Enter") return;
        // The first Enter, or an Enter after the code changed (compared trimmed and
        // case-insensitively), looks the card up. An Enter on the code already loaded acts as a
        // normal Enter and adds the payment through `CanAdd`.
        if (_card is null || !string.Equals(_card.Code, _code.Trim(), StringComparison.OrdinalIgnoreCase))
            await LookupCardAsync();
        else
            await OnKey(e);
    }

    private async Task LookupCardAsync()
    {
        _error = null;
        try
        {
            // The code is trimmed before the lookup.
            var card = await Commercial.GetGiftCardAsync(_code.Trim());
            _card = card;
            // A blank amount is filled with the smaller of balance and remainder, and a typed
            // amount is kept. Example: balance 40,000 against 65,000 remaining fills 40,000.
            if (string.IsNullOrWhiteSpace(_amount)) _amount = PosState.Amount(Math.Min(card.Balance, Remaining));
        }
        catch (ApiException ex)
        {
            // A failed lookup clears the card, so `CanAdd` stays false until a valid code is
            // loaded.
            _card = null;
            _error = ex.Message;
        }
    }

    /// <summary>Agrega el pago del medio elegido a la lista.</summary>
    private async Task AddTenderAsync()
    {
        // The guards repeat `CanAdd` and `_charging` because the button also calls this method.
        // The amount is read before any await.
        if (_selected is not { } m || !CanAdd || _charging) return;
        var amount = AmountValue;
        PaymentInput input;
        string label;
        switch (m.Kind)
        {
            // The integrated terminal receives the amount and the first 12 characters of the draft
            // id in "N" format (hex digits without hyphens). Exceptions become declined results.
            case PayMethod.Card when Terminal.IsIntegrated:
            {
                // La tarjeta pasa por el datáfono del local; el recibo refleja lo que él aprobó.
                _charging = true;
                _error = null;
                StateHasChanged();
                CardChargeResult result;
                try { result = await Terminal.ChargeAsync(amount, State.Draft!.Id.ToString("N")[..12]); }
                catch (Exception ex) { result = new CardChargeResult(false, null, null, null, null, ex.Message); }
                finally { _charging = false; }
                // A decline shows the terminal's message and adds nothing; the selection and
                // fields stay as they were.
                if (!result.Approved)
                {
                    _error = $"Datáfono: {result.Message}";
                    return;
                }
                // Brand, last digits, approval and transaction id come from the terminal result.
                // The transaction id is what later marks the tender as terminal-approved.
                input = new PaymentInput(PayMethod.Card, amount, null,
                    result.CardBrand, result.CardLast4, result.ApprovalCode, m.Id, null, null, result.TransactionId);
                label = $"{m.Name} {result.CardBrand} ****{result.CardLast4} · aprob. {result.ApprovalCode}";
                break;
            }
            // Manual card: the brand comes from the select, the last four digits are optional, and
            // the approval number is taken from `_reference`.
            case PayMethod.Card:
                // Forma manual (datáfono independiente): el local digita lo aprobado.
                input = new PaymentInput(PayMethod.Card, amount, null, _brand,
                    string.IsNullOrWhiteSpace(_last4) ? null : _last4.Trim(), _reference.Trim(), m.Id);
                label = string.IsNullOrWhiteSpace(_reference) ? $"{m.Name} {_brand}" : $"{m.Name} {_brand} · aprob. {_reference.Trim()}";
                break;
            // `CanAdd` guaranteed a loaded card, so its code is recorded as the tender's code.
            case PayMethod.GiftCard or PayMethod.StoreCredit:
                input = new PaymentInput(m.Kind, amount, null, null, null, null, m.Id, null, _card!.Code);
                label = $"{m.Name} {_card!.Code}";
                break;
            // Other kinds record the reference only when one was typed.
            default:
                input = new PaymentInput(m.Kind, amount, null, null, null, null, m.Id,
                    string.IsNullOrWhiteSpace(_reference) ? null : _reference.Trim());
                label = string.IsNullOrWhiteSpace(_reference) ? m.Name : $"{m.Name} · {_reference.Trim()}";
                break;
        }
        _tenders.Add(new Tender(label, input));
        // Reselecting cash, or the same method when there is no cash method, clears all fields and
        // moves focus, ready for the rest of the payment.
        await SelectAsync(CashMethod ?? m);
    }

    /// <summary>Cambia la propina: los pagos ya agregados se descartan, salvo que haya alguno aprobado en el datáfono.</summary>
    private void SetTip(decimal tip)
    {
        // Any change of tip changes `Total`, so existing tenders are discarded, unless some are
        // approved on the terminal; those must be removed and voided first.
        if (_tenders.Any(IsTerminal))
        {
            _terminalError = null;
            StateHasChanged();
            _terminalError = "Para cambiar la propina, primero quite con la ✕ los pagos del datáfono (se anulan en el datáfono).";
            return;
        }
        // Recomputes the e-invoice rule because the tenders are gone, and clears the free tip text
        // before storing the new tip in `State`.
        _tenders.Clear();
        UpdateMethodRule();
        _tipText = string.Empty;
        State.SetTip(tip);
    }

    /// <summary>Enter en la casilla libre de la propina fija el valor escrito.</summary>
    private void TipKey(KeyboardEventArgs e)
    {
        // Dots and commas are stripped before parsing, so "10.000" and "10,000" both read as
        // 10000, and "2,5" reads as 25. Text that does not parse is ignored.
        if (e.Key == "Enter" && decimal.TryParse(_tipText.Replace(".", "").Replace(",", ""), out var tip))
            SetTip(tip);
    }

    /// <summary>Confirmar: agrega lo pendiente y cobra si ya no falta nada.</summary>
    private async Task ConfirmAsync()
    {
        // Partial cash only adds a tender, so it skips the customer and seller check; every other
        // path must pass it.
        if (!CashPartial && !await EnsureSellerAsync()) return;
        // Foreign method: the payment is added, and the sale is paid only if it covered
        // everything.
        if (_selected is { Currency: { } } mf && Remaining > 0)
        {
            if (!CanAddForeign(mf)) return;
            await AddForeignAsync();
            if (Remaining == 0) await PayAsync();
        }
        else if (PendingCoversAll)
        {
            // When the full value is typed on a non-cash method, the tender is added and the sale
            // paid. If an integrated charge is declined, `Remaining` is unchanged and no payment
            // is attempted.
            await AddTenderAsync();
            if (Remaining == 0) await PayAsync();
        }
        else if (CashPartial) await AddCashAsync();
        else await PayAsync();
    }

    private async Task PayAsync()
    {
        // Rechecked here because buttons, F9 and Enter all reach this method.
        if (!CanPay || State.Busy) return;
        if (!await EnsureSellerAsync()) return;
        // What remains is sent as one cash payment of exactly `Remaining`, with `CashGiven` as the
        // tendered amount. Example: 30,000 remaining with 50,000 typed sends amount 30,000 and
        // tendered 50,000; a blank field sends 30,000 for both.
        var payments = _tenders.Select(t => t.Input).ToList();
        if (Remaining > 0)
            payments.Add(new PaymentInput(PayMethod.Cash, Remaining, CashGiven, null, null, null, CashMethod?.Id));

        // Si se paga con un medio que obliga a factura electrónica, fija la regla antes de
        // confirmar, para que el switch quede prendido y la venta vaya a DIAN.
        var suggests = payments.Any(p => p.Amount > 0 && SuggestsDian(p.MethodId));
        // The suggestion is recomputed over the final payments, including that cash line;
        // zero-amount payments do not count.
        State.SetMethodSuggestsDian(suggests);

        // False means no receipt was issued. The terminal-approved tenders are then voided,
        // stopping at the first one that fails.
        var closed = await State.CheckoutAsync(payments);
        if (!closed)
        {
            // El recibo no quedó emitido: ninguna tarjeta del datáfono debe quedar aprobada
            // por una venta que no se cerró. Se intenta anular cada una; las que no se puedan
            // anular quedan en la lista para que el cajero decida.
            foreach (var t in _tenders.Where(IsTerminal).ToList())
                if (!await VoidTerminalAsync(t)) break; // una queda sin anular: mejor parar y que lo vea
        }
    }

    /// <summary>IGTF de todos los cobros en divisa.</summary>
    private decimal Igtf => _tenders.Sum(t => t.Igtf);

    /// <summary>
    /// Without loaded rates the percentage is 0, so foreign payments carry no IGTF.
    /// </summary>
    private decimal IgtfPercent => State.Rates?.IgtfPercent ?? 0m;

    /// <summary>
    /// Blank text gives null, meaning "pay the due amount in the currency". Text that does not
    /// parse in the country culture gives 0, which `CanAddForeign` rejects because `Tendered` must
    /// be above zero.
    /// </summary>
    private decimal? ForeignValue(PaymentMethodDto m) =>
        string.IsNullOrWhiteSpace(_foreign) ? null
            : (decimal.TryParse(_foreign, System.Globalization.NumberStyles.Number, CountryFormat.Culture, out var v) ? v : 0m);

    /// <summary>Cotiza el caso en vivo (null mientras no haya tasa).</summary>
    private ForeignQuote? Quote(PaymentMethodDto m, decimal? typed)
    {
        // No quote without rates or without a method currency. The rate is the method's own rate
        // type if it has one, else the official rate for that currency.
        if (State.Rates is not { } rates || m.Currency is not { } code) return null;
        var rate = m.RateTypeId is { } id
            ? rates.Rates.FirstOrDefault(t => t.Id == id)
            : rates.Rates.FirstOrDefault(t => t.CurrencyCode == code && t.IsOfficial);
        // A missing or non-positive current rate gives no quote, and the entry shows the "no rate"
        // hint.
        if (rate?.Current is not > 0) return null;
        var value = rate.Current.Value;
        // When the currency is not listed, its code is used for every text and 2 decimals are
        // assumed.
        var currency = rates.Currencies.FirstOrDefault(c => c.Code == code)
                       ?? new CurrencyInfoDto(code, code, code, 2);
        // IGTF applies only to methods flagged to charge it.
        var percent = m.ChargesIgtf ? IgtfPercent : 0m;

        // Lo que falta con su IGTF, en moneda legal y en la divisa (redondeado hacia arriba a su unidad mínima).
        var due = Remaining + CountryFormat.Round(Remaining * percent / 100m);
        // The due amount is scaled to minor units and rounded up. Example: 100,000 remaining, IGTF
        // 3 %, rate 4,000, 2 decimals: due 103,000 and dueForeign = ceil(103,000 / 4,000 × 100) /
        // 100 = 25.75. A blank field tenders 25.75, worth 103,000.
        var unit = (decimal)Math.Pow(10, currency.Decimals);
        var dueForeign = Math.Ceiling(due / value * unit) / unit;
        var tendered = typed ?? dueForeign;
        var legal = CountryFormat.Round(tendered * value);

        decimal applied, covered;
        // When the legal value covers the due amount, the whole remainder is applied and the IGTF
        // is the full surcharge. In the example, 103,000 applies 100,000 with 3,000 IGTF.
        if (legal >= due)
        {
            applied = Remaining;
            covered = due;
        }
        else
        {
            // A short payment is split into applied amount and IGTF by dividing by 1 + percent. In
            // the example, 20 tendered is worth 80,000, of which about 77,670 is applied and the
            // rest is IGTF.
            applied = CountryFormat.Round(legal / (1m + percent / 100m));
            covered = legal;
        }
        // Change is whatever exceeds the covered amount. In the example, 30 tendered is worth
        // 120,000, gives 17,000 change in legal currency, and 17,000 / 4,000 = 4.25 in the
        // currency.
        var change = legal - covered;
        return new ForeignQuote(currency, value, dueForeign, tendered, legal, applied, covered - applied, change,
            Math.Round(change / value, currency.Decimals, MidpointRounding.AwayFromZero));
    }

    /// <summary>Se puede agregar el pago en divisas.</summary>
    private bool CanAddForeign(PaymentMethodDto m)
    {
        // Nothing can be added once nothing remains, or without a quote with a positive tendered
        // amount.
        if (Remaining <= 0) return false;
        var quote = Quote(m, ForeignValue(m));
        if (quote is not { Tendered: > 0 }) return false;
        // Foreign cash accepts any amount, since its change is given back. Other kinds may exceed
        // the due amount by at most the legal value of one minor unit of the currency plus 0.01:
        // at rate 4,000 with 2 decimals, 40.01. They also need a reference when the method demands
        // one.
        return m.Kind == PayMethod.Cash
            ? true
            // Lo que entrega por encima del saldo tiene que ser menos de una unidad
            // de la divisa: una tarjeta no da devuelta.
            : quote.Change <= quote.Rate / (decimal)Math.Pow(10, quote.Currency.Decimals) + 0.01m
              && (!m.RequiresReference || _reference.Trim().Length > 0);
    }

    /// <summary>
    /// Agrega el pago en divisas con su IGTF; si fue efectivo, el cambio se devuelve
    /// en moneda legal o en la misma divisa, según se elija.
    /// </summary>
    private async Task AddForeignAsync()
    {
        // The quote is recomputed from the current inputs, so the tender matches what the screen
        // shows.
        if (_selected is not { Currency: { } } m || !CanAddForeign(m)) return;
        var quote = Quote(m, ForeignValue(m));
        if (quote == null) return;
        // Cash decides the reference handling and the change handling below.
        var isCash = m.Kind == PayMethod.Cash;

        // Only cash records change; other kinds were limited by `CanAddForeign` to a fraction of a
        // minor unit.
        decimal foreignChange = isCash ? quote.Change : 0m;
        // The amount is the applied legal value, without IGTF. A card puts the typed reference in
        // the approval slot; other non-cash kinds put it in the reference slot. The foreign amount
        // tendered is kept, and a change currency code is set only when cash change goes back in
        // the currency.
        var input = new PaymentInput(m.Kind, quote.Applied, null, null, null,
            m.Kind == PayMethod.Card && !string.IsNullOrWhiteSpace(_reference) ? _reference.Trim() : null,
            m.Id,
            (isCash || string.IsNullOrWhiteSpace(_reference)) ? null : _reference.Trim(),
            null, null,
            quote.Tendered,
            isCash && _changeForeign ? quote.Currency.Code : null);
        // The label shows the amount received in the currency, plus the reference for non-cash
        // kinds.
        var label = m.Name + " " + CountryFormat.Money(quote.Tendered, quote.Currency)
                    + ((isCash || string.IsNullOrWhiteSpace(_reference)) ? "" : " · " + _reference.Trim());
        // IGTF is stored on the tender so `Igtf` and the tender list can show it. `ChangeText` is
        // set only for change returned in the currency, which is what `ChangeLabel` splits out.
        _tenders.Add(new Tender(label, input, quote.Igtf,
            foreignChange,
            isCash && _changeForeign ? CountryFormat.Money(quote.ChangeForeign, quote.Currency) : null));
        // Reselecting clears the foreign field and the change choice for the next payment.
        await SelectAsync(CashMethod ?? m);
    }

    /// <summary>
    /// Dots are removed first as thousand separators, so "50.000" parses as 50000. Failure gives 0.
    /// </summary>
    private static decimal Parse(string s) => PosState.TryParseNumber(s.Replace(".", ""), out var v) ? v : 0m;

    // ---- pantalla ------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The body and footer are passed to the modal as fragments. Closing goes through
        // `State.Close`.
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Title", "Cobrar");
        builder.AddComponentParameter(2, "Subtitle", $"{State.Draft?.Lines.Count} líneas · {State.Draft?.CustomerName}");
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, State.Close));
        builder.AddComponentParameter(4, "Wide", true);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderContent);
        // The footer uses its own sequence range from 520 up, apart from the body's.
        builder.AddComponentParameter(520, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(521, "button");
        builder.AddAttribute(522, "type", "button");
        builder.AddAttribute(523, "class", "pos-secondary");
        builder.AddAttribute(524, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.Close));
        builder.AddContent(525, "Volver ");
        builder.AddMarkupContent(526, "<kbd>Esc</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(527, "\r\n        ");
        builder.OpenElement(528, "button");
        builder.AddAttribute(529, "type", "button");
        builder.AddAttribute(530, "class", "pos-secondary");
        builder.AddAttribute(531, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showKeys = !_showKeys));
        builder.AddContent(532, "Teclas ");
        builder.AddMarkupContent(533, "<kbd>Alt+T</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(534, "\r\n        ");
        builder.OpenElement(535, "button");
        builder.AddAttribute(536, "type", "button");
        builder.AddAttribute(537, "class", "pos-primary pay2-confirm");
        // `&&` binds tighter than `||`: the button is disabled while busy or charging, or when
        // none of full payment, partial cash or a full pending value is possible.
        builder.AddAttribute(538, "disabled", State.Busy || _charging || !CanPay && !CashPartial && !PendingCoversAll);
        builder.AddAttribute(539, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
        // The label follows the same order as the branches of `ConfirmAsync`, so it names what
        // Enter or the click will actually do.
        builder.AddContent(540,
            PendingCoversAll ? $"Cobrar {PosState.Money(Remaining)} con {_selected!.Name}"
            : CashPartial ? "Agregar efectivo parcial"
            : CashExact ? $"Cobrar {PosState.Money(Remaining)} en efectivo"
            : Change > 0 ? $"Confirmar · cambio {ChangeLabel}"
            : "Confirmar pago");
        builder.AddContent(541, " ");
        builder.AddMarkupContent(542, "<kbd>Enter</kbd>");
        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // The key list from `Keys` is shown only while toggled by Alt+T or the footer button.
        if (_showKeys)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "help-grid pay2-keys");
            foreach (var (keys, description) in Keys)
            {
                builder.OpenElement(8, "div");
                builder.OpenElement(9, "kbd");
                builder.AddContent(10, keys);
                builder.CloseElement();
                builder.OpenElement(11, "span");
                builder.AddContent(12, description);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Resumen: total, pagado y lo que falta o sobra.
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "pay2-summary");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "cell");
        builder.AddMarkupContent(17, "<span>Total a pagar</span>");
        builder.OpenElement(18, "strong");
        // The shown total adds the IGTF of foreign tenders; `ReferenceText` may add a second line
        // for the same amount.
        builder.AddContent(19, PosState.Money(Total + Igtf));
        builder.CloseElement();
        if (State.ReferenceText(Total + Igtf, State.Draft) is { } reference)
        {
            builder.OpenElement(20, "small");
            builder.AddContent(21, reference);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n            ");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "cell");
        builder.AddMarkupContent(25, "<span>Pagado</span>");
        builder.OpenElement(26, "strong");
        builder.AddContent(27, PosState.Money(Paid));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\r\n            ");
        builder.OpenElement(29, "div");
        // The class and caption follow the sign of `Shown`: negative is missing, positive is
        // change, zero is complete.
        builder.AddAttribute(30, "class", "cell result " + (Shown < 0 ? "short" : Shown > 0 ? "change" : "ok"));
        builder.OpenElement(31, "span");
        builder.AddContent(32, Shown < 0 ? "Falta" : Shown > 0 ? "Cambio" : "Pago completo");
        builder.CloseElement();
        builder.AddMarkupContent(33, "\r\n                ");
        builder.OpenElement(34, "strong");
        builder.AddContent(35, ChangeLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n\r\n        ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "pay2-body");

        // Columna izquierda: cliente, vendedor, medios, pagos, propina y factura electrónica.
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "pay2-left");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "pay2-customer");
        builder.OpenComponent<MudIcon>(43);
        builder.AddComponentParameter(44, "Icon", Icons.Material.Rounded.Person);
        builder.AddComponentParameter(45, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(46, "\r\n                    ");
        builder.OpenElement(47, "span");
        builder.AddContent(48, "Cliente: ");
        // A pending customer is shown as missing, which `EnsureSellerAsync` enforces before
        // payment.
        if (State.Draft?.CustomerPending ?? false)
        {
            builder.AddMarkupContent(49, "<b class=\"pay2-missing\">sin indicar</b>");
        }
        else
        {
            builder.OpenElement(50, "b");
            builder.AddContent(51, State.Draft?.CustomerName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(52, "\r\n                    ");
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "type", "button");
        builder.AddAttribute(55, "class", "pos-secondary");
        // Disabled under the same rule as Alt+C; the tooltip explains that added payments must be
        // removed first.
        builder.AddAttribute(56, "disabled", !CanChangeCustomer);
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.ChangeCustomerFromPayment));
        builder.AddAttribute(58, "title", _tenders.Count > 0 ? "Quite los pagos agregados para cambiar el cliente" : "Elegir o crear el cliente (Alt+C)");
        builder.AddContent(59, "Cambiar ");
        builder.AddMarkupContent(60, "<kbd>Alt+C</kbd>");
        builder.CloseElement();
        builder.CloseElement();

        // The seller block appears only when `ShowSeller` holds.
        if (ShowSeller) RenderSeller(builder);

        builder.AddMarkupContent(100, "<div class=\"pay2-label\">Medio de pago</div>\r\n                ");
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "nx-paytiles pay2-tiles");
        builder.AddAttribute(103, "role", "tablist");
        // Only the first eight tiles get an F-key label, matching `OnKey`. Blocked credit is
        // dimmed and captioned but still clickable, so `SelectAsync` can explain the reason. The
        // lambda captures the loop's own local, so each tile selects its own method.
        for (var i = 0; i < _methods.Count; i++)
        {
            var m = _methods[i];
            builder.OpenComponent<PayMethodTile>(104);
            builder.AddComponentParameter(105, "Method", m);
            builder.AddComponentParameter(106, "Selected", _selected?.Id == m.Id);
            builder.AddComponentParameter(107, "Shortcut", i < 8 ? $"F{i + 1}" : null);
            builder.AddComponentParameter(108, "Dimmed", !Allowed(m));
            builder.AddComponentParameter(109, "Caption", BlockedCaption(m));
            builder.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create(this, () => SelectAsync(m)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // The tender list also appears with no tenders when an exchange credit applies, to show
        // that credit.
        if (State.Exchange != null || _tenders.Count > 0) RenderTenders(builder);
        // Tip and split options exist only on dining bills; the e-invoice block appears only when
        // its module is enabled.
        if (State.IsDiningBill) RenderTip(builder);
        if (State.EInvoice is { ModuleEnabled: true } einvoice) RenderElectronic(builder, einvoice);

        builder.CloseElement();
        builder.AddMarkupContent(223, "\r\n\r\n            ");

        // Columna derecha: el ingreso del medio elegido.
        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "pay2-entry");
        RenderEntryFields(builder);
        // The number pad and the add button appear only while something remains. The pad's target
        // selector mirrors `_target`; a card's reference goes to the approval input.
        if (Remaining > 0)
        {
            builder.OpenComponent<NumPad>(489);
            builder.AddComponentParameter(490, "Value", CurrentValue);
            builder.AddComponentParameter(491, "ValueChanged", EventCallback.Factory.Create<string>(this, SetCurrentValue));
            builder.AddComponentParameter(492, "Target", _target switch
            {
                "amount" => "#pay-amount",
                "foreign" => "#pay-foreign",
                "reference" => _selected?.Kind == PayMethod.Card ? "#pay-approval" : "#pay-reference",
                _ => "#pay-cash"
            });
            builder.CloseComponent();
            // This add button is for legal non-cash methods only; foreign methods render their own
            // button. For partial cash a note shows what will still be missing.
            if (_selected is { Kind: not PayMethod.Cash, Currency: null } selected)
            {
                builder.OpenElement(493, "button");
                builder.AddAttribute(494, "type", "button");
                builder.AddAttribute(495, "class", "pos-primary pay2-add");
                builder.AddAttribute(496, "disabled", _charging || !CanAdd);
                builder.AddAttribute(497, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddTenderAsync));
                builder.AddContent(498, selected.Kind == PayMethod.Card && Terminal.IsIntegrated
                    ? (_charging ? "Esperando el datáfono…" : "Cobrar en el datáfono")
                    : "Agregar " + selected.Name);
                builder.AddContent(499, " ");
                builder.AddMarkupContent(500, "<kbd>Enter</kbd>");
                builder.CloseElement();
                builder.AddMarkupContent(501, "\r\n                        ");
                builder.AddMarkupContent(502, "<small class=\"nx-text-muted pay2-note\">Lo que falte después se completa en efectivo o con otro medio.</small>");
            }
            else if (CashPartial)
            {
                builder.OpenElement(503, "small");
                builder.AddAttribute(504, "class", "nx-text-muted pay2-note");
                builder.AddMarkupContent(505, "Faltarán ");
                builder.AddContent(506, PosState.Money(Remaining - CashGiven));
                builder.AddMarkupContent(507, ": complételo con otro medio.");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        // While a line lacks its serial, `CanPay` is false and this alert says which line.
        if (State.LineMissingSerials is { } line)
        {
            builder.OpenElement(508, "div");
            builder.AddAttribute(509, "class", "pos-alert");
            builder.AddContent(510, "Falta escanear la serie o IMEI de ");
            builder.AddContent(511, line.Name);
            builder.AddContent(512, ".");
            builder.CloseElement();
        }
        // The notice can clear `_error` through its change callback.
        builder.OpenComponent<PosErrorNotice>(513);
        builder.AddComponentParameter(514, "Message", _error);
        builder.AddComponentParameter(515, "MessageChanged", EventCallback.Factory.Create<string>(this, value => _error = value));
        builder.CloseComponent();
        builder.AddMarkupContent(516, "\r\n        ");
        builder.OpenComponent<ErrorNotice>(517);
        builder.AddComponentParameter(518, "Message", _terminalError);
        builder.AddComponentParameter(519, "Title", "El pago sigue en la venta");
        builder.CloseComponent();
    }

    private void RenderSeller(RenderTreeBuilder builder)
    {
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "pay2-label");
        builder.AddContent(63, "Vendedor");
        // The label marks the seller as mandatory when the mode is Required.
        builder.AddContent(64, _sellerMode == SellerModeKind.Required ? " (obligatorio)" : "");
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n                    ");
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "pay-seller " + (_sellerMissing ? "missing" : ""));
        // A chosen seller is shown with a button to clear it; otherwise the input and the match
        // list are rendered.
        if (ChosenSeller is { } chosen)
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "pay-seller-chosen");
            builder.OpenElement(70, "span");
            builder.OpenElement(71, "b");
            builder.AddContent(72, chosen.Name);
            builder.CloseElement();
            builder.AddMarkupContent(73, " · ");
            builder.AddContent(74, chosen.Code);
            builder.CloseElement();
            builder.AddMarkupContent(75, "\r\n                                ");
            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "type", "button");
            builder.AddAttribute(78, "class", "pos-icon-btn");
            builder.AddAttribute(79, "aria-label", "Cambiar el vendedor");
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSellerAsync));
            builder.AddMarkupContent(81, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(82, "input");
            // This id is the target of every seller focus call.
            builder.AddAttribute(83, "id", "pay-seller");
            builder.AddAttribute(84, "class", "nx-no-enter pos-input");
            builder.AddAttribute(85, "placeholder", "Código o nombre del vendedor");
            builder.AddAttribute(86, "autocomplete", "off");
            builder.AddAttribute(87, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SellerKey));
            builder.AddAttribute(88, "aria-label", "Vendedor");
            // `AddBinding` uses two sequence numbers (value and event), so the next one rendered
            // here starts two later.
            AddBinding(builder, 89, _sellerQuery, value => _sellerQuery = value);
            builder.CloseElement();
            builder.AddMarkupContent(91, "\r\n                            ");
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "pay-seller-list");
            foreach (var s in SellerMatches)
            {
                builder.OpenElement(94, "button");
                builder.AddAttribute(95, "type", "button");
                // The foreach variable is fresh on each pass, so each button picks its own seller.
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickSellerAsync(s)));
                builder.OpenElement(97, "b");
                builder.AddContent(98, s.Code);
                builder.CloseElement();
                builder.AddContent(99, s.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderTenders(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(111, "<div class=\"pay2-label\">Pagos agregados</div>\r\n                    ");
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "pay2-tenders");
        // The exchange line shows only the credit applied to this sale, capped at the total.
        if (State.Exchange is { } exchange)
        {
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "pay-tender exchange");
            builder.OpenElement(116, "span");
            builder.AddContent(117, "Cambio sobre ");
            builder.AddContent(118, exchange.OriginalNumber);
            builder.CloseElement();
            builder.OpenElement(119, "strong");
            builder.AddMarkupContent(120, "−");
            builder.AddContent(121, PosState.Money(ExchangeApplied));
            builder.CloseElement();
            builder.CloseElement();
        }
        foreach (var t in _tenders)
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "pay-tender");
            builder.OpenElement(124, "span");
            builder.AddContent(125, t.Label);
            builder.CloseElement();
            builder.OpenElement(126, "strong");
            // Each tender shows its applied amount plus its IGTF, the legal value it covered.
            builder.AddContent(127, PosState.Money(t.Input.Amount + t.Igtf));
            builder.CloseElement();
            builder.AddMarkupContent(128, "\r\n                                ");
            builder.OpenElement(129, "button");
            builder.AddAttribute(130, "type", "button");
            builder.AddAttribute(131, "class", "pos-icon-btn");
            builder.AddAttribute(132, "aria-label", "Quitar " + t.Label);
            // Removing is blocked while a terminal operation runs.
            builder.AddAttribute(133, "disabled", _charging);
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveTenderAsync(t)));
            builder.AddMarkupContent(135, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (Igtf > 0)
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "pay-tender");
            builder.OpenElement(138, "span");
            builder.AddContent(139, "IGTF ");
            builder.AddContent(140, IgtfPercent.ToString("0.##"));
            builder.AddContent(141, " % incluido en los pagos en divisa");
            builder.CloseElement();
            builder.OpenElement(142, "strong");
            builder.AddContent(143, PosState.Money(Igtf));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderTip(RenderTreeBuilder builder)
    {
        // The suggested tip is computed on consumption without the tip. Example: 85,000 at 10 %
        // gives 8,500. A button is highlighted only when the current tip equals its value exactly.
        var consumption = State.Draft?.Total ?? 0m;
        var suggested = CountryFormat.Round(consumption * State.SuggestedTipPercent / 100m);
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "pay-tip");
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "pay-tip-row");
        builder.OpenElement(148, "span");
        builder.AddContent(149, "Consumo ");
        builder.AddContent(150, PosState.Money(consumption));
        builder.AddMarkupContent(151, " · propina voluntaria");
        builder.CloseElement();
        builder.AddMarkupContent(152, "\r\n                            ");
        builder.OpenElement(153, "strong");
        builder.AddContent(154, PosState.Money(State.Tip));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(155, "\r\n                        ");
        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "pay-tip-row");
        builder.OpenElement(158, "button");
        builder.AddAttribute(159, "type", "button");
        builder.AddAttribute(160, "class", State.Tip == 0 ? "on" : "");
        builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTip(0m)));
        builder.AddContent(162, "Sin propina");
        builder.CloseElement();
        // The suggested button is left out when the suggestion rounds to zero.
        if (suggested > 0)
        {
            builder.OpenElement(163, "button");
            builder.AddAttribute(164, "type", "button");
            builder.AddAttribute(165, "class", State.Tip == suggested ? "on" : "");
            builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTip(suggested)));
            builder.AddContent(167, State.SuggestedTipPercent.ToString("0.##"));
            builder.AddContent(168, " % sugerido");
            builder.CloseElement();
        }
        builder.OpenElement(169, "input");
        builder.AddAttribute(170, "class", "nx-no-enter pos-input nx-amount");
        builder.AddAttribute(171, "inputmode", "numeric");
        builder.AddAttribute(172, "placeholder", "Otro valor");
        builder.AddAttribute(173, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TipKey));
        builder.AddAttribute(174, "aria-label", "Otro valor de propina");
        // The free tip is applied only on Enter in `TipKey`; typing just updates `_tipText`.
        AddBinding(builder, 175, _tipText, value => _tipText = value);
        builder.CloseElement();
        builder.CloseElement();
        // A split by value takes precedence over a split into equal parts. Each person's share is
        // computed from the current `Total`, tip included, and capped at what remains when filled
        // in.
        if (State.SplitAmounts.Count > 0)
        {
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "pay-tip-row pay-split-values");
            for (var v = 0; v < State.SplitAmounts.Count; v++)
            {
                var share = ValueShare(v);
                builder.OpenElement(179, "button");
                builder.AddAttribute(180, "type", "button");
                builder.AddAttribute(181, "disabled", Remaining <= 0);
                builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => _amount = PosState.Amount(Math.Min(share, Remaining))));
                builder.AddContent(183, "Persona ");
                builder.AddContent(184, v + 1);
                builder.AddMarkupContent(185, " · ");
                builder.AddContent(186, PosState.Money(share));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (State.SplitParts > 1)
        {
            // Equal parts round up: 100,000 among 3 shows 33,334 each. The button fills the amount
            // with at most what remains.
            builder.OpenElement(187, "div");
            builder.AddAttribute(188, "class", "pay-tip-row");
            builder.OpenElement(189, "span");
            builder.AddContent(190, "Entre ");
            builder.AddContent(191, State.SplitParts);
            builder.AddContent(192, " personas: ");
            builder.OpenElement(193, "b");
            builder.AddContent(194, PosState.Money(PerPerson));
            builder.CloseElement();
            builder.AddContent(195, " cada una");
            builder.CloseElement();
            builder.AddMarkupContent(196, "\r\n                                ");
            builder.OpenElement(197, "button");
            builder.AddAttribute(198, "type", "button");
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => _amount = PosState.Amount(Math.Min(PerPerson, Remaining))));
            builder.AddContent(200, "Cobrar una parte");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderElectronic(RenderTreeBuilder builder, EInvoiceStatusDto einvoice)
    {
        // The switch is disabled unless the sale can go electronic and the cashier may choose. The
        // invoice/POS switch appears only while sending, and otherwise the reason it is not ready
        // is shown.
        var canChoose = CanChooseElectronic;
        builder.OpenElement(201, "div");
        builder.AddAttribute(202, "class", "pay-dian " + (State.SendToDian ? "on" : ""));
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "pay-dian-main");
        builder.OpenComponent<MudSwitch<bool>>(205);
        builder.AddComponentParameter(206, "Value", State.SendToDian);
        builder.AddComponentParameter(207, "ValueChanged", EventCallback.Factory.Create<bool>(this, State.SetSendToDian));
        builder.AddComponentParameter(208, "Color", Color.Success);
        builder.AddComponentParameter(209, "Disabled", !State.CanSendToDian || !canChoose);
        builder.AddComponentParameter(210, "Label", "Factura electrónica");
        builder.CloseComponent();
        if (State.CanSendToDian && canChoose)
            builder.AddMarkupContent(211, "<kbd>F11</kbd>");
        builder.CloseElement();
        if (State.SendToDian)
        {
            builder.OpenComponent<MudSwitch<bool>>(212);
            builder.AddComponentParameter(213, "Value", State.AsInvoice);
            builder.AddComponentParameter(214, "ValueChanged", EventCallback.Factory.Create<bool>(this, State.SetAsInvoice));
            builder.AddComponentParameter(215, "Color", Color.Primary);
            builder.AddComponentParameter(216, "Disabled", !State.CanChooseInvoice);
            builder.AddComponentParameter(217, "Label", State.AsInvoice ? "Factura de venta a " + State.Draft?.CustomerName : "POS electrónico");
            builder.CloseComponent();
            // In the test environment a note warns that the document has no fiscal validity.
            if (einvoice.Environment == EEnvironment.Test)
                builder.AddMarkupContent(218, "<small class=\"nx-text-muted\">Ambiente de pruebas: sin validez fiscal.</small>");
        }
        else if (!State.CanSendToDian)
        {
            builder.OpenElement(219, "small");
            builder.AddAttribute(220, "class", "nx-text-muted");
            builder.AddContent(221, einvoice.NotReadyReason ?? "Facturación electrónica no disponible.");
            builder.CloseElement();
        }
        if (State.OnlyElectronic)
            builder.AddMarkupContent(222, "<small class=\"nx-text-muted\">Solo facturas electrónicas (Configuración › Facturación electrónica).</small>");
        builder.CloseElement();
    }

    private void RenderEntryFields(RenderTreeBuilder builder)
    {
        // When nothing remains, only the done panel is shown and no inputs.
        if (Remaining <= 0)
        {
            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "pay2-done");
            builder.OpenComponent<MudIcon>(228);
            builder.AddComponentParameter(229, "Icon", Icons.Material.Rounded.CheckCircle);
            builder.AddComponentParameter(230, "Size", Size.Large);
            builder.CloseComponent();
            builder.AddMarkupContent(231, "\r\n                        ");
            builder.AddMarkupContent(232, "<strong>Pago completo</strong>\r\n                        ");
            builder.AddMarkupContent(233, "<span>Confirme para terminar la venta.</span>");
            builder.CloseElement();
            return;
        }
        // Foreign methods are checked first, foreign cash included. Then legal cash, including a
        // null selection. Then the other methods.
        if (_selected is { Currency: { } code } foreignMethod)
        {
            RenderForeignEntry(builder, foreignMethod, code);
            return;
        }
        if (IsCash(_selected))
        {
            RenderCashEntry(builder);
            return;
        }
        if (_selected is { } m) RenderMethodEntry(builder, m);
    }

    private void RenderForeignEntry(RenderTreeBuilder builder, PaymentMethodDto m, string code)
    {
        // The quote is recomputed on each render from the typed value, so the equivalent, IGTF and
        // change follow the keystrokes.
        var quote = Quote(m, ForeignValue(m));
        builder.OpenElement(234, "div");
        builder.AddAttribute(235, "class", "pay2-entry-title");
        builder.OpenElement(236, "span");
        builder.AddContent(237, m.Name);
        builder.CloseElement();
        builder.OpenElement(238, "small");
        builder.AddContent(239, "falta ");
        // With a rate, the missing amount is shown in the currency, IGTF included.
        builder.AddContent(240, quote == null ? PosState.Money(Remaining) : CountryFormat.Money(quote.Due, quote.Currency));
        builder.CloseElement();
        builder.CloseElement();
        // Without a rate only the hint is shown; no input and no add button.
        if (quote == null)
        {
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "pos-hint");
            builder.AddContent(243, "No hay tasa cargada para ");
            builder.AddContent(244, code);
            builder.AddMarkupContent(245, ". Cárguela en Configuración › Monedas y tasas.");
            builder.CloseElement();
            return;
        }
        builder.OpenElement(246, "label");
        builder.AddAttribute(247, "class", "pos-field");
        builder.OpenElement(248, "span");
        builder.AddContent(249, "Recibido en ");
        builder.AddContent(250, quote.Currency.Symbol);
        builder.CloseElement();
        builder.AddMarkupContent(251, "\r\n                            ");
        builder.OpenElement(252, "input");
        builder.AddAttribute(253, "id", "pay-foreign");
        builder.AddAttribute(254, "class", "nx-no-enter pos-input big");
        builder.AddAttribute(255, "inputmode", "decimal");
        // The placeholder is the due amount in the currency's decimals, which a blank field will
        // tender.
        builder.AddAttribute(256, "placeholder", quote.Due.ToString("N" + quote.Currency.Decimals, CountryFormat.Culture));
        builder.AddAttribute(257, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(258, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _target = "foreign"));
        AddBinding(builder, 259, _foreign, value => _foreign = value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(261, "\r\n                        ");
        builder.OpenElement(262, "div");
        builder.AddAttribute(263, "class", "pos-hint");
        builder.AddMarkupContent(264, "\r\n                            Tasa ");
        builder.AddContent(265, quote.Rate.ToString("#,0.00######", CountryFormat.Culture));
        builder.AddMarkupContent(266, " · equivale a ");
        builder.AddContent(267, PosState.Money(quote.Legal));
        if (quote.Igtf > 0)
        {
            builder.OpenElement(268, "span");
            builder.AddMarkupContent(269, " · IGTF ");
            builder.AddContent(270, PosState.Money(quote.Igtf));
            builder.CloseElement();
        }
        // The change is shown in the currency only for cash returned in the currency; otherwise it
        // is shown in legal currency.
        if (quote.Change > 0)
        {
            builder.OpenElement(271, "span");
            builder.AddMarkupContent(272, " · cambio ");
            builder.AddContent(273, _changeForeign && m.Kind == PayMethod.Cash
                ? CountryFormat.Money(quote.ChangeForeign, quote.Currency)
                : PosState.Money(quote.Change));
            builder.CloseElement();
        }
        builder.CloseElement();
        // Cash chooses the change currency; other kinds get a reference field instead.
        if (m.Kind == PayMethod.Cash)
        {
            builder.OpenElement(274, "div");
            builder.AddAttribute(275, "class", "pay2-quick");
            builder.OpenElement(276, "button");
            builder.AddAttribute(277, "type", "button");
            builder.AddAttribute(278, "class", _changeForeign ? "" : "on");
            builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _changeForeign = false));
            builder.AddContent(280, "Cambio en ");
            builder.AddContent(281, CountryFormat.Legal.Symbol);
            builder.CloseElement();
            builder.AddMarkupContent(282, "\r\n                                ");
            builder.OpenElement(283, "button");
            builder.AddAttribute(284, "type", "button");
            builder.AddAttribute(285, "class", _changeForeign ? "on" : "");
            builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _changeForeign = true));
            builder.AddContent(287, "Cambio en ");
            builder.AddContent(288, quote.Currency.Symbol);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(289, "label");
            builder.AddAttribute(290, "class", "pos-field");
            builder.OpenElement(291, "span");
            builder.AddContent(292, m.RequiresReference ? "Referencia de la transacción (obligatoria)" : "Referencia (opcional)");
            builder.CloseElement();
            builder.AddMarkupContent(293, "\r\n                                ");
            builder.OpenElement(294, "input");
            builder.AddAttribute(295, "id", "pay-reference");
            builder.AddAttribute(296, "class", "nx-no-enter pos-input");
            builder.AddAttribute(297, "maxlength", "60");
            builder.AddAttribute(298, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            builder.AddAttribute(299, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _target = "reference"));
            AddBinding(builder, 300, _reference, value => _reference = value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(302, "button");
        builder.AddAttribute(303, "type", "button");
        builder.AddAttribute(304, "class", "pos-primary pay2-add");
        // Enabled under the same rule `AddForeignAsync` checks.
        builder.AddAttribute(305, "disabled", _charging || !CanAddForeign(m));
        builder.AddAttribute(306, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddForeignAsync));
        builder.AddContent(307, "Agregar ");
        builder.AddContent(308, m.Name);
        builder.AddContent(309, " ");
        builder.AddMarkupContent(310, "<kbd>Enter</kbd>");
        builder.CloseElement();
    }

    private void RenderCashEntry(RenderTreeBuilder builder)
    {
        builder.OpenElement(311, "div");
        builder.AddAttribute(312, "class", "pay2-entry-title");
        builder.AddMarkupContent(313, "<span>Efectivo</span>");
        builder.OpenElement(314, "small");
        builder.AddContent(315, "falta ");
        builder.AddContent(316, PosState.Money(Remaining));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(317, "\r\n                    ");
        builder.OpenElement(318, "label");
        builder.AddAttribute(319, "class", "pos-field");
        builder.AddMarkupContent(320, "<span>Recibido</span>\r\n                        ");
        builder.OpenElement(321, "input");
        builder.AddAttribute(322, "id", "pay-cash");
        builder.AddAttribute(323, "class", "nx-no-enter pos-input big nx-amount");
        builder.AddAttribute(324, "inputmode", "numeric");
        builder.AddAttribute(325, "placeholder", PosState.Qty(Remaining));
        builder.AddAttribute(326, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(327, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _target = "cash"));
        AddBinding(builder, 328, _cash, value => _cash = value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(330, "\r\n                    ");
        builder.OpenElement(331, "div");
        builder.AddAttribute(332, "class", "pay2-quick");
        builder.OpenElement(333, "button");
        builder.AddAttribute(334, "type", "button");
        // "Exact" clears the field, and it is highlighted while the field is blank.
        builder.AddAttribute(335, "class", "exact " + (string.IsNullOrWhiteSpace(_cash) ? "on" : ""));
        builder.AddAttribute(336, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cash = string.Empty));
        builder.AddContent(337, "Exacto ");
        builder.AddMarkupContent(338, "<kbd>F9</kbd>");
        builder.CloseElement();
        // Only suggestions above the remainder are offered. A button is highlighted when the typed
        // text equals its formatted amount.
        foreach (var s in Suggestions.Where(s => s > Remaining))
        {
            builder.OpenElement(339, "button");
            builder.AddAttribute(340, "type", "button");
            builder.AddAttribute(341, "class", _cash == PosState.Amount(s) ? "on" : "");
            builder.AddAttribute(342, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cash = PosState.Amount(s)));
            builder.AddContent(343, PosState.Money(s));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderMethodEntry(RenderTreeBuilder builder, PaymentMethodDto m)
    {
        builder.OpenElement(344, "div");
        builder.AddAttribute(345, "class", "pay2-entry-title");
        builder.OpenElement(346, "span");
        builder.AddContent(347, m.Name);
        builder.CloseElement();
        builder.OpenElement(348, "small");
        builder.AddContent(349, "falta ");
        builder.AddContent(350, PosState.Money(Remaining));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(351, "\r\n                    ");
        builder.OpenElement(352, "label");
        builder.AddAttribute(353, "class", "pos-field");
        builder.AddMarkupContent(354, "<span>Valor</span>\r\n                        ");
        builder.OpenElement(355, "input");
        builder.AddAttribute(356, "id", "pay-amount");
        builder.AddAttribute(357, "class", "nx-no-enter pos-input big nx-amount");
        builder.AddAttribute(358, "inputmode", "numeric");
        builder.AddAttribute(359, "placeholder", PosState.Qty(Remaining));
        builder.AddAttribute(360, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(361, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _target = "amount"));
        AddBinding(builder, 362, _amount, value => _amount = value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(364, "\r\n                    ");
        builder.OpenElement(365, "div");
        builder.AddAttribute(366, "class", "pay2-quick");
        builder.OpenElement(367, "button");
        builder.AddAttribute(368, "type", "button");
        builder.AddAttribute(369, "class", "exact " + (string.IsNullOrWhiteSpace(_amount) ? "on" : ""));
        builder.AddAttribute(370, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AllRemaining));
        builder.AddContent(371, "Todo lo que falta ");
        builder.AddMarkupContent(372, "<kbd>F9</kbd>");
        builder.CloseElement();
        // The half button appears only from 2 upward, matching the guard in `HalfRemaining`.
        if (Remaining >= 2)
        {
            builder.OpenElement(373, "button");
            builder.AddAttribute(374, "type", "button");
            builder.AddAttribute(375, "class", _amount == Half ? "on" : "");
            builder.AddAttribute(376, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HalfRemaining));
            builder.AddContent(377, "La mitad");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Each listed kind returns after its own block, so the QR and reference fields below are
        // rendered only for other kinds.
        switch (m.Kind)
        {
            case PayMethod.Card:
                // With an integrated terminal there is nothing to type besides the value; the
                // terminal supplies the card data.
                if (Terminal.IsIntegrated)
                {
                    builder.OpenElement(378, "div");
                    builder.AddAttribute(379, "class", "pos-hint");
                    builder.AddContent(380, Terminal.Name);
                    builder.AddMarkupContent(381, ": al presionar Enter se envía el valor al datáfono.");
                    builder.CloseElement();
                    return;
                }
                builder.OpenElement(382, "div");
                builder.AddAttribute(383, "class", "pay-row");
                builder.OpenElement(384, "label");
                builder.AddAttribute(385, "class", "pos-field");
                builder.AddMarkupContent(386, "<span>Franquicia</span>\r\n                                        ");
                builder.OpenElement(387, "select");
                builder.AddAttribute(388, "class", "pos-input");
                // The select commits on change rather than on each input.
                AddBinding(builder, 389, _brand, value => _brand = value, "onchange");
                foreach (var brand in Brands)
                {
                    builder.OpenElement(391, "option");
                    builder.AddAttribute(392, "value", brand);
                    builder.AddContent(393, brand);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(394, "\r\n                                    ");
                builder.OpenElement(395, "label");
                builder.AddAttribute(396, "class", "pos-field");
                builder.AddMarkupContent(397, "<span>Últimos 4</span>\r\n                                        ");
                builder.OpenElement(398, "input");
                builder.AddAttribute(399, "class", "nx-no-enter pos-input");
                builder.AddAttribute(400, "inputmode", "numeric");
                builder.AddAttribute(401, "maxlength", "4");
                builder.AddAttribute(402, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
                AddBinding(builder, 403, _last4, value => _last4 = value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(405, "\r\n                                ");
                builder.OpenElement(406, "label");
                builder.AddAttribute(407, "class", "pos-field");
                builder.OpenElement(408, "span");
                builder.AddContent(409, m.RequiresReference ? "Número de aprobación (obligatorio)" : "Número de aprobación (opcional)");
                builder.CloseElement();
                builder.AddMarkupContent(410, "\r\n                                    ");
                builder.OpenElement(411, "input");
                builder.AddAttribute(412, "id", "pay-approval");
                builder.AddAttribute(413, "class", "nx-no-enter pos-input");
                builder.AddAttribute(414, "maxlength", "30");
                builder.AddAttribute(415, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
                builder.AddAttribute(416, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _target = "reference"));
                AddBinding(builder, 417, _reference, value => _reference = value);
                builder.CloseElement();
                builder.CloseElement();
                return;

            case PayMethod.GiftCard or PayMethod.StoreCredit:
                builder.OpenElement(419, "label");
                builder.AddAttribute(420, "class", "pos-field");
                builder.AddMarkupContent(421, "<span>Código (escanee la tarjeta o el bono)</span>\r\n                                ");
                builder.OpenElement(422, "input");
                builder.AddAttribute(423, "id", "pay-code");
                builder.AddAttribute(424, "class", "nx-no-enter pos-input");
                builder.AddAttribute(425, "maxlength", "30");
                builder.AddAttribute(426, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnCodeKey));
                AddBinding(builder, 427, _code, value => _code = value);
                builder.CloseElement();
                builder.CloseElement();
                // Card details appear only after a lookup. The hint is marked ok when the card is
                // active, unexpired and has a positive balance.
                if (_card is not { } card) return;
                builder.OpenElement(429, "div");
                builder.AddAttribute(430, "class", "pos-hint " + (card.IsActive && !card.IsExpired && card.Balance > 0 ? "ok" : ""));
                builder.AddMarkupContent(431, "\r\n                                    Saldo ");
                builder.AddContent(432, PosState.Money(card.Balance));
                builder.AddContent(433, card.ExpiresOn is { } expires ? $" · vence {expires:dd/MM/yyyy}" : "");
                builder.AddContent(434, card.IsExpired ? " · vencida" : "");
                builder.AddContent(435, !card.IsActive ? " · inactiva" : "");
                builder.CloseElement();
                return;

            case PayMethod.Points:
            {
                if (State.Draft is not { } draft) return;
                // Shows the points held, their money value and the points this payment uses:
                // ceil(`AmountValue` / `PointValue`), so 95 at 10 per point uses 10.
                var canRedeem = draft.CustomerPoints >= draft.PointsMinRedeem;
                builder.OpenElement(436, "div");
                builder.AddAttribute(437, "class", "pos-hint " + (canRedeem ? "ok" : ""));
                builder.AddContent(438, draft.CustomerName);
                builder.AddContent(439, " tiene ");
                builder.AddContent(440, draft.CustomerPoints.ToString("N0"));
                builder.AddContent(441, " puntos (");
                builder.AddContent(442, PosState.Money(draft.CustomerPoints * draft.PointValue));
                builder.AddMarkupContent(443, ").\r\n                                    ");
                builder.AddContent(444, canRedeem
                    ? $"Este pago usa {Math.Ceiling(AmountValue / draft.PointValue):N0} puntos."
                    : $"Se redime desde {draft.PointsMinRedeem:N0} puntos.");
                builder.CloseElement();
                return;
            }

            case PayMethod.CustomerCredit:
                builder.OpenElement(445, "div");
                builder.AddAttribute(446, "class", "pos-hint");
                // Unlimited credit shows the current debt; otherwise the available credit is
                // shown.
                if (State.Draft?.CustomerCreditUnlimited ?? false)
                {
                    builder.OpenElement(447, "span");
                    builder.AddContent(448, State.Draft.CustomerName);
                    builder.AddContent(449, " tiene ");
                    builder.AddMarkupContent(450, "<strong>crédito sin límite</strong> (debe ");
                    builder.AddContent(451, PosState.Money(State.Draft.CustomerBalance));
                    builder.AddContent(452, ")");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(453, "span");
                    builder.AddContent(454, "Cupo disponible de ");
                    builder.AddContent(455, State.Draft?.CustomerName);
                    builder.AddContent(456, ": ");
                    builder.OpenElement(457, "strong");
                    builder.AddContent(458, PosState.Money(State.Draft?.CustomerCreditAvailable ?? 0m));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                return;

            case PayMethod.Advance:
                builder.OpenElement(459, "div");
                builder.AddAttribute(460, "class", "pos-hint ok");
                builder.AddContent(461, "Anticipos de ");
                builder.AddContent(462, State.Draft?.CustomerName);
                builder.AddContent(463, ": ");
                builder.OpenElement(464, "strong");
                builder.AddContent(465, PosState.Money(State.Draft?.CustomerAdvanceAvailable ?? 0m));
                builder.CloseElement();
                builder.CloseElement();
                return;
        }

        // The QR image URL includes `QrVersion`, and the amount shown is the value about to be
        // added.
        if (m.HasQr)
        {
            builder.OpenElement(466, "div");
            builder.AddAttribute(467, "class", "pay-qr");
            builder.OpenElement(468, "img");
            builder.AddAttribute(469, "src", Stores.PaymentMethodQrUrl(m.Id, m.QrVersion));
            builder.AddAttribute(470, "alt", "QR de cobro " + m.Name);
            builder.CloseElement();
            builder.AddMarkupContent(471, "\r\n                                    ");
            builder.OpenElement(472, "div");
            builder.AddMarkupContent(473, "<span>Escanee y pague</span>");
            builder.OpenElement(474, "strong");
            builder.AddContent(475, PosState.Money(AmountValue));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(476, "label");
        builder.AddAttribute(477, "class", "pos-field");
        builder.OpenElement(478, "span");
        // The label marks the reference as mandatory when the method requires it, which `CanAdd`
        // and `MissingReference` enforce.
        builder.AddContent(479, m.RequiresReference ? "Referencia de la transacción (obligatoria)" : "Referencia (opcional)");
        builder.CloseElement();
        builder.AddMarkupContent(480, "\r\n                                ");
        builder.OpenElement(481, "input");
        builder.AddAttribute(482, "id", "pay-reference");
        builder.AddAttribute(483, "class", "nx-no-enter pos-input");
        builder.AddAttribute(484, "maxlength", "60");
        builder.AddAttribute(485, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(486, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _target = "reference"));
        AddBinding(builder, 487, _reference, value => _reference = value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Enlaza el valor de un campo en los dos sentidos.</summary>
    private void AddBinding(RenderTreeBuilder builder, int sequence, string value, Action<string> setter, string eventName = "oninput")
    {
        // Writes the value and its change handler at two consecutive sequence numbers.
        // `SetUpdatesAttributeName` marks "value" as the attribute the event updates, as Razor's
        // bind does. The default event is "oninput", so fields update on each keystroke.
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(sequence + 1, eventName, EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
    }

    /// <summary>
    /// `Igtf`, `Change` (the legal value to return) and `ChangeText` (change formatted in a foreign
    /// currency) keep their defaults except on foreign payments.
    /// </summary>
    private sealed record Tender(string Label, PaymentInput Input, decimal Igtf = 0, decimal Change = 0, string? ChangeText = null);

    /// <summary>
    /// `Due` and `Tendered` are in the currency. `Legal` is the tendered value in legal currency,
    /// `Applied` the part credited to the sale, `Igtf` the surcharge, `Change` the excess in legal
    /// currency and `ChangeForeign` that excess converted back.
    /// </summary>
    private sealed record ForeignQuote(CurrencyInfoDto Currency, decimal Rate, decimal Due, decimal Tendered,
        decimal Legal, decimal Applied, decimal Igtf, decimal Change, decimal ChangeForeign);
}
