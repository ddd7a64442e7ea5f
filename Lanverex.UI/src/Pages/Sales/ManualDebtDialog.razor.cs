/*
 * Collects a manual debt for either a customer or a supplier, checks it, and sends it to the
 * manual debt client, closing the dialog with the saved result. Kind decides which party field
 * SaveAsync reads and which lookup runs. When a party id is passed in, initialization preselects
 * that party. The two search methods return only active candidates. Validation failures and API
 * errors surface through _error.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Dialog to register a manual debt: uncollected balance brought in from the
/// previous system, not automatically tied to an invoice or purchase.
/// </summary>
public partial class ManualDebtDialog : ComponentBase
{
    [Inject] private ICustomerClient Customers { get; set; } = default!;
    [Inject] private IInventoryAdvancedClient Advanced { get; set; } = default!;
    [Inject] private IManualDebtClient ManualDebts { get; set; } = default!;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>Receivable (customer) or payable (supplier).</summary>
    [Parameter] public ManualDebtKind Kind { get; set; }

    /// <summary>Pre-loaded party when opened from its row menu.</summary>
    [Parameter] public Guid? PartyId { get; set; }
    [Parameter] public string? PartyDocument { get; set; }

    private CustomerDto? _customer;
    private SupplierDto? _supplier;
    private decimal _amount;
    private DateTime? _date = DateTime.Today;
    private DateTime? _due;
    private string? _reference;
    private string? _notes;
    private string? _error;
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        // Without a preloaded id nothing is fetched, and the user must pick the party.
        if (PartyId is null) return;
        // An ApiException during this lookup is swallowed, leaving the party unselected.
        try
        {
            if (Kind == ManualDebtKind.Receivable)
            {
                // Only the first 20 customers matching PartyDocument are searched for the id, so a
                // customer outside them leaves _customer null.
                var page = await Customers.GetCustomersAsync(PartyDocument, 0, 20);
                _customer = page.Items.FirstOrDefault(c => c.Id == PartyId);
            }
            else
            {
                var all = await Advanced.GetSuppliersAsync();
                _supplier = all.FirstOrDefault(s => s.Id == PartyId);
            }
        }
        catch (ApiException)
        {
        }
    }

    private async Task<IEnumerable<CustomerDto>> SearchCustomersAsync(string? text, CancellationToken ct)
    {
        // Blank text is sent as null; at most 15 results come back, and the filter below can
        // shrink that further.
        var page = await Customers.GetCustomersAsync(
            string.IsNullOrWhiteSpace(text) ? null : text, 0, 15, ct);
        // The anonymous consumer has no debts to register against.
        return page.Items.Where(c => c.IsActive && !c.IsFinalConsumer);
    }

    private async Task<IEnumerable<SupplierDto>> SearchSuppliersAsync(string? text, CancellationToken ct)
    {
        var all = await Advanced.GetSuppliersAsync(
            string.IsNullOrWhiteSpace(text) ? null : text, ct);
        return all.Where(s => s.IsActive);
    }

    private async Task SaveAsync()
    {
        // A customer picked under Payable, or a supplier under Receivable, is ignored here.
        var partyId = Kind == ManualDebtKind.Receivable ? _customer?.Id : _supplier?.Id;
        // Checks run in order and the first failure returns before any request is sent.
        if (partyId is null) { _error = Kind == ManualDebtKind.Receivable ? "Elija el cliente." : "Elija el proveedor."; return; }
        if (_amount <= 0m) { _error = "Digite el valor de la deuda."; return; }
        if (_date is null) { _error = "Digite la fecha de la deuda."; return; }

        _busy = true; _error = null;
        try
        {
            var request = new CreateManualDebtRequest(
                partyId.Value,
                _amount,
                DateOnly.FromDateTime(_date.Value),
                _due is null ? null : DateOnly.FromDateTime(_due.Value),
                _reference,
                _notes);
            var saved = await ManualDebts.CreateManualDebtAsync(Kind, request);
            // The dialog closes only on success; on ApiException it stays open and shows the
            // message.
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
