/*
 * Shows the electronic submission status and one page of electronic documents, filtered by range,
 * state, kind and trimmed search text. Every load rereads both the status and the page. Filter
 * changes go back to page zero, and the pager's 1-based page becomes a zero-based one. Renumber,
 * customer correction and e-mail run through RunAsync, which reloads only when the action doesn't
 * throw an ApiException. The XML download works outside it.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// La bandeja electrónica: el estado del envío a la DIAN y cada documento, buscado por número, nombre o
/// documento del comprador y de a 50, con su reintento (con el cliente corregido en
/// <see cref="EInvoiceCustomerDialog"/>), su cambio de número (<see cref="EInvoiceRenumberDialog"/>), su XML y su
/// reenvío por correo.
/// </summary>
[RequirePermission("einvoice.manage")]
[Route("/ventas/electronicos")]
public partial class EDocumentsPage
{
    [Inject] private IEInvoiceClient EInvoice { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private BrowserFiles Files { get; set; } = default!;

    private DateRange _range = new(DateTime.Today.AddDays(1 - DateTime.Today.Day), DateTime.Today);
    private EDocStatus? _state;
    private EDocKind? _kind;
    private string? _search;
    private int _page;
    /// <summary>
    /// Rows per request. The offset sent is _page times this, e.g. _page 2 skips 100.
    /// </summary>
    private const int PageSize = 50;
    private EInvoiceStatusDto? _status;
    private PagedResult<ElectronicDocumentDto>? _docs;
    private bool _busy;
    private string? _error;

    private static string StatusLabel(EDocStatus s) => Reports.Documents.StatusLabel(s);

    /// <summary>
    /// Any kind besides the three named ones is labelled as the POS adjustment note.
    /// </summary>
    private static string KindLabel(EDocKind k) => k switch
    {
        EDocKind.Invoice => "Factura electrónica",
        EDocKind.PosEquivalent => "Documento POS electrónico",
        EDocKind.CreditNote => "Nota crédito",
        _ => "Nota de ajuste POS",
    };

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            _status = await EInvoice.GetStatusAsync();
            // Each open end of the range is sent as null, and blank search text is sent as null
            // rather than as an empty filter.
            _docs = await EInvoice.GetDocumentsAsync(new ElectronicDocumentsQuery(
                _range.Start is { } f ? DateOnly.FromDateTime(f) : null, _range.End is { } t ? DateOnly.FromDateTime(t) : null, _state,
                _kind, string.IsNullOrWhiteSpace(_search) ? null : _search.Trim(), _page * PageSize, PageSize));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>Otro filtro vuelve a la primera página.</summary>
    private Task FilterAsync() { _page = 0; return LoadAsync(); }

    /// <summary>
    /// The pager counts from 1, e.g. page 3 becomes _page 2 and offset 100.
    /// </summary>
    private Task PageAsync(int page) { _page = page - 1; return LoadAsync(); }

    /// <summary>Una acción sobre un documento; después se vuelve a leer la bandeja.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        _error = null;
        // A failing action returns before the reload, so the current page stays and the error
        // remains visible.
        try { await action(); }
        catch (ApiException ex) { _error = ex.Message; return; }
        // Also runs when the action ended early because its dialog was cancelled.
        await LoadAsync();
    }

    private Task RenumberAsync(ElectronicDocumentDto doc) => RunAsync(async () =>
    {
        // The renumber info is read first and passed to the dialog, together with the last error
        // as the reason.
        var info = await EInvoice.GetRenumberInfoAsync(doc.Id);
        var dialog = await Dialogs.ShowAsync<EInvoiceRenumberDialog>($"Reenviar {doc.Number} con otro número",
            new DialogParameters<EInvoiceRenumberDialog> { { x => x.Info, info }, { x => x.Reason, doc.LastError } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // Only a confirmed long result triggers the renumber call.
        if (await dialog.Result is { Canceled: false, Data: long number })
            await EInvoice.RenumberAsync(doc.Id, new(number));
    });

    /// <summary>El rechazo por los datos del comprador: se corrigen y se reintenta con ellos.</summary>
    private Task CorrectCustomerAsync(ElectronicDocumentDto doc) => RunAsync(async () =>
    {
        // Prefills the buyer data from the document; Intro stays null when there is no last error.
        var dialog = await Dialogs.ShowAsync<EInvoiceCustomerDialog>($"Corregir y reenviar {doc.Number}",
            new DialogParameters<EInvoiceCustomerDialog>
            {
                { x => x.Initial, new EInvoiceCustomerInput((CustomerDocType)doc.CustomerDocType, doc.CustomerDocument, doc.CustomerName ?? "", doc.CustomerEmail, null, null) },
                { x => x.Intro, doc.LastError is null ? null : $"Motivo del rechazo: {doc.LastError}" },
                { x => x.AcceptText, "Reenviar" },
            },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // The corrected customer goes with the retry; cancelling sends nothing.
        if (await dialog.Result is { Canceled: false, Data: EInvoiceCustomerInput input })
            await EInvoice.RetryAsync(doc.Id, input);
    });

    private async Task XmlAsync(ElectronicDocumentDto doc)
    {
        // Runs outside RunAsync, so a download neither reloads the tray nor clears an earlier
        // error first.
        try { await Files.DownloadAsync(await EInvoice.DownloadXmlAsync(doc.Id), $"{doc.Number}.xml", "application/xml"); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private Task EmailAsync(ElectronicDocumentDto doc) => RunAsync(async () =>
    {
        var dialog = await Dialogs.ShowAsync<EmailPromptDialog>($"Enviar {doc.Number} por correo",
            new DialogParameters<EmailPromptDialog> { { x => x.Email, doc.CustomerEmail } },
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        // Without a confirmed address nothing is sent.
        if (await dialog.Result is not { Canceled: false, Data: string email }) return;
        var sent = await EInvoice.EmailAsync(doc.Id, email);
        // The server's message wins when present; otherwise the text and severity follow
        // EmailSent.
        Snackbar.Add(sent.Message ?? (sent.EmailSent ? "Correo enviado." : "No se envió el correo."), sent.EmailSent ? Severity.Success : Severity.Warning);
    });
}
