using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Customers;

/// <summary>
/// La ficha del cliente: documento, nombre, contacto y datos tributarios. Crea
/// (Customer nulo) o modifica uno; cierra con el cliente guardado, o con «eliminado».
/// </summary>
public partial class CustomerDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public CustomerDto? Customer { get; set; }

    [Inject] private ICustomerClient Customers { get; set; } = null!;

    private CustomerDocType _docType = CustomerDocType.CedulaCiudadania;
    private string? _document, _name, _email, _phone, _address;
    private TaxProfileModel _tax = new();
    private bool _consent;
    private bool _busy;
    private string? _error;

    protected override void OnInitialized()
    {
        if (Customer is not { } c) return;
        _docType = c.DocType; _document = c.DocumentNumber; _name = c.Name;
        _email = c.Email; _phone = c.Phone; _address = c.Address; _consent = c.DataConsent;
        _tax = TaxProfileModel.From(c.Tax);
    }

    private async Task SaveAsync()
    {
        // Lo mismo que se revisa en la caja: el documento, luego el correo, luego el teléfono.
        _error = ContactInput.DocumentProblem(_docType, _document) ?? ContactInput.EmailProblem(_email)
                 ?? ContactInput.PhoneProblem(_phone);
        if (_error is not null) return;
        _busy = true;
        try
        {
            var saved = await Customers.SaveCustomerAsync(Customer?.Id, new SaveCustomerRequest(
                _docType, _document, _name, _email, _phone, _address, _consent, _tax.HasData ? _tax.ToDto() : null));
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
