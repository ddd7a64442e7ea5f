/*
 * Admin page for document numbering prefixes, built as a hand-written Blazor render tree.
 * OnInitializedAsync loads every document series from IDocumentSeriesClient into Row objects. The
 * table lets the user edit each prefix and previews it joined to the next number. SaveAsync sends
 * only the rows whose prefix differs from the loaded value, then rebuilds the rows from the
 * server's reply. Any ApiException message lands in _error, which ErrorNotice displays.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Numeración de documentos: el prefijo que antecede al número</summary>
[RequirePermission("settings.manage")]
[Route("/admin/numeracion")]
public class NumberingPage : ComponentBase
{
    /// <summary>
    /// SVG path markup handed to the save button as its StartIcon.
    /// </summary>
    private const string SaveIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.59 3.59c-.38-.38-.89-.59-1.42-.59H5c-1.11 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V7.83c0-.53-.21-1.04-.59-1.41l-2.82-2.83zM12 19c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm1-10H7c-1.1 0-2-.9-2-2s.9-2 2-2h6c1.1 0 2 .9 2 2s-.9 2-2 2z\"/>";

    /// <summary>
    /// Null only until the first load ends, and the render shows a progress bar in that state; a
    /// failed load sets it to an empty list so an empty table appears.
    /// </summary>
    private List<Row> _rows;
    /// <summary>
    /// Holds the last ApiException message; each save clears it first.
    /// </summary>
    private string _error;
    /// <summary>
    /// True while a save is in flight, which keeps the button disabled against a second click.
    /// </summary>
    private bool _busy;

    [Inject] private IDocumentSeriesClient Series { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            IReadOnlyList<DocumentSeriesDto> items = await Series.GetDocumentSeriesAsync();
            // Each Row keeps the loaded prefix as Original, the baseline for change detection.
            _rows = [.. items.Select(d => new Row(d))];
        }
        catch (ApiException e) { _error = e.Message; _rows = []; }
    }

    private async Task SaveAsync()
    {
        _busy = true; _error = null;
        try
        {
            // Only edited rows are sent: with five series and one prefix changed, the list has one
            // entry.
            List<DocumentPrefixInput> cambios = [.. _rows.Where(r => r.Prefix != r.Original)
                .Select(r => new DocumentPrefixInput(r.Kind, r.Prefix))];
            // Replacing the rows with the reply resets every Original to the saved prefix, so
            // Changed turns false. On an exception the edited rows stay as they are, so the user
            // can retry.
            IReadOnlyList<DocumentSeriesDto> items = await Series.SaveDocumentPrefixesAsync(new(cambios));
            _rows = [.. items.Select(d => new Row(d))];
            Snackbar.Add("Prefijos guardados.", Severity.Success);
        }
        catch (ApiException e) { _error = e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// False while nothing is loaded, which also keeps the save button disabled during loading.
    /// </summary>
    private bool Changed => _rows is not null && _rows.Any(r => r.Prefix != r.Original);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are constants so the renderer's diff can match frames. Inside the row
        // loop the same numbers repeat for every row.
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Numeración de documentos");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Numeración de documentos");
        builder.AddComponentParameter(4, "Subtitle", "Prefijo de cada documento: POS, devoluciones, compras, traslados y demás.");
        builder.AddComponentParameter(5, "Permission", "settings.manage");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudButton>(7);
            header.AddComponentParameter(8, "Variant", Variant.Filled);
            header.AddComponentParameter(9, "Color", Color.Primary);
            header.AddComponentParameter(10, "StartIcon", SaveIcon);
            header.AddComponentParameter(11, "Class", "nx-save-key");
            // Enabled only when no save is running and at least one prefix differs from its
            // Original.
            header.AddComponentParameter(12, "Disabled", _busy || !Changed);
            header.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            header.AddComponentParameter(14, "ChildContent", (RenderFragment)(button => button.AddContent(15, "Guardar")));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        if (_rows is null)
        {
            builder.OpenComponent<MudProgressLinear>(16);
            builder.AddComponentParameter(17, "Indeterminate", true);
            builder.AddComponentParameter(18, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudPaper>(19);
            builder.AddComponentParameter(20, "Elevation", 0);
            builder.AddComponentParameter(21, "Class", "nx-card pa-2 nx-sheet");
            builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudSimpleTable>(23);
                paper.AddComponentParameter(24, "Dense", true);
                paper.AddComponentParameter(25, "Elevation", 0);
                paper.AddComponentParameter(26, "Class", "nx-grid");
                paper.AddComponentParameter(27, "ChildContent", (RenderFragment)(table =>
                {
                    table.AddMarkupContent(28, "<thead><tr><th>Documento</th><th style=\"width:180px\">Prefijo</th><th style=\"text-align:right\">Próximo número</th></tr></thead>");
                    table.OpenElement(29, "tbody");
                    foreach (Row r in _rows)
                    {
                        table.OpenElement(30, "tr");

                        table.OpenElement(31, "td");
                        table.AddContent(32, r.Name);
                        table.CloseElement();

                        table.OpenElement(33, "td");
                        table.OpenComponent<MudTextField<string>>(34);
                        table.AddComponentParameter(35, "Value", r.Prefix);
                        // Each loop iteration captures its own Row, so a callback edits only that
                        // row's prefix.
                        table.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
                        {
                            // Null becomes empty, spaces are trimmed and the text is upper-cased.
                            // For example, " ft-a " is stored as "FT-A". With Immediate set, this
                            // runs on every keystroke.
                            r.Prefix = (v ?? string.Empty).Trim().ToUpperInvariant();
                        }));
                        table.AddComponentParameter(37, "Immediate", true);
                        table.AddComponentParameter(38, "Variant", Variant.Outlined);
                        table.AddComponentParameter(39, "Margin", Margin.Dense);
                        // The field accepts at most 10 characters of prefix.
                        table.AddComponentParameter(40, "MaxLength", 10);
                        table.AddComponentParameter(41, "Placeholder", "Sin prefijo");
                        table.AddComponentParameter(42, "aria-label", "Prefijo de " + r.Name);
                        table.CloseComponent();
                        table.CloseElement();

                        table.OpenElement(43, "td");
                        table.AddAttribute(44, "style", "text-align:right");
                        table.OpenElement(45, "strong");
                        // Prefix and number are written back to back with no separator, so prefix
                        // "FT" and next number 125 show as "FT125". An empty prefix shows just the
                        // number.
                        table.AddContent(46, r.Prefix);
                        table.AddContent(47, r.NextNumber);
                        table.CloseElement();
                        table.CloseElement();

                        table.CloseElement();
                    }
                    table.CloseElement();
                }));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Rendered on every pass and given _error, whether it came from the initial load or from a
        // save.
        builder.OpenComponent<ErrorNotice>(48);
        builder.AddComponentParameter(49, "Message", _error);
        builder.AddComponentParameter(50, "Title", "No se pudo guardar");
        builder.CloseComponent();
    }

    /// <summary>
    /// Editable view of one series: Prefix changes with the user's input, while Original stays
    /// fixed at the value it was loaded with.
    /// </summary>
    private sealed class Row
    {
        public Row(DocumentSeriesDto dto)
        {
            Kind = dto.Kind; Name = dto.Name; NextNumber = dto.NextNumber;
            Original = dto.Prefix;
            Prefix = dto.Prefix;
        }

        public int Kind { get; }
        public string Name { get; }
        public string Prefix { get; set; }
        public long NextNumber { get; }
        public string Original { get; }
    }
}
