/*
 * Creates or edits a supplier. A new supplier starts from the trimmed search text as its name; an
 * existing one copies every field. Retentions are fetched for both cases. Save sends all fields
 * with the chosen retention ids and closes with the saved supplier; API errors stay in the dialog
 * as _error.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// La ficha del proveedor: crea (Supplier nulo) o modifica uno. Cierra con el
/// proveedor guardado, o con «eliminado».
/// </summary>
public partial class SupplierDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public SupplierDto? Supplier { get; set; }

    /// <summary>Lo que se escribió al buscar un proveedor que no existe: el nombre con que empieza el alta.</summary>
    [Parameter] public string? InitialText { get; set; }

    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = null!;
    [Inject] private ITaxSettingsClient Taxes { get; set; } = null!;

    /// <summary>
    /// New suppliers default to the Nit document type, zero credit days and active.
    /// </summary>
    private CustomerDocType _docType = CustomerDocType.Nit;
    private string? _taxId, _contact, _phone, _email, _address;
    private string _name = string.Empty;
    private int _creditDays;
    private bool _active = true;
    private TaxProfileModel _tax = new();
    private IReadOnlyList<RetentionDto> _retentions = [];
    private IReadOnlyCollection<Guid> _retentionIds = [];
    private bool _busy;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        if (Supplier is { } s)
        {
            _docType = s.DocType; _taxId = s.TaxId; _name = s.Name; _contact = s.ContactName;
            _phone = s.Phone; _email = s.Email; _address = s.Address; _creditDays = s.CreditDays; _active = s.IsActive;
            // The tax profile is rebuilt as an editable model from the supplier's stored data.
            _tax = TaxProfileModel.From(s.Tax);
            // Copied into a new list; a null set of ids becomes empty.
            _retentionIds = s.RetentionIds?.ToList() ?? [];
        }
        else
        {
            // Only new suppliers take the typed text as their name; null gives an empty name.
            _name = InitialText?.Trim() ?? string.Empty;
        }
        // Runs for new and existing suppliers. A failure shows in _error and keeps the fields
        // already filled.
        try { _retentions = await Taxes.GetRetentionsAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // Supplier?.Id is null for a new supplier. The tax profile is sent only when it holds
            // data, otherwise as null.
            var saved = await Inventory.SaveSupplierAsync(Supplier?.Id, new SaveSupplierRequest(
                _name, _taxId, _contact, _phone, _email, _address, _active, _creditDays, _docType,
                _tax.HasData ? _tax.ToDto() : null, _retentionIds.ToList()));
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
