/*
 * A MudBlazor dialog that previews a PDF and offers buttons to print it, save it as PDF or Excel,
 * and run an optional extra action supplied by the caller. On the first render it fetches the PDF
 * bytes from one of three sources: a saved designed format, the reports export API, or a loader
 * passed in by the caller. It streams those bytes to a lazily imported JS module, which shows them
 * in an iframe. The `_busy`, `_acting` and `_pdf` fields decide which buttons are enabled and
 * whether a placeholder is shown. The static Show methods only assemble dialog parameters, and
 * disposal releases the viewer and the module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>Vista previa del PDF con imprimir y guardar.</summary>
public class PdfPreviewDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog host. It is used only by the Close button to
    /// dismiss the dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    /// <summary>
    /// When set, the PDF comes from the export API and the Excel button appears. LoadPdf is then
    /// never called.
    /// </summary>
    [Parameter] public ExportRequest? Document { get; set; }
    /// <summary>
    /// Called only when Document is null and no designed PDF was returned.
    /// </summary>
    [Parameter] public Func<Task<byte[]>>? LoadPdf { get; set; }

    /// <summary>Formato propio guardado; se prefiere antes que el por defecto.</summary>
    [Parameter] public Func<Task<byte[]>>? LoadDesigned { get; set; }
    /// <summary>
    /// Extra caller action. When it is null, its button is not rendered and Print becomes the
    /// filled primary button.
    /// </summary>
    [Parameter] public Func<Task>? Action { get; set; }
    [Parameter] public string ActionLabel { get; set; } = "";

    // El icono del botón de acción puede sustituirlo quien invoca.
    [Parameter] public string ActionIcon { get; set; } =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/>"
        + "<path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>";
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    /// <summary>
    /// Performs the browser downloads for both the PDF and the Excel file.
    /// </summary>
    [Inject] private BrowserFiles Files { get; set; } = default!;
    /// <summary>
    /// Exports the same request twice with different formats: once for the preview PDF and once for
    /// the Excel file.
    /// </summary>
    [Inject] private IReportsClient ReportsApi { get; set; } = default!;

    /// <summary>Nombre base para descargas y para el visor.</summary>
    [Parameter] public string FileName { get; set; } = "documento";

    /// <summary>
    /// Filled in by the reference capture on the iframe. It is only valid after the first render,
    /// which is why loading happens in OnAfterRenderAsync.
    /// </summary>
    private ElementReference _frame;
    /// <summary>
    /// Cached module from ModuleAsync. It stays null until the first JS call, and DisposeAsync
    /// skips its cleanup in that case.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Bytes of the displayed PDF, reused by Save PDF. When null, the Print and Save PDF buttons
    /// stay disabled and the placeholder is shown.
    /// </summary>
    private byte[]? _pdf;
    /// <summary>
    /// Starts true, so the first render shows "Preparando…" with a progress bar and disables every
    /// button until loading finishes.
    /// </summary>
    private bool _busy = true;
    /// <summary>
    /// True while Action runs. It disables the action button so the action cannot be started twice.
    /// </summary>
    private bool _acting;

    /// <summary>
    /// Runs once after the first render, when the iframe reference exists and JS interop is
    /// available.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        try
        {
            // Preferencia: formato propio guardado; si no hay, el documento exportado;
            // si tampoco, el PDF que entrega quien invoca.
            _pdf = await DesignedAsync()
                ?? (Document is null ? (LoadPdf is null ? null : await LoadPdf()) : await ReportsApi.ExportAsync(Document with { Format = ExportFormat.Pdf }));

            // This happens only when Document and LoadPdf are both null, or a loader returns null.
            // The finally block still clears `_busy`, so the placeholder switches to the failure
            // text.
            if (_pdf is null)
                return;

            using var stream = new MemoryStream(_pdf);
            // With leaveOpen false, the reference owns the stream. Both are disposed once showPdf
            // has finished reading.
            using var reference = new DotNetStreamReference(stream, leaveOpen: false);
            // The iframe is still hidden at this point. The StateHasChanged call in the finally
            // block re-renders it without `display:none`, now that `_pdf` is set.
            await (await ModuleAsync()).InvokeVoidAsync("showPdf", _frame, reference);
        }
        catch (ApiException ex)
        {
            // `_pdf` may stay null here, so the failure placeholder remains and the message
            // appears as a snackbar.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        catch (JSDisconnectedException)
        {
            // El circuito se cerró; nada que mostrar.
        }
        finally
        {
            // Runs on success, on the early return and on the caught errors alike, so the dialog
            // never stays stuck in the loading state.
            _busy = false;
            // Needed because finishing OnAfterRenderAsync does not trigger another render by
            // itself.
            StateHasChanged();
        }
    }

    /// <summary>Formato propio guardado; nulo si no existe o no se cargó.</summary>
    private async Task<byte[]?> DesignedAsync()
    {
        if (LoadDesigned is null)
            return null;

        // Only ApiException is treated as "no designed format". Other exceptions propagate to
        // OnAfterRenderAsync.
        try { return await LoadDesigned(); }
        catch (ApiException) { return null; }
    }

    /// <summary>
    /// `??=` keeps the first imported module, so later calls reuse it instead of importing again.
    /// </summary>
    private async Task<IJSObjectReference> ModuleAsync() => _module ??=
        await Js.InvokeAsync<IJSObjectReference>("import", "./_content/Lanverex.UI/lanverex-report-designer.js");

    private async Task RunActionAsync()
    {
        if (Action is null)
            return;

        // The EventCallback built in AddButton re-renders after the handler's first await, so the
        // button shows as disabled while Action is pending.
        _acting = true;
        try
        {
            await Action();
        }
        finally
        {
            // The flag is reset even if Action throws. The exception itself still propagates to
            // the caller.
            _acting = false;
        }
    }

    private async Task PrintAsync()
    {
        try
        {
            // La impresión lleva el mismo nombre que el documento.
            await (await ModuleAsync()).InvokeVoidAsync("printPdf", _frame, Slug());
        }
        catch (JSException)
        {
            // Printing from inside the iframe can fail on the JS side. The message tells the user
            // to save the PDF and print it instead.
            Snackbar.Add("No se pudo abrir la impresión desde aquí. Guarde el PDF e imprímalo.", Severity.Warning);
        }
        catch (JSDisconnectedException)
        {
        }
    }

    private string Slug()
    {
        // Lowercases the name and replaces every character that is not a letter or digit with '-'.
        // Runs are not collapsed, and only the ends are trimmed. Example: "Pedido #15 (copia)"
        // becomes "pedido--15--copia".
        var slug = new string(FileName.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        // A name made only of symbols, such as "***", trims down to an empty string and falls back
        // to "documento".
        return slug.Length == 0 ? "documento" : slug;
    }

    private async Task DownloadPdfAsync()
    {
        // Does nothing without a PDF. The button is disabled in that state anyway.
        if (_pdf is not null)
            await Files.DownloadAsync(_pdf, $"{Slug()}.pdf", "application/pdf");
    }

    private async Task DownloadExcelAsync()
    {
        // Excel needs an export request. The button is not rendered without Document, so this
        // guard only matters for direct calls.
        if (Document is null)
            return;

        try
        {
            // Mismo documento que el PDF: se regeneran los datos en formato de hoja.
            var bytes = await ReportsApi.ExportAsync(Document with { Format = ExportFormat.Excel });
            // Uses the same slug as the PDF with an .xlsx extension and the standard OOXML
            // spreadsheet MIME type.
            await Files.DownloadAsync(bytes, $"{Slug()}.xlsx",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Without a module, no viewer was ever created and there is nothing to release.
            if (_module is not null)
            {
                // Releases the viewer before disposing the module. Errors from a closed circuit or
                // from JS are ignored, because the component is going away either way.
                await _module.InvokeVoidAsync("releasePdf", _frame);
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException)
        {
        }
    }

    /// <summary>Abre el PDF de un documento reportable en un diálogo con imprimir y guardar.</summary>
    public static async Task ShowAsync(IDialogService dialogs, ExportRequest document)
    {
        var parameters = new DialogParameters<PdfPreviewDialog>
        {
            { x => x.Document, document },
            // El botón de imprimir nombra la descarga igual que el documento.
            { x => x.FileName, document.Title },
        };

        // Awaiting Result makes this method finish only when the dialog closes.
        await (await dialogs.ShowAsync<PdfPreviewDialog>(document.Title, parameters, Options)).Result;
    }

    /// <summary>Igual, pero prefiere el formato propio guardado.</summary>
    public static async Task ShowAsync(IDialogService dialogs, ExportRequest document,
        IDesignedDocumentsClient designs, string kind, Guid id)
    {
        // LoadDesigned closes over designs, kind and id. It is called first, and if it fails the
        // preview falls back to exporting the document.
        var parameters = new DialogParameters<PdfPreviewDialog>
        {
            { x => x.Document, document },
            // El botón de imprimir nombra la descarga igual que el documento.
            { x => x.FileName, document.Title },
            { x => x.LoadDesigned, () => designs.GetDesignedDocumentPdfAsync(kind, id) },
        };

        await (await dialogs.ShowAsync<PdfPreviewDialog>(document.Title, parameters, Options)).Result;
    }

    /// <summary>Muestra en el visor un PDF ya generado (p. ej. una declaración) con acción extra.</summary>
    public static Task ShowPdfAsync(IDialogService dialogs, string title, Func<Task<byte[]>> load,
        Func<Task>? action = null, string actionLabel = "")
    {
        // Sets no Document, so the PDF comes from load and no Excel button is rendered.
        var parameters = new DialogParameters<PdfPreviewDialog>
        {
            { x => x.LoadPdf, load },
            // El botón de imprimir nombra la descarga igual que el documento.
            { x => x.FileName, title },
        };

        // Action and its label are set only together. Without an action, ActionLabel keeps its
        // empty default.
        if (action is not null)
        {
            parameters.Add(x => x.Action, action);
            parameters.Add(x => x.ActionLabel, actionLabel);
        }

        // Unlike ShowAsync, this returns the show task itself, which completes once the dialog is
        // open rather than when it closes.
        return dialogs.ShowAsync<PdfPreviewDialog>(title, parameters, Options);
    }

    /// <summary>
    /// A new options object is created on every access, so no caller shares or mutates another
    /// caller's options.
    /// </summary>
    private static DialogOptions Options => new() { MaxWidth = MaxWidth.Large, FullWidth = true };

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<link rel=\"stylesheet\" href=\"_content/Lanverex.UI/lanverex-report-designer.css\">\r\n");
        builder.OpenComponent<MudBlazor.MudDialog>(1);
        // Content and actions are passed as render fragments built by the two methods below.
        builder.AddAttribute(2, nameof(MudBlazor.MudDialog.DialogContent), (RenderFragment)BuildContent);
        builder.AddAttribute(3, nameof(MudBlazor.MudDialog.DialogActions), (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    /// <summary>Barra de botones, aviso mientras no hay PDF y el visor.</summary>
    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-toolbar mb-3");

        // The action is disabled while the PDF is loading or while a previous run is still
        // pending.
        if (Action is not null)
            AddButton(builder, 2, Variant.Filled, ActionIcon, RunActionAsync, _busy || _acting, ActionLabel);

        builder.OpenComponent<MudSpacer>(3);
        builder.CloseComponent();

        AddButton(builder, 4, Action is null ? Variant.Filled : Variant.Outlined, PrintIcon, PrintAsync,
            _pdf is null || _busy, "Imprimir");
        AddButton(builder, 5, Variant.Outlined, PdfIcon, DownloadPdfAsync, _pdf is null || _busy, "Guardar PDF");

        // Depends only on `_busy`, not on `_pdf`, because Excel is regenerated from Document even
        // when the PDF failed to load.
        if (Document is not null)
            AddButton(builder, 6, Variant.Outlined, ExcelIcon, DownloadExcelAsync, _busy, "Guardar Excel");

        builder.CloseElement();

        // The placeholder appears only while there are no PDF bytes. `_busy` then picks between
        // the loading text and the failure text.
        if (_pdf is null)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "nx-rd-preview-empty");
            builder.OpenComponent<MudIcon>(9);
            builder.AddComponentParameter(10, nameof(MudIcon.Icon), DocumentIcon);
            builder.AddComponentParameter(11, nameof(MudIcon.Size), Size.Large);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(12);
            builder.AddComponentParameter(13, nameof(MudText.Typo), Typo.body1);
            builder.AddAttribute(14, nameof(MudText.ChildContent), (RenderFragment)(b =>
                b.AddContent(0, _busy ? "Preparando la vista previa…" : "No se pudo preparar la vista previa.")));
            builder.CloseComponent();

            if (_busy)
            {
                builder.OpenComponent<MudProgressLinear>(15);
                builder.AddComponentParameter(16, nameof(MudProgressLinear.Indeterminate), true);
                builder.AddComponentParameter(17, nameof(MudProgressLinear.Color), Color.Primary);
                builder.AddComponentParameter(18, "Style", "max-width:260px");
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        // The iframe is always rendered, only hidden while `_pdf` is null, so `_frame` is already
        // captured when showPdf runs on the first render.
        builder.OpenElement(19, "iframe");
        builder.AddAttribute(20, "class", "nx-rd-preview");
        builder.AddAttribute(21, "title", "Vista previa");
        builder.AddAttribute(22, "style", _pdf is null ? "display:none" : null);
        builder.AddElementReferenceCapture(23, value => _frame = value);
        builder.CloseElement();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        // Close with no result, which completes the Result awaited by ShowAsync.
        builder.AddComponentParameter(1, nameof(MudButton.OnClick),
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
        builder.AddAttribute(2, nameof(MudButton.ChildContent), (RenderFragment)(b => b.AddContent(0, "Cerrar")));
        builder.CloseComponent();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, Variant variant, string icon,
        Func<Task> onClick, bool disabled, string label)
    {
        // Each region gives its button its own sequence space, so the inner numbers 0–6 can repeat
        // across AddButton calls without clashing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, nameof(MudButton.Variant), variant);
        builder.AddComponentParameter(2, nameof(MudButton.Color), Color.Primary);
        builder.AddComponentParameter(3, nameof(MudButton.StartIcon), icon);
        // Passing `this` as the receiver re-renders this component after the handler runs, which
        // refreshes the disabled states.
        builder.AddComponentParameter(4, nameof(MudButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(5, nameof(MudButton.Disabled), disabled);
        builder.AddAttribute(6, nameof(MudButton.ChildContent), (RenderFragment)(b => b.AddContent(0, label)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// SVG markup strings that MudBlazor uses directly as StartIcon and Icon values.
    /// </summary>
    private const string PrintIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/>"
        + "<path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>";

    private const string PdfIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/>"
        + "<path d=\"M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-8.5 7.5c0 .83-.67 1.5-1.5 1.5H9v1.25c0 .41-.34.75-.75.75s-.75-.34-.75-.75V8c0-.55.45-1 1-1H10c.83 0 1.5.67 1.5 1.5v1zm5 2c0 .83-.67 1.5-1.5 1.5h-2c-.28 0-.5-.22-.5-.5v-5c0-.28.22-.5.5-.5h2c.83 0 1.5.67 1.5 1.5v3zm4-3.75c0 .41-.34.75-.75.75H19v1h.75c.41 0 .75.34.75.75s-.34.75-.75.75H19v1.25c0 .41-.34.75-.75.75s-.75-.34-.75-.75V8c0-.55.45-1 1-1h1.25c.41 0 .75.34.75.75zM9 9.5h1v-1H9v1zM3 6c-.55 0-1 .45-1 1v13c0 1.1.9 2 2 2h13c.55 0 1-.45 1-1s-.45-1-1-1H5c-.55 0-1-.45-1-1V7c0-.55-.45-1-1-1zm11 5.5h1v-3h-1v3z\"/>";

    private const string ExcelIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/>"
        + "<path d=\"M19,7H9C7.9,7,7,7.9,7,9v10c0,1.1,0.9,2,2,2h10c1.1,0,2-0.9,2-2V9C21,7.9,20.1,7,19,7z M19,10L19,10c0,0.55-0.45,1-1,1h-8 c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h8C18.55,9,19,9.45,19,10z M13,15v-2h2v2H13z M15,17v2h-2v-2H15z M11,15H9v-2h2V15z M17,13 h2v2h-2V13z M9,17h2v2H9V17z M17,19v-2h2v2H17z M6,17H5c-1.1,0-2-0.9-2-2V5c0-1.1,0.9-2,2-2h10c1.1,0,2,0.9,2,2v1h-2V5H5v10h1V17z\"/></g>";

    private const string DocumentIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/>"
        + "<path d=\"M14.59 2.59c-.38-.38-.89-.59-1.42-.59H6c-1.1 0-2 .9-2 2v16c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8.83c0-.53-.21-1.04-.59-1.41l-4.82-4.83zM15 18H9c-.55 0-1-.45-1-1s.45-1 1-1h6c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H9c-.55 0-1-.45-1-1s.45-1 1-1h6c.55 0 1 .45 1 1s-.45 1-1 1zm-2-6V3.5L18.5 9H14c-.55 0-1-.45-1-1z\"/>";
}
