/*
 * Builds, without Razor markup, a MudBlazor dialog that shows one numeric goal field for each row
 * passed in for a given year and month. OnInitialized copies each row's goal into a local
 * dictionary, and the fields read and write only that dictionary, so nothing reaches the server
 * until Save. The copy button fills the dictionary from the previous month's goals, fetched
 * through the sellers client. Save sends every entry in one request and closes the dialog with the
 * saved result. A shared busy flag disables both buttons while either call runs, and any
 * ApiException message is shown in the error notice instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Sales;

/// <summary>Diálogo para capturar o ajustar la meta mensual de cada vendedor activo.</summary>
public class SellerGoalsDialog : ComponentBase
{
    /// <summary>
    /// Inner SVG markup passed to the copy button as its StartIcon.
    /// </summary>
    private const string CopyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M15,20H5V7c0-0.55-0.45-1-1-1h0C3.45,6,3,6.45,3,7v13c0,1.1,0.9,2,2,2h10c0.55,0,1-0.45,1-1v0C16,20.45,15.55,20,15,20z M20,16V4c0-1.1-0.9-2-2-2H9C7.9,2,7,2.9,7,4v12c0,1.1,0.9,2,2,2h9C19.1,18,20,17.1,20,16z M18,16H9V4h9V16z\"/></g>";

    /// <summary>
    /// Provided by the enclosing MudBlazor dialog host; SaveAsync closes through it with a result
    /// and the Cancel button dismisses through it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>Filas ya cargadas por la página.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<SellerProgressRow> Rows { get; set; } = Array.Empty<SellerProgressRow>();
    [Parameter, EditorRequired] public int Year { get; set; }
    [Parameter, EditorRequired] public int Month { get; set; }

    [Inject] private ISellersClient Sellers { get; set; } = null!;

    // Meta por seller (null = sin meta). Copia editable; se guarda solo al aceptar.
    private readonly Dictionary<Guid, decimal?> _goals = new();
    private string? _error;
    private bool _busy;

    protected override void OnInitialized()
    {
        // A goal of zero or less is stored as null so its field starts empty; if a SellerId
        // appeared twice, only the last row's value would remain.
        foreach (var r in Rows)
            _goals[r.SellerId] = r.Goal > 0 ? r.Goal : null;
    }

    private async Task CopyPreviousAsync()
    {
        _busy = true; _error = null;
        try
        {
            // Day 1 always gives a valid date, and AddMonths(-1) rolls month 1 back to month 12 of
            // the year before.
            var prev = new DateOnly(Year, Month, 1).AddMonths(-1);
            var response = await Sellers.GetSellerGoalsAsync(prev.Year, prev.Month);
            // Only positive goals for sellers already in the dialog are copied. Sellers with no
            // goal last month keep their current value, and sellers not in this dialog are
            // ignored.
            foreach (var d in response.Rows.Where(r => r.Goal > 0 && _goals.ContainsKey(r.SellerId)))
                _goals[d.SellerId] = d.Goal;
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task SaveAsync()
    {
        _busy = true; _error = null;
        try
        {
            // Empty fields are sent as 0, so every seller shown is included; OnInitialized reads a
            // 0 back as no goal.
            var goals = _goals.Select(g => new SellerGoalInput(g.Key, g.Value ?? 0m)).ToList();
            var saved = await Sellers.SaveSellerGoalsAsync(new SaveSellerGoalsRequest(Year, Month, goals));
            // Reached only after a successful save; on ApiException the dialog stays open and
            // shows the message.
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        // Sequence numbers are constants tied to each call site so the renderer can diff frames
        // between renders; they must stay unique and unchanged in every branch.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(38, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        content.OpenComponent<DirtyGuard>(2);
        content.CloseComponent();

        // With no rows there is nothing to edit, so a message replaces the grid and the Save
        // button is disabled.
        if (Rows.Count == 0)
        {
            content.OpenComponent<MudText>(3);
            content.AddComponentParameter(4, "Class", "nx-text-muted");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
                text.AddMarkupContent(6, "No hay vendedores activos. Créelos en la pestaña Vendedores.")));
            content.CloseComponent();
        }
        else
        {
            content.OpenElement(7, "div");
            content.AddAttribute(8, "class", "d-flex justify-end mb-2");
            content.OpenComponent<MudButton>(9);
            content.AddComponentParameter(10, "Size", Size.Small);
            content.AddComponentParameter(11, "Variant", Variant.Text);
            content.AddComponentParameter(12, "StartIcon", CopyIcon);
            content.AddComponentParameter(13, "Disabled", _busy);
            content.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyPreviousAsync));
            content.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, "Copiar el mes anterior")));
            content.CloseComponent();
            content.CloseElement();

            content.OpenComponent<MudGrid>(18);
            content.AddComponentParameter(19, "Spacing", 2);
            content.AddAttribute(20, "ChildContent", (RenderFragment)RenderGoalFields);
            content.CloseComponent();
        }

        content.OpenComponent<ErrorNotice>(36);
        content.AddComponentParameter(37, "Message", _error);
        content.CloseComponent();
    }

    private void RenderGoalFields(RenderTreeBuilder grid)
    {
        foreach (var row in Rows)
        {
            grid.OpenComponent<MudItem>(21);
            grid.AddComponentParameter(22, "xs", 12);
            grid.AddComponentParameter(23, "sm", 6);
            grid.AddAttribute(24, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudNumericField<decimal?>>(25);
                item.AddComponentParameter(26, "Variant", Variant.Outlined);
                item.AddComponentParameter(27, "Margin", Margin.Dense);
                item.AddComponentParameter(28, "Class", "nx-amount");
                item.AddComponentParameter(29, "Value", _goals.GetValueOrDefault(row.SellerId));
                // The lambda captures this iteration's row, so each field writes only its own
                // seller's entry.
                item.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => _goals[row.SellerId] = v));
                item.AddComponentParameter(31, "Label", row.Code + " · " + row.Name);
                item.AddComponentParameter(32, "Min", (decimal?)0m);
                item.AddComponentParameter(33, "Format", "N0");
                item.AddComponentParameter(34, "HideSpinButtons", true);
                // Compares references, so only the first field gets focus; this runs only when
                // Rows has at least one item.
                item.AddComponentParameter(35, "AutoFocus", row == Rows[0]);
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }
    }

    private void RenderActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(39);
        // Cancel closes without a request, so the dictionary edits are discarded.
        actions.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        actions.AddAttribute(41, "ChildContent", (RenderFragment)(text => text.AddContent(42, "Cancelar")));
        actions.CloseComponent();

        actions.OpenComponent<MudButton>(44);
        actions.AddComponentParameter(45, "Variant", Variant.Filled);
        actions.AddComponentParameter(46, "Color", Color.Primary);
        actions.AddComponentParameter(47, "Class", "nx-save-key");
        // Disabled while a call is in flight, which prevents a second concurrent save, and when
        // there are no sellers.
        actions.AddComponentParameter(48, "Disabled", _busy || Rows.Count == 0);
        actions.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        actions.AddAttribute(50, "ChildContent", (RenderFragment)(text => text.AddContent(51, "Guardar")));
        actions.CloseComponent();
    }
}
