/*
 * Opens a dialog that fetches a print document through the caller's Load delegate, shows it as a
 * ticket preview sized to the configured paper width, and lets the user print it. ShowAsync hands
 * Load to the dialog and returns only once the dialog closes. OnInitializedAsync runs Load once
 * and stores an ApiException's message in _error. Until the document arrives, the print button
 * stays disabled, and it is disabled again while a print is running.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>Vista previa del tiquete y envío a imprimir. El ancho del dibujo sigue el ancho de
/// papel configurado en los dispositivos.</summary>
public class TicketPreviewDialog : ComponentBase
{
    private const string PrintIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>";

    [CascadingParameter] private IMudDialogInstance Dialog { get; set; } = null!;
    [Parameter] public Func<Task<PrintDocumentDto>> Load { get; set; } = null!;

    private PrintDocumentDto? _document;
    private string? _error;
    private bool _printing;

    public static async Task ShowAsync(IDialogService dialogs, string title, Func<Task<PrintDocumentDto>> load)
    {
        var parameters = new DialogParameters<TicketPreviewDialog> { { x => x.Load, load } };

        var options = new DialogOptions { MaxWidth = MaxWidth.Large, CloseOnEscapeKey = true, CloseButton = true };

        var dialog = await dialogs.ShowAsync<TicketPreviewDialog>(title, parameters, options);

        // Result completes only when the dialog closes, whether through either action button, the
        // header close button or Escape, so the caller waits until then.
        await dialog.Result;
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _document = await Load();
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
    }

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IPosDevices Devices { get; set; } = null!;
    [Inject] private DocumentPrinter Printer { get; set; } = null!;

    private async Task PrintAsync()
    {
        // Set before the await so the next render disables the print button while the call is
        // pending; finally clears it even when PrintAsync throws.
        _printing = true;

        try
        {
            var result = await Printer.PrintAsync(_document!, automatic: false);

            // A result without Success is shown as a warning and leaves the dialog open, so the
            // user can try again.
            Snackbar.Add(result.Message, result.Success ? Severity.Success : Severity.Warning);

            if (result.Success)
            {
                Dialog.Close();
            }
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _printing = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "nx-ticket-dialog");
        builder.AddComponentParameter(2, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(3, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();

        // ErrorNotice sits beside the dialog, not inside its content, and always receives the
        // current _error, which stays null until a load or print fails.
        builder.OpenComponent<ErrorNotice>(4);
        builder.AddComponentParameter(5, "Message", _error);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        if (_document is not null)
        {
            var width = Devices.Settings.PaperWidthMm;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nx-ticket-sheet");
            // The sheet takes one of two sizes: a width of 58 mm or less gives 58mm and anything
            // larger gives 80mm, e.g. 57 → 58mm and 76 → 80mm.
            builder.AddAttribute(2, "style", $"--ticket-width:{(width <= 58 ? 58 : 80)}mm");
            // The HTML is built from the raw configured width, not the rounded sheet size, and
            // MarkupString inserts it without encoding.
            builder.AddContent(3, (MarkupString)DocumentPrinter.Html(_document, width));
            builder.CloseElement();
        }
        else if (_error is null)
        {
            builder.OpenComponent<MudProgressLinear>(4);
            builder.AddComponentParameter(5, "Indeterminate", true);
            builder.AddComponentParameter(6, "Color", Color.Primary);
            builder.CloseComponent();
        }
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dialog.Close()));
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cerrar")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "Variant", Variant.Filled);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "Class", "nx-save-key");
        builder.AddComponentParameter(7, "StartIcon", PrintIcon);
        builder.AddComponentParameter(8, "Disabled", _document is null || _printing);
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Imprimir")));
        builder.CloseComponent();
    }
}
