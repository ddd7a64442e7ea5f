/*
 * Lets the cashier find a customer with credit, see that customer's account inside a modal, and
 * receive a payment against the balance. The `_account` field picks the view: when it is null, a
 * search box and result list are shown, and when it is set, the account summary and a receive form
 * are shown. At start it loads the draft sale's customer directly, unless that customer is the
 * context's final consumer. A submitted payment is posted, summarized in a message, printed, and
 * followed by a reload of the account so the form shows what is still owed. API failures are
 * written to the shared `State.Error` instead of being thrown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

/// <summary>
/// Payment on account - choosing the customer and receiving the amount.
/// On the cashier's side this is one customer and one number: what is owed,
/// and what comes to the till.
/// </summary>
public class AccountPaymentPanel : ComponentBase
{
    /// <summary>
    /// Raw text of the search box; it is trimmed only when a search runs.
    /// </summary>
    private string _search = string.Empty;
    private IReadOnlyList<CustomerDto> _customers = [];
    /// <summary>
    /// Null means the search view is shown; any value means that customer's account view is shown.
    /// </summary>
    private CustomerAccountDto? _account;
    /// <summary>
    /// Set only after a payment and never cleared here, so the last receipt line stays visible
    /// after switching to another customer.
    /// </summary>
    private string? _message;

    [Inject] private ICustomerClient Customers { get; set; } = default!;
    [Inject] private ICommercialClient Commercial { get; set; } = default!;
    [Inject] private PosJs Js { get; set; } = default!;
    [Inject] private PosState State { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // A sale that already belongs to a customer opens on that customer: the cashier
        // should not be asked to name someone the system already knows.
        var draft = State.Draft;
        // When `State.Context` is null the comparison is null against a Guid, which is true, so
        // the draft's customer is opened.
        if (draft is not null && State.Context?.FinalConsumerId != draft.CustomerId)
            await OpenAsync(draft.CustomerId);
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Focuses the search box once, on the first render, and only if no account is loaded by
        // then.
        if (!firstRender || _account is not null) return Task.CompletedTask;
        return Js.FocusAsync("#acc-search");
    }

    private async Task SearchAsync()
    {
        // Fewer than two non-space characters clears the list without calling the API; for example
        // " a " trims to "a", so the list empties.
        if (_search.Trim().Length < 2) { _customers = []; return; }
        try
        {
            // Customers with credit; the final consumer is never a debtor.
            var page = await Customers.GetCustomersAsync(_search.Trim(), 0, 10);
            // Filtering after paging means the list can be shorter than the page the service
            // returned.
            _customers = page.Items.Where(c => !c.IsFinalConsumer).ToList();
        }
        catch (ApiException ex) { State.Error = ex.Message; }
    }

    private async Task OpenAsync(Guid customerId)
    {
        try
        {
            // If the call fails, `_account` keeps its earlier value, so the view does not change.
            _account = await Commercial.GetCustomerAccountAsync(customerId);
        }
        catch (ApiException ex) { State.Error = ex.Message; }
    }

    private async Task PayAsync(ReceivePaymentRequest request)
    {
        // Clears any earlier error so that only this attempt's failure is shown.
        State.Error = null;
        try
        {
            // `_account` is non-null here because the form that raises this handler is rendered
            // only in the account view.
            var receipt = await Commercial.PayCustomerAccountAsync(_account!.CustomerId, request);
            // A change of 0 ends the text with a plain period; a positive change appends the
            // change amount as a second sentence.
            _message = $"Recibo {receipt.Number} por {PosState.Money(receipt.Amount)}"
                     + (receipt.Change > 0m ? $". Cambio {PosState.Money(receipt.Change)}." : ".");
            // The receipt of a credit payment is printed like any other document.
            try
            {
                // Any print failure is caught here so that the account still reloads after a
                // payment that is already recorded; if the reload itself fails, the outer catch
                // reports it and the old balance stays shown.
                await State.PrintDocumentAsync(await Commercial.GetReceiptPrintAsync(receipt.Id));
            }
            catch (Exception ex) { State.Error = ex.Message; }

            // The screen stays open in the balance that is left.
            _account = await Commercial.GetCustomerAccountAsync(_account.CustomerId);
        }
        catch (ApiException ex) { State.Error = ex.Message; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Title", "Abono de un cliente");
        builder.AddComponentParameter(2, "Subtitle", _account?.Name);
        // Closing the modal is left to `State.Close`.
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, State.Close));
        builder.AddComponentParameter(4, "Wide", true);
        builder.AddComponentParameter(5, "NumberKind", (NumberedDocument?)NumberedDocument.CashReceipt);
        // Passing the method as a fragment means the body is rebuilt from the current fields on
        // every render.
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        var account = _account;
        if (account is not null)
        {
            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "pos-hint");
            // An account with unlimited credit shows a label instead of its credit limit.
            content.AddContent(12, account.UnlimitedCredit ? "Crédito sin límite" : "Cupo " + PosState.Money(account.CreditLimit));
            content.AddMarkupContent(13, " · vencido ");
            content.AddContent(14, PosState.Money(account.Overdue));
            content.CloseElement();

            content.OpenElement(15, "div");
            content.AddAttribute(16, "class", "pay-total");
            content.AddMarkupContent(17, "<span>Debe</span>");
            content.OpenElement(18, "strong");
            content.AddContent(19, PosState.Money(account.Balance));
            content.CloseElement();
            content.CloseElement();

            // A zero or negative balance shows the up-to-date notice instead of the form.
            if (account.Balance > 0m)
            {
                content.OpenComponent<ReceiveForm>(20);
                // The balance is given both as the suggested amount and as the maximum amount.
                content.AddComponentParameter(21, "Suggested", (decimal?)account.Balance);
                content.AddComponentParameter(22, "Max", (decimal?)account.Balance);
                content.AddComponentParameter(23, "SubmitLabel", "Recibir abono");
                content.AddComponentParameter(24, "OnSubmit", EventCallback.Factory.Create<ReceivePaymentRequest>(this, PayAsync));
                // Keying on the balance gives a recorded payment's successor a fresh form and
                // operation key; a failed submit leaves the balance, so its retry keeps the key.
                content.SetKey(account.Balance);
                content.CloseComponent();
            }
            else
            {
                content.AddMarkupContent(25, "<div class=\"pos-hint ok\">El cliente está al día.</div>");
            }

            content.OpenElement(26, "button");
            content.AddAttribute(27, "type", "button");
            content.AddAttribute(28, "class", "pos-link");
            // Only the account is cleared, so the earlier search text and results come back as
            // they were.
            content.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _account = null; }));
            content.AddMarkupContent(30, "← Otro cliente");
            content.CloseElement();
        }
        else
        {
            content.OpenElement(40, "label");
            content.AddAttribute(41, "class", "pos-field");
            content.AddMarkupContent(42, "<span>Cliente (nombre o documento)</span>");
            content.OpenElement(43, "input");
            content.AddAttribute(44, "id", "acc-search");
            content.AddAttribute(45, "class", "pos-input");
            content.AddAttribute(46, "autocomplete", "off");
            content.AddAttribute(47, "value", BindConverter.FormatValue(_search));
            // Every input event stores the text and runs a search, so results follow each
            // keystroke.
            content.AddAttribute(48, "oninput", EventCallback.Factory.CreateBinder(this, async (string? value) =>
            {
                _search = value ?? string.Empty;
                await SearchAsync();
            }, _search));
            // Tells the renderer that this event updates "value", so its diff stays in step with
            // what the browser already shows.
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.CloseElement();

            content.OpenElement(49, "ul");
            content.AddAttribute(50, "class", "pos-list");
            foreach (var customer in _customers)
            {
                content.OpenElement(51, "li");
                content.OpenElement(52, "button");
                content.AddAttribute(53, "type", "button");
                content.AddAttribute(54, "class", "pos-list-btn");
                // A foreach variable is new on each pass, so each button opens its own customer.
                content.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(customer.Id)));
                content.OpenElement(56, "strong");
                content.AddContent(57, customer.Name);
                content.CloseElement();
                content.OpenElement(58, "span");
                content.AddContent(59, customer.DocumentNumber);
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
        }

        // Shown under both views, after the account or search content.
        if (_message is not null)
        {
            content.OpenElement(60, "div");
            content.AddAttribute(61, "class", "pos-hint ok");
            content.AddContent(62, _message);
            content.CloseElement();
        }
    }
}
