using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

/// <summary>Pedir un reporte antes de imprimirlo: el rango de fechas (o el número de un
/// documento), la vista previa del PDF y las acciones de imprimir o descargar.</summary>
public partial class RunReportDialog : ComponentBase, IAsyncDisposable
{
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>El nombre que tendrá el archivo descargado.</summary>
    [Parameter] public string Name { get; set; } = "reporte";

    /// <summary>La plantilla que se está usando (cuando hay una).</summary>
    [Parameter] public Guid? TemplateId { get; set; }

    /// <summary>El modelo por defecto, cuando no hay plantilla.</summary>
    [Parameter] public ReportLayout? Layout { get; set; }

    /// <summary>El documento que se va a consultar (solo en los reportes de un documento).</summary>
    [Parameter] public string? SourceKey { get; set; }

    /// <summary>Si consulta un documento por número en vez de un rango de fechas.</summary>
    [Parameter] public bool IsDocument { get; set; }

    /// <summary>Si el formato es una tira: en ese caso hay impresión directa a la
    /// impresora de tiquetes.</summary>
    [Parameter] public bool IsRoll { get; set; }

    /// <summary>Si el reporte usa un rango de fechas. Los "del día" no lo tienen e
    /// imprimen lo de hoy: mostrar un filtro que no se aplica se lee como un error.</summary>
    [Parameter] public bool UsesDateRange { get; set; } = true;

    [Inject] DocumentPrinter Printer { get; set; } = null!;
    [Inject] ISnackbar Snackbar { get; set; } = null!;
    [Inject] IJSRuntime Js { get; set; } = null!;
    [Inject] BrowserFiles Files { get; set; } = null!;
    [Inject] IReportDesignerClient Reports { get; set; } = null!;

    DateRange _range = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);
    string? _number;

    ElementReference _frame;
    IJSObjectReference? _module;
    byte[]? _pdf;
    bool _busy;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The first generation waits for the first render because _frame is only bound after it,
        // and showPdf needs the iframe.
        if (firstRender) await GenerateAsync();
    }

    /// <summary>
    /// The JS module is imported once and reused until the dialog is disposed.
    /// </summary>
    async Task<IJSObjectReference> ModuleAsync() => _module ??=
        await Js.InvokeAsync<IJSObjectReference>("import", "./_content/Lanverex.UI/lanverex-report-designer.js");

    async Task GenerateAsync()
    {
        _busy = true;
        // Re-renders before the first await so the button shows "Generando…" and is disabled while
        // the report is built.
        StateHasChanged();
        try
        {
            var start = UsesDateRange ? DateOnly.FromDateTime(_range.Start ?? DateTime.Today) : (DateOnly?)null;
            // A range with only a start date becomes a one-day range on that date; with no dates
            // at all, it is today.
            var end = UsesDateRange ? DateOnly.FromDateTime(_range.End ?? _range.Start ?? DateTime.Today) : (DateOnly?)null;
            // _pdf is replaced only when the request succeeds, so a failed request leaves the
            // previous PDF, preview and download in place.
            _pdf = IsDocument
                ? await Reports.PreviewDocumentAsync(new(TemplateId, SourceKey, Layout, Number))
                : await Reports.RenderReportAsync(new(TemplateId, SourceKey, Layout, start, end));

            using var stream = new MemoryStream(_pdf);
            using var reference = new DotNetStreamReference(stream, leaveOpen: false);
            await (await ModuleAsync()).InvokeVoidAsync("showPdf", _frame, reference);
        }
        catch (ApiException e)
        {
            Snackbar.Add(e.Message, Severity.Error);
        }
        catch (JSDisconnectedException)
        {
        }
        finally
        {
            _busy = false;
            StateHasChanged();
        }
    }

    /// <summary>El número del documento, con los espacios del teclado recortados.</summary>
    string? Number => string.IsNullOrWhiteSpace(_number) ? null : _number.Trim();

    /// <summary>Enter vuelve a armar el reporte: así el número se puede pasar por
    /// pistola de barras y pulsar Enter al final, sin tocar el mouse.</summary>
    async Task NumberKeyAsync(KeyboardEventArgs e)
    {
        if (e.Key is "Enter" or "NumpadEnter") await GenerateAsync();
    }

    /// <summary>Manda el reporte directo a la impresora de tiquetes.</summary>
    async Task TestPrintAsync()
    {
        _busy = true;
        try
        {
            // A blank number goes as null; the field's placeholder shows this as the last
            // document.
            var document = await Reports.PreviewDocumentPrintAsync(new(TemplateId, SourceKey, Layout, Number));
            var result = await Printer.PrintAsync(document);
            Snackbar.Add(result.Message, result.Success ? Severity.Success : Severity.Warning);
        }
        catch (ApiException e)
        {
            Snackbar.Add(e.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Abre el diálogo de impresión del navegador.</summary>
    async Task PrintAsync()
    {
        try
        {
            await (await ModuleAsync()).InvokeVoidAsync("printPdf", _frame);
        }
        catch (JSException)
        {
            Snackbar.Add("No se pudo abrir la impresión desde aquí. Descargue el PDF e imprímalo.", Severity.Warning);
        }
        catch (JSDisconnectedException)
        {
        }
    }

    async Task DownloadAsync()
    {
        if (_pdf is null) return;
        // Every character that is not a letter or digit becomes '-', and only the ends are
        // trimmed: "Caja / Día" gives "caja---día". A name with no letters or digits falls back to
        // "reporte".
        var name = new string(Name.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        await Files.DownloadAsync(_pdf, $"{(name.Length == 0 ? "reporte" : name)}-{DateTime.Now:yyyyMMdd-HHmm}.pdf", "application/pdf");
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_module is not null)
            {
                // releasePdf has to run before the module is disposed, because it is called
                // through that module.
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
}
