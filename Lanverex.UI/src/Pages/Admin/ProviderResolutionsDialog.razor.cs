/*
 * Shows a dialog listing the numbering resolutions a provider reported, and lets the user load
 * each one through the numbering range dialog after picking its document kind. The render tree is
 * built by hand: BuildRenderTree places RenderContent and RenderActions in a MudDialog, and
 * RenderRow draws one table row per resolution. Per-row choices are kept in _kinds and successful
 * loads in _loaded, both keyed by the resolution passed in. A row counts as loaded if the provider
 * already marked it or the range dialog returned without cancel. Closing reports whether anything
 * was loaded during this session.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Lista lo que el proveedor informó para el NIT. Cada fila se carga con su
/// <see cref="EDocKind"/> elegido, que se escoge al lado del prefijo, en el
/// diálogo de rango de numeración.
/// </summary>
public class ProviderResolutionsDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the hosting dialog; the close button uses it to return the result.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// Rows to show; an empty list renders an info alert instead of the table.
    /// </summary>
    [Parameter] public IReadOnlyList<ProviderResolutionDto> Resolutions { get; set; } = [];

    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;

    /// <summary>Cargadas en esta sesión.</summary>
    private readonly HashSet<ProviderResolutionDto> _loaded = [];
    /// <summary>
    /// Kind picked in each row's select, overriding the kind the provider reported; rows never
    /// touched have no entry here.
    /// </summary>
    private readonly Dictionary<ProviderResolutionDto, EDocKind> _kinds = [];

    /// <summary>
    /// Returns the user's pick when one exists, else the DTO's own Kind, so a row shows the
    /// provider value until changed.
    /// </summary>
    private EDocKind KindOf(ProviderResolutionDto r)
        => _kinds.TryGetValue(r, out var k) ? k : r.Kind;

    private async Task LoadAsync(ProviderResolutionDto resolution)
    {
        // Registers are fetched again on every click and handed to the range dialog.
        var registers = await Stores.GetRegistersAsync();
        var dialog = await Dialogs.ShowAsync<NumberingRangeDialog>($"Rango {resolution.Prefix}",
            new DialogParameters<NumberingRangeDialog>
            {
                [nameof(NumberingRangeDialog.FromProvider)] = resolution with { Kind = KindOf(resolution) },
                [nameof(NumberingRangeDialog.Registers)] = registers
            },
            new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true });

        // Only a non-canceled result marks the row; canceling leaves the Cargar button in place,
        // and a null result also fails the pattern.
        if ((await dialog.Result) is { Canceled: false }) _loaded.Add(resolution);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // Method groups cast to RenderFragment fill the dialog's content and action slots on every
        // render.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private static RenderFragment Text(string? text) => builder => builder.AddContent(0, text);

    private void RenderContent(RenderTreeBuilder builder)
    {
        if (Resolutions.Count == 0)
        {
            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Info);
            builder.AddAttribute(2, "ChildContent", Text(
                "El proveedor no reporta resoluciones para este NIT. Las del documento POS suelen registrarse aparte: créelas con «Nuevo rango»."));
            builder.CloseComponent();
            return;
        }

        // Sequence numbers continue from the alert branch so the two branches never share numbers.
        builder.OpenComponent<MudTable<ProviderResolutionDto>>(3);
        builder.AddComponentParameter(4, "Items", Resolutions);
        builder.AddComponentParameter(5, "Dense", true);
        builder.AddComponentParameter(6, "Elevation", 0);
        builder.AddAttribute(7, "HeaderContent", (RenderFragment)RenderHeader);
        builder.AddAttribute(8, "RowTemplate", (RenderFragment<ProviderResolutionDto>)RenderRow);
        builder.CloseComponent();
    }

    private static void RenderHeader(RenderTreeBuilder builder)
    {
        // Six titled columns; the untitled header added after the loop lines up with the action
        // column.
        foreach (var title in new[] { "Documento", "Prefijo", "Resolución", "Rango", "Vigencia", "Clave técnica" })
        {
            builder.OpenComponent<MudTh>(0);
            builder.AddAttribute(1, "ChildContent", Text(title));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTh>(2);
        builder.CloseComponent();
    }

    private RenderFragment RenderRow(ProviderResolutionDto resolution) => builder =>
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", "Documento");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudSelect<EDocKind>>(0);
            // Bound through KindOf so the select shows the pending pick or the provider value.
            cell.AddComponentParameter(1, "Value", KindOf(resolution));
            cell.AddComponentParameter(2, "ValueChanged",
                EventCallback.Factory.Create<EDocKind>(this, k => { _kinds[resolution] = k; }));
            cell.AddComponentParameter(3, "Variant", Variant.Outlined);
            cell.AddComponentParameter(4, "Margin", Margin.Dense);
            cell.AddComponentParameter(5, "Dense", true);
            // Locked once the row is loaded, by the provider or in this session, so the kind can
            // no longer change.
            cell.AddComponentParameter(6, "Disabled", resolution.AlreadyLoaded || _loaded.Contains(resolution));
            cell.AddAttribute(7, "aria-label", $"Tipo de documento de {resolution.Prefix}");
            cell.AddAttribute(8, "ChildContent", (RenderFragment)(items =>
            {
                // Options and their labels come from EInvoicePage, so this list matches the kinds
                // offered there.
                foreach (var kind in EInvoicePage.RangeKinds)
                {
                    items.OpenComponent<MudSelectItem<EDocKind>>(0);
                    items.AddComponentParameter(1, "Value", kind);
                    items.AddAttribute(2, "ChildContent", Text(EInvoicePage.KindLabel(kind)));
                    items.CloseComponent();
                }
            }));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(3);
        builder.AddComponentParameter(4, "DataLabel", "Prefijo");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(0, "b");
            cell.AddContent(1, resolution.Prefix);
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(6);
        builder.AddComponentParameter(7, "DataLabel", "Resolución");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, resolution.ResolutionNumber)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(9);
        builder.AddComponentParameter(10, "DataLabel", "Rango");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(cell =>
        {
            // "N0" adds group separators and drops decimals, following the current culture, e.g.
            // 5000 shows as "5,000" in English.
            cell.AddContent(0, resolution.From.ToString("N0"));
            cell.AddContent(1, " – ");
            cell.AddContent(2, resolution.To.ToString("N0"));
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(12);
        builder.AddComponentParameter(13, "DataLabel", "Vigencia");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(cell =>
        {
            // Dates show as day/month/year, e.g. 31/12/2024.
            cell.AddContent(0, resolution.ValidFrom.ToString("dd/MM/yyyy"));
            cell.AddContent(1, " – ");
            cell.AddContent(2, resolution.ValidTo.ToString("dd/MM/yyyy"));
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(15);
        builder.AddComponentParameter(16, "DataLabel", "Clave técnica");
        // Only tells whether a technical key exists; null, empty or whitespace-only shows "No".
        builder.AddAttribute(17, "ChildContent", Text(string.IsNullOrWhiteSpace(resolution.TechnicalKey) ? "No" : "Sí"));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(18);
        builder.AddComponentParameter(19, "Style", "text-align:right");
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(cell =>
        {
            // Same condition as the disabled select: loaded rows get a "Cargado" chip instead of
            // the button.
            if (resolution.AlreadyLoaded || _loaded.Contains(resolution))
            {
                cell.OpenComponent<MudChip<string>>(0);
                cell.AddComponentParameter(1, "Size", (Size?)Size.Small);
                cell.AddComponentParameter(2, "Color", (Color?)Color.Success);
                cell.AddComponentParameter(3, "Variant", (Variant?)Variant.Text);
                cell.AddAttribute(4, "ChildContent", Text("Cargado"));
                cell.CloseComponent();
                return;
            }

            cell.OpenComponent<MudButton>(5);
            cell.AddComponentParameter(6, "Size", Size.Small);
            cell.AddComponentParameter(7, "Variant", Variant.Outlined);
            cell.AddComponentParameter(8, "Color", Color.Primary);
            cell.AddComponentParameter(9, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync(resolution)));
            cell.AddAttribute(10, "ChildContent", Text("Cargar"));
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Filled);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(_loaded.Count > 0))));
        builder.AddAttribute(4, "ChildContent", Text("Cerrar"));
        builder.CloseComponent();
    }
}
