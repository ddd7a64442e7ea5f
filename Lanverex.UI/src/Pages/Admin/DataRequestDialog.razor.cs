/*
 * Dialog for registering or editing a personal-data request and, for an existing request,
 * recording its answer. OnInitialized copies a passed-in request into the form fields, and a new
 * request keeps the defaults. SuppressAsync and SaveAsync both clear _error and hold _busy during
 * their server calls. SaveAsync closes the dialog with the request as the server last returned it.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Admin;
public partial class DataRequestDialog
{
    private DataRequestType _kind = DataRequestType.Query;
    private DateTime? _received = DateTime.Today;
    /// <summary>
    /// _answer is not filled from Request; the user types it, or SuppressAsync writes it.
    /// </summary>
    private string? _holder, _document, _contact, _details, _answer;
    private DateTime? _answeredOn = DateTime.Today;
    private string? _error;
    private bool _busy;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public DataRequestDto? Request { get; set; }
    [Inject] private IPrivacyClient Privacy { get; set; } = null!;
    [Inject] private ICustomerClient Customers { get; set; } = null!;

    protected override void OnInitialized()
    {
        if (Request is null) return;
        _kind = Request.Kind;
        // ReceivedOn is a DateOnly; the form holds it as midnight of that day.
        _received = Request.ReceivedOn.ToDateTime(TimeOnly.MinValue);
        _holder = Request.HolderName;
        _document = Request.HolderDocument;
        _contact = Request.Contact;
        _details = Request.Details;
    }

    /// <summary>
    /// Atiende la supresión: borra los datos de contacto del cliente con el documento del titular
    /// (SuppressCustomerAsync) y deja escrita la respuesta si aún no la hay.
    /// </summary>
    private async Task SuppressAsync()
    {
        _error = null;
        _busy = true;
        try
        {
            var document = _document?.Trim();
            // Only an exact match on the trimmed document is taken from the search results, so a
            // partial match returned by the search is never suppressed.
            var customer = (await Customers.GetCustomersAsync(document)).Items.FirstOrDefault(c => c.DocumentNumber == document);
            if (customer is null) { _error = $"No hay un cliente con el documento {document}."; return; }
            await Customers.SuppressCustomerAsync(customer.Id);
            // An answer the user already wrote is kept, not replaced.
            if (string.IsNullOrWhiteSpace(_answer))
                _answer = $"Se suprimieron el correo, el teléfono y la dirección de {customer.Name}; su nombre y documento se conservan en las ventas y facturas.";
        }
        catch (ApiException exception) { _error = exception.Message; }
        finally { _busy = false; }
    }

    private async Task SaveAsync()
    {
        _error = null;
        // Contact is optional; the other fields and the received date are required.
        if (string.IsNullOrWhiteSpace(_holder) || string.IsNullOrWhiteSpace(_document) || string.IsNullOrWhiteSpace(_details) || _received is null)
        {
            _error = "Complete qué pide, la fecha, el titular, su documento y lo que pide.";
            return;
        }
        _busy = true;
        try
        {
            // A null Id (new request) creates; otherwise the existing request is updated.
            var loaded = await Privacy.SaveDataRequestAsync(Request?.Id,
                new SaveDataRequestRequest(_kind, _holder!, _document!, _contact, _details!, DateOnly.FromDateTime(_received.Value)));
            // Only existing requests are answered here, so answer text on a new request is not
            // sent. An empty answer date falls back to today.
            if (Request is not null && !string.IsNullOrWhiteSpace(_answer))
                loaded = await Privacy.AnswerDataRequestAsync(loaded.Id,
                    new AnswerDataRequestRequest(_answer!, DateOnly.FromDateTime(_answeredOn ?? DateTime.Today)));
            MudDialog.Close(DialogResult.Ok(loaded));
        }
        catch (ApiException exception) { _error = exception.Message; }
        finally { _busy = false; }
    }
}
