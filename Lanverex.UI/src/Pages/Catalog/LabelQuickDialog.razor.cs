/*
 * Renders a MudBlazor dialog where the user sets copy count, label width and height in
 * millimetres, and whether the price is shown, for one product. It then either sends the label job
 * to the configured label printer or downloads it as a file. Both actions ask ILabelClient to
 * build the job from the same request, which is assembled from the current field values. The _busy
 * flag disables the action buttons while a build is running. The markup is built by hand with
 * RenderTreeBuilder, so the sequence numbers in each render method must stay constant and
 * distinct.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Catalog;

public class LabelQuickDialog : ComponentBase
{
    private const string DownloadIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.59 9H15V4c0-.55-.45-1-1-1h-4c-.55 0-1 .45-1 1v5H7.41c-.89 0-1.34 1.08-.71 1.71l4.59 4.59c.39.39 1.02.39 1.41 0l4.59-4.59c.63-.63.19-1.71-.7-1.71zM5 19c0 .55.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1H6c-.55 0-1 .45-1 1z\"/>";
    private const string PrintIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>";

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;
    [Inject] private ILabelPrinter Printer { get; set; } = default!;
    [Inject] private ILabelClient Labels { get; set; } = default!;
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Parameter] public Guid ProductId { get; set; }
    [Parameter] public string ProductName { get; set; } = "";

    /// <summary>
    /// These fields are written back by the ValueChanged callbacks of the inputs, so each request
    /// reflects what the form currently shows; the defaults are 1 copy on a 50 × 25 mm label.
    /// </summary>
    private int _copies = 1;
    private int _width = 50;
    private int _height = 25;
    private bool _showPrice = true;
    /// <summary>
    /// Set for the duration of a build so that Descargar and Imprimir are rendered disabled and
    /// cannot start a second overlapping job.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Built fresh on every call, so printing and downloading use identical settings: one item
    /// carrying ProductId with _copies, the printer's language, the current size, and the price
    /// switch.
    /// </summary>
    private LabelRequest Request() => new(
        [new LabelItemInput(ProductId, _copies)],
        Printer.Language, _width, _height, 203, _showPrice);

    private async Task PrintAsync()
    {
        _busy = true;
        try
        {
            // The label data comes from the client rather than being built locally; an
            // ApiException from here or from printing becomes a warning snackbar instead of
            // closing the dialog.
            var job = await Labels.BuildLabelsAsync(Request());
            var r = await Printer.PrintRawAsync(job.Bytes());
            // On success the message is prefixed with the label count reported by the job, e.g. 3
            // labels gives "3 etiqueta(s): " followed by the printer message; on failure only the
            // printer message is shown, as a warning.
            Snackbar.Add(r.Success ? $"{job.Labels} etiqueta(s): {r.Message}" : r.Message,
                r.Success ? Severity.Success : Severity.Warning);
            // The dialog closes only after a successful print, so a failed print leaves the
            // settings in place for a retry or a download.
            if (r.Success) MudDialog.Close();
        }
        catch (Lanverex.Contracts.ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }

    private async Task DownloadAsync()
    {
        _busy = true;
        try
        {
            var job = await Labels.BuildLabelsAsync(Request());
            var b64 = Convert.ToBase64String(job.Bytes());
            // Creates a temporary anchor whose href is a base64 data URL of the job bytes, then
            // clicks it so the browser saves the file; the extension is the job's language name in
            // lower case.
            await JS.InvokeVoidAsync("eval",
                $"(() => {{ const a = document.createElement('a'); a.href = 'data:application/octet-stream;base64,{b64}'; a.download = 'etiqueta.{job.Language.ToString().ToLowerInvariant()}'; a.click(); }})()");
        }
        catch (Lanverex.Contracts.ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Wraps the dialog in MudDialog and passes the three render methods as its title, content and
    /// action slots.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(2, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(3, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder b)
    {
        b.OpenComponent<MudText>(0);
        b.AddAttribute(1, "Typo", Typo.h6);
        b.AddAttribute(2, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Etiqueta")));
        b.CloseComponent();

        b.OpenComponent<MudText>(3);
        b.AddAttribute(4, "Typo", Typo.body2);
        b.AddAttribute(5, "Class", "nx-text-muted");
        // The muted second line shows the product name passed in by the caller.
        b.AddAttribute(6, "ChildContent", (RenderFragment)(t => t.AddContent(0, ProductName)));
        b.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenComponent<MudGrid>(0);
        b.AddAttribute(1, "Spacing", 2);
        b.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
        {
            // Grid items use sequence starts 0, 10, 20 and 30 because RenderItem claims up to four
            // numbers from each start. The three numeric fields take four columns each from the sm
            // breakpoint up, and the switch always spans the full row.
            RenderItem(grid, 0, 4, f => RenderNumericField(f, "Copias", 1, 500, _copies,
                EventCallback.Factory.Create<int>(this, v => _copies = v), autoFocus: true));
            RenderItem(grid, 10, 4, f => RenderNumericField(f, "Ancho (mm)", 20, 120, _width,
                EventCallback.Factory.Create<int>(this, v => _width = v)));
            RenderItem(grid, 20, 4, f => RenderNumericField(f, "Alto (mm)", 10, 120, _height,
                EventCallback.Factory.Create<int>(this, v => _height = v)));
            RenderItem(grid, 30, null, f =>
            {
                f.OpenComponent<MudSwitch<bool>>(0);
                f.AddAttribute(1, "Color", Color.Primary);
                f.AddAttribute(2, "Label", "Imprimir el precio");
                f.AddAttribute(3, "Value", _showPrice);
                f.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _showPrice = v));
                f.CloseComponent();
            });
        }));
        b.CloseComponent();

        // When no label printer is configured, a hint points the user to download instead;
        // Imprimir is disabled in the same case.
        if (!Printer.IsConfigured)
        {
            b.OpenComponent<MudAlert>(3);
            b.AddAttribute(4, "Severity", Severity.Info);
            b.AddAttribute(5, "Dense", true);
            b.AddAttribute(6, "Class", "mt-2");
            b.AddAttribute(7, "ChildContent", (RenderFragment)(t => t.AddContent(0,
                "Este equipo no tiene impresora de etiquetas configurada (Configuración › Impresoras y dispositivos). Puede descargar el archivo.")));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// Uses seq through seq + 3, so callers must space their starts by at least 4. When sm is null
    /// the sm attribute is skipped while the ChildContent number stays fixed, keeping the sequence
    /// stable across renders.
    /// </summary>
    private static void RenderItem(RenderTreeBuilder b, int seq, int? sm, RenderFragment content)
    {
        b.OpenComponent<MudItem>(seq);
        b.AddAttribute(seq + 1, "xs", 12);
        if (sm.HasValue) b.AddAttribute(seq + 2, "sm", sm.Value);
        b.AddAttribute(seq + 3, "ChildContent", content);
        b.CloseComponent();
    }

    private static void RenderNumericField(RenderTreeBuilder b, string label, int min, int max, int value,
        EventCallback<int> valueChanged, bool autoFocus = false)
    {
        // Min and Max are handed to the MudBlazor field; the values in _copies, _width and _height
        // are not clamped here.
        b.OpenComponent<MudNumericField<int>>(0);
        b.AddAttribute(1, "Margin", Margin.Dense);
        b.AddAttribute(2, "Label", label);
        b.AddAttribute(3, "Min", min);
        b.AddAttribute(4, "Max", max);
        b.AddAttribute(5, "Variant", Variant.Outlined);
        // AutoFocus is added only for the first field (copies), and the later attributes keep
        // fixed numbers whether it is present or not.
        if (autoFocus) b.AddAttribute(6, "AutoFocus", true);
        b.AddAttribute(7, "Value", value);
        b.AddAttribute(8, "ValueChanged", valueChanged);
        b.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        // Cerrar cancels the dialog rather than closing it, so the caller receives a canceled
        // result.
        b.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(2, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Cerrar")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddAttribute(4, "Variant", Variant.Outlined);
        b.AddAttribute(5, "Color", Color.Primary);
        b.AddAttribute(6, "StartIcon", DownloadIcon);
        b.AddAttribute(7, "Disabled", _busy);
        b.AddAttribute(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAsync));
        b.AddAttribute(9, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Descargar")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(10);
        b.AddAttribute(11, "Variant", Variant.Filled);
        b.AddAttribute(12, "Color", Color.Primary);
        b.AddAttribute(13, "StartIcon", PrintIcon);
        // Printing needs both an idle dialog and a configured printer, while downloading needs
        // only the idle state.
        b.AddAttribute(14, "Disabled", _busy || !Printer.IsConfigured);
        b.AddAttribute(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
        b.AddAttribute(16, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Imprimir")));
        b.CloseComponent();
    }
}
