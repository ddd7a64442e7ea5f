/*
 * Shows, in a dialog, every recorded value of one exchange rate type. OnInitializedAsync fetches
 * the history once for RateType.Id while the table is drawn in its loading state. An ApiException
 * is caught and kept as a message for the notice under the table, so the dialog still opens. Each
 * row shows the effective day, the formatted value, the user or source that set it, and its note.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Cada valor de una tasa, con su origen y su nota.</summary>
public class RateHistoryDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// Its Id is read during initialization, so it must be set when the dialog is opened.
    /// </summary>
    [Parameter] public ExchangeRateTypeDto RateType { get; set; } = null!;

    [Inject] private ICurrenciesClient Currencies { get; set; } = null!;

    /// <summary>
    /// Stays empty if the fetch fails, so the table then shows its no-records text.
    /// </summary>
    private IReadOnlyList<ExchangeRateDto> _rows = [];
    /// <summary>
    /// Starts true so the first render, before the fetch returns, shows the table loading.
    /// </summary>
    private bool _loading = true;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        // The finally block clears loading on both success and failure, so the table never stays
        // stuck loading.
        try
        {
            _rows = await Currencies.GetRateHistoryAsync(RateType.Id);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private static RenderFragment Text(string? text) => builder => builder.AddContent(0, text);

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<ExchangeRateDto>>(0);
        builder.AddComponentParameter(1, "Items", _rows);
        builder.AddComponentParameter(2, "Loading", _loading);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Elevation", 0);
        // Fixed height plus fixed header keeps long histories scrolling inside the dialog with
        // titles visible.
        builder.AddComponentParameter(5, "Height", "420px");
        builder.AddComponentParameter(6, "FixedHeader", true);
        builder.AddAttribute(7, "HeaderContent", (RenderFragment)RenderHeader);
        builder.AddAttribute(8, "RowTemplate", (RenderFragment<ExchangeRateDto>)RenderRow);
        // Shown whenever _rows is empty, which also happens after an error, alongside the error
        // notice.
        builder.AddAttribute(9, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(0);
            empty.AddComponentParameter(1, "Class", "nx-text-muted");
            empty.AddAttribute(2, "ChildContent", Text("Esta tasa todavía no tiene valores."));
            empty.CloseComponent();
        }));
        builder.CloseComponent();

        // Placed after the table and fed _error, which is set only when the fetch threw an
        // ApiException.
        builder.OpenComponent<ErrorNotice>(10);
        builder.AddComponentParameter(11, "Message", _error);
        builder.CloseComponent();
    }

    private static void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddAttribute(1, "ChildContent", Text("Desde"));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(2);
        builder.AddComponentParameter(3, "Style", "text-align:right");
        builder.AddAttribute(4, "ChildContent", Text("Tasa"));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(5);
        builder.AddAttribute(6, "ChildContent", Text("Origen"));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(7);
        builder.AddAttribute(8, "ChildContent", Text("Nota"));
        builder.CloseComponent();
    }

    private static RenderFragment RenderRow(ExchangeRateDto rate) => builder =>
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", "Desde");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, DocumentSheets.Day(rate.EffectiveUtc))));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(3);
        builder.AddComponentParameter(4, "DataLabel", "Tasa");
        builder.AddComponentParameter(5, "Style", "text-align:right");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(0, "b");
            // Value formatting is shared with CurrenciesPage so rates read the same in both
            // places.
            cell.AddContent(1, CurrenciesPage.Rate(rate.Value));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(7);
        builder.AddComponentParameter(8, "DataLabel", "Origen");
        // A user name wins when present; otherwise the source enum is turned into text by
        // CurrenciesPage.SourceText.
        builder.AddAttribute(9, "ChildContent", Text(rate.UserName ?? CurrenciesPage.SourceText(rate.Source)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(10);
        builder.AddComponentParameter(11, "DataLabel", "Nota");
        builder.AddComponentParameter(12, "Class", "nx-text-muted");
        builder.AddAttribute(13, "ChildContent", Text(rate.Note));
        builder.CloseComponent();
    };

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
        builder.AddAttribute(2, "ChildContent", Text("Cerrar"));
        builder.CloseComponent();
    }
}
