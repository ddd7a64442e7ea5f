/*
 * Offers an Excel/PDF menu that turns the screen's current data into a downloaded file. On a pick,
 * ExportAsync asks the screen's Build callback for a request and gets the bytes either from
 * DesignedPdf (PDF only) or from the reports service. It names the file from the request title
 * plus a local timestamp and hands it to BrowserFiles for download. The _busy flag is set for the
 * whole run and relabels and disables the menu, so a second pick cannot be made meanwhile. Service
 * errors surface as a snackbar.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;

using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Botón de exportación: menú PDF / Excel que pide el reporte con el
/// <see cref="Build"/> de la pantalla y baja el archivo.
/// </summary>
public class ExportButton : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private BrowserFiles Files { get; set; } = null!;
    [Inject] private IReportsClient Reports { get; set; } = null!;

    /// <summary>Arma el pedido con lo que la pantalla muestra; null = cancelado.</summary>
    [Parameter, EditorRequired] public Func<ExportFormat, Task<ExportRequest?>> Build { get; set; } = null!;
    /// <summary>
    /// Combined with the busy flag at render time, so the menu is disabled if either is true.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string Label { get; set; } = "Exportar";

    /// <summary>
    /// PDF con diseño propio: si está y el formato es PDF, se usa este en vez de la
    /// tabla genérica. Excel va siempre a la tabla.
    /// </summary>
    [Parameter] public Func<Task<byte[]>>? DesignedPdf { get; set; }

    /// <summary>
    /// Set before the first await, so the re-render Blazor runs when the handler first yields
    /// already shows "Generando…" and the disabled menu. It is cleared in finally on every exit
    /// path.
    /// </summary>
    private bool _busy;

    private async Task ExportAsync(ExportFormat format)
    {
        _busy = true;
        try
        {
            // The screen builds the request only now, so the export reflects what is shown at
            // click time. A null means the screen cancelled and nothing is downloaded, while
            // finally still clears the busy flag.
            var request = await Build(format);
            if (request is null) return;
            byte[] bytes;
            // El diseño solo hace el PDF: el Excel siempre sale del mismo registro.
            var designed = format == ExportFormat.Pdf && DesignedPdf is not null
                ? await DesignedPdf()
                : null;
            // When a designed PDF was produced, the reports service is not called at all, and the
            // request is then used only for its title.
            bytes = designed ?? await Reports.ExportAsync(request);
            // Lowercases the title, turns every character that is not a letter or digit into a
            // hyphen, and trims hyphens only at the ends. For example, "Stock: A/B" becomes
            // "stock--a-b", and accented letters such as "ñ" are kept because they count as
            // letters.
            var slug = new string(request.Title.ToLowerInvariant()
                .Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
            // A title with no letters or digits trims to empty and falls back to "reporte". The
            // minute-level local stamp yields names like "ventas-yyyyMMdd-HHmm", so two exports in
            // the same minute share a name.
            var stamp = $"{(slug.Length == 0 ? "reporte" : slug)}-{DateTime.Now:yyyyMMdd-HHmm}";
            // Only Pdf gets the .pdf name and type. Any other format is saved as an .xlsx
            // workbook.
            if (format == ExportFormat.Pdf)
                await Files.DownloadAsync(bytes, $"{stamp}.pdf", "application/pdf");
            else
                await Files.DownloadAsync(bytes, $"{stamp}.xlsx",
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }
        catch (ApiException ex)
        {
            // Only ApiException is reported here, with its message shown in an error snackbar. Any
            // other exception from Build, DesignedPdf or the download escapes to the caller after
            // finally runs.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudMenu>(0);
        // While busy, the label reads "Generando…" in place of the caller's Label.
        __builder.AddComponentParameter(1, "Label", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_busy ? "Generando…" : Label));
        __builder.AddComponentParameter(2, "StartIcon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M16.59,9H15V4c0-0.55-0.45-1-1-1h-4C9.45,3,9,3.45,9,4v5H7.41c-0.89,0-1.34,1.08-0.71,1.71l4.59,4.59 c0.39,0.39,1.02,0.39,1.41,0l4.59-4.59C17.92,10.08,17.48,9,16.59,9z M5,19c0,0.55,0.45,1,1,1h12c0.55,0,1-0.45,1-1s-0.45-1-1-1H6 C5.45,18,5,18.45,5,19z\"/></g>"));
        __builder.AddComponentParameter(3, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(MudBlazor.Variant.Outlined));
        __builder.AddComponentParameter(4, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(MudBlazor.Color.Primary));
        __builder.AddComponentParameter(5, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_busy || Disabled));
        // Anchoring at the button's bottom right with the menu's top right corner lines the open
        // menu up with the button's right edge.
        __builder.AddComponentParameter(6, "AnchorOrigin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Origin>>(new global::System.Nullable<global::MudBlazor.Origin>(global::MudBlazor.Origin.BottomRight)));
        __builder.AddComponentParameter(7, "TransformOrigin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Origin>(global::MudBlazor.Origin.TopRight));
        __builder.AddAttribute(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<MudBlazor.MudMenuItem>(9);
            __builder2.AddComponentParameter(10, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M19,7H9C7.9,7,7,7.9,7,9v10c0,1.1,0.9,2,2,2h10c1.1,0,2-0.9,2-2V9C21,7.9,20.1,7,19,7z M19,10L19,10c0,0.55-0.45,1-1,1h-8 c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h8C18.55,9,19,9.45,19,10z M13,15v-2h2v2H13z M15,17v2h-2v-2H15z M11,15H9v-2h2V15z M17,13 h2v2h-2V13z M9,17h2v2H9V17z M17,19v-2h2v2H17z M6,17H5c-1.1,0-2-0.9-2-2V5c0-1.1,0.9-2,2-2h10c1.1,0,2,0.9,2,2v1h-2V5H5v10h1V17z\"/></g>"));
            // Each item calls ExportAsync with its own format, and the Excel path never consults
            // DesignedPdf.
            __builder2.AddComponentParameter(11, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ExportAsync(ExportFormat.Excel))));
            __builder2.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.AddContent(13, "Excel (.xlsx)");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(14, "\r\n    ");
            __builder2.OpenComponent<MudBlazor.MudMenuItem>(15);
            __builder2.AddComponentParameter(16, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-8.5 7.5c0 .83-.67 1.5-1.5 1.5H9v1.25c0 .41-.34.75-.75.75s-.75-.34-.75-.75V8c0-.55.45-1 1-1H10c.83 0 1.5.67 1.5 1.5v1zm5 2c0 .83-.67 1.5-1.5 1.5h-2c-.28 0-.5-.22-.5-.5v-5c0-.28.22-.5.5-.5h2c.83 0 1.5.67 1.5 1.5v3zm4-3.75c0 .41-.34.75-.75.75H19v1h.75c.41 0 .75.34.75.75s-.34.75-.75.75H19v1.25c0 .41-.34.75-.75.75s-.75-.34-.75-.75V8c0-.55.45-1 1-1h1.25c.41 0 .75.34.75.75zM9 9.5h1v-1H9v1zM3 6c-.55 0-1 .45-1 1v13c0 1.1.9 2 2 2h13c.55 0 1-.45 1-1s-.45-1-1-1H5c-.55 0-1-.45-1-1V7c0-.55-.45-1-1-1zm11 5.5h1v-3h-1v3z\"/>"));
            __builder2.AddComponentParameter(17, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ExportAsync(ExportFormat.Pdf))));
            __builder2.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.AddContent(19, "PDF");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
