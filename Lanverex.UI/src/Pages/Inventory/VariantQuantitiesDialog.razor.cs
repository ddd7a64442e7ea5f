/*
 * A modal dialog that collects a quantity for each variant of one product template and,
 * optionally, one unit cost shared by all of them. ShowAsync opens it through the dialog service
 * and awaits its result. OnInitializedAsync seeds the quantities and cost from the parameters,
 * then loads the variant matrix. BuildRenderTree draws a loading placeholder, the matrix table
 * bound to the shared _quantities dictionary, the cost field with a running total, and the Cancel
 * and Accept buttons. Accept closes the dialog with the matrix, the quantities and the cost.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;               // PosState.Qty
using Lanverex.UI.Shared;            // VariantMatrixTable, ErrorNotice

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// El almacenista indica qué variantes (talla/color) entran en una sola operación,
/// con su cantidad y, si aplica, un costo unitario común.
/// </summary>
public class VariantQuantitiesDialog : ComponentBase
{
    [Inject] private ICatalogAdvancedClient Advanced { get; set; } = null!;
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog, so the component only works when it is opened
    /// through the dialog service, as ShowAsync does. Accept and Cancel both close the dialog
    /// through it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public Guid TemplateId { get; set; }
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public string Unit { get; set; } = "UND";
    /// <summary>
    /// Earlier quantities keyed by variant id. A non-empty Initial makes the confirm button read
    /// "Actualizar" and keeps it enabled even after every quantity has been removed.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<Guid, decimal>? Initial { get; set; }

    /// <summary>Costo unitario ya conocido: una review que ya lo calculó (o una edición),
    /// para no volver a pedirlo.</summary>
    [Parameter] public decimal? InitialCost { get; set; }

    /// <summary>Si falso, no ofrece el costo unitario (los consumos no llevan costo).</summary>
    [Parameter] public bool ShowCost { get; set; } = true;

    /// <summary>Lo que se capturó (<c>null</c> si se canceló).</summary>
    public static async Task<VariantQuantities?> ShowAsync(IDialogService dialogs,
        Guid templateId, string name, string unit,
        IReadOnlyDictionary<Guid, decimal>? initial = null, decimal? initialCost = null,
        bool showCost = true)
    {
        var p = new DialogParameters<VariantQuantitiesDialog>
        {
            { x => x.TemplateId, templateId }, { x => x.Name, name }, { x => x.Unit, unit },
            { x => x.Initial, initial },
            { x => x.InitialCost, initialCost },
            { x => x.ShowCost, showCost },
        };
        // BackdropClick is false, so a click outside the dialog does not close it and throw away
        // the quantities already typed.
        var dlg = await dialogs.ShowAsync<VariantQuantitiesDialog>(name, p,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true, BackdropClick = false });
        var result = await dlg.Result;
        // Only a result that is not cancelled and whose Data is a VariantQuantities is returned. A
        // cancel, or Data of any other type, gives null.
        return result is { Canceled: false, Data: VariantQuantities q } ? q : null;
    }

    /// <summary>
    /// Stays null while the matrix loads and also when loading fails. Null together with a null
    /// _error means the matrix is still loading.
    /// </summary>
    private VariantMatrixDto? _matrix;

    /// <summary>Variante → cantidad.</summary>
    private Dictionary<Guid, decimal> _quantities = new();

    /// <summary>
    /// A null value means no common cost was entered. The field's placeholder says that each
    /// variant then keeps its last cost.
    /// </summary>
    private decimal? _cost;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        // Solo las de cantidad positiva: Initial puede traer una variante editada a 0, y
        // cargarla tal cual dejaría el diálogo abierto con ceros.
        _quantities = Initial?.Where(x => x.Value > 0).ToDictionary(x => x.Key, x => x.Value)
            ?? new Dictionary<Guid, decimal>();
        _cost = InitialCost;
        // On an ApiException, _matrix stays null and _error holds the message. The error hides the
        // skeleton, and the Accept button stays disabled. Exceptions of any other type are not
        // caught here.
        try { _matrix = await Advanced.GetVariantsAsync(TemplateId); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// The null-forgiving operator relies on the Accept button being disabled whenever _matrix is
    /// null. The same dictionary instance the table edits is handed over, not a copy.
    /// </summary>
    private void Accept()
        => MudDialog.Close(DialogResult.Ok(new VariantQuantities(_matrix!, _quantities, _cost)));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to each source position, so Blazor's diffing
        // can match frames between renders. They must stay unique constants. Gaps in the numbering
        // do no harm.
        builder.OpenComponent<MudBlazor.MudDialog>(0);

        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(t => t.AddContent(5, Name)));
            title.CloseComponent();

            title.OpenComponent<MudText>(7);
            title.AddComponentParameter(8, "Typo", Typo.body2);
            title.AddComponentParameter(9, "Class", "nx-text-muted");
            title.AddAttribute(10, "ChildContent", (RenderFragment)(t => t.AddContent(11, "Cantidades por variante")));
            title.CloseComponent();
        }));

        builder.AddAttribute(12, "DialogContent", (RenderFragment)(content =>
        {
            // There are three states: still loading (skeleton), loaded (table or a notice), or
            // failed (nothing here, only the error notice below).
            if (_matrix is null && _error is null)
            {
                content.OpenComponent<MudSkeleton>(13);
                content.AddComponentParameter(14, "Height", "200px");
                content.AddComponentParameter(15, "SkeletonType", SkeletonType.Rectangle);
                content.CloseComponent();
            }
            else if (_matrix is { } matrix)
            {
                // A matrix with no active cell shows only a notice. The table, the cost field and
                // the total are all left out.
                if (matrix.Cells.Any(c => c.IsActive))
                {
                    content.OpenComponent<VariantMatrixTable>(16);
                    content.AddComponentParameter(17, "Matrix", matrix);
                    // The callback only re-renders and never replaces _quantities. The total and
                    // the Accept state therefore reflect whatever the dictionary holds at the next
                    // render.
                    content.AddComponentParameter(18, "Quantities", _quantities);
                    content.AddComponentParameter(19, "QuantitiesChanged",
                        EventCallback.Factory.Create(this, StateHasChanged));
                    content.CloseComponent();

                    if (ShowCost)
                    {
                        content.OpenElement(20, "div");
                        content.AddAttribute(21, "class", "d-flex gap-3 align-center mt-3 flex-wrap");

                        content.OpenComponent<MudNumericField<decimal?>>(22);
                        content.AddComponentParameter(23, "Label", "Costo unitario para todas");
                        content.AddComponentParameter(24, "Placeholder", "El último de cada una");
                        // A minimum of zero stops the field from taking a negative cost. Clearable
                        // lets the user set the value back to null, meaning no common cost.
                        content.AddComponentParameter(25, "Min", (decimal?)0m);
                        content.AddComponentParameter(26, "HideSpinButtons", true);
                        content.AddComponentParameter(27, "Variant", Variant.Outlined);
                        content.AddComponentParameter(28, "Margin", Margin.Dense);
                        content.AddComponentParameter(29, "Format", "N2");
                        content.AddComponentParameter(30, "Class", "nx-amount nx-amount-dec");
                        content.AddComponentParameter(31, "Style", "max-width:260px");
                        content.AddComponentParameter(32, "Clearable", true);
                        content.AddComponentParameter(33, "Value", _cost);
                        content.AddComponentParameter(34, "ValueChanged",
                            EventCallback.Factory.Create<decimal?>(this, value => _cost = value));
                        content.CloseComponent();

                        content.OpenComponent<MudText>(36);
                        content.AddComponentParameter(37, "Typo", Typo.body2);
                        content.AddAttribute(38, "ChildContent", (RenderFragment)(t =>
                        {
                            t.OpenElement(39, "strong");
                            // The total sums every stored quantity. For example, 3 and 2 render as
                            // the Qty text for 5, then the unit, then "en 2 variantes". The total
                            // appears only when ShowCost is true.
                            t.AddContent(40, PosState.Qty(_quantities.Values.Sum()));
                            t.CloseElement();
                            t.AddContent(41, " ");
                            t.AddContent(42, Unit);
                            t.AddContent(43, " en ");
                            t.AddContent(44, _quantities.Count);
                            t.AddContent(45, " variantes");
                        }));
                        content.CloseComponent();

                        content.CloseElement();
                    }
                }
                else
                {
                    content.OpenComponent<MudText>(46);
                    content.AddComponentParameter(47, "Class", "pa-4");
                    content.AddAttribute(48, "ChildContent", (RenderFragment)(t =>
                        t.AddContent(49, "Este producto no tiene variantes activas. Créelas en su ficha, pestaña Variantes.")));
                    content.CloseComponent();
                }
            }

            // The notice is rendered in every state, with _error passed even when it is null.
            content.OpenComponent<ErrorNotice>(50);
            content.AddComponentParameter(51, "Message", _error);
            content.CloseComponent();
        }));

        builder.AddAttribute(52, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(53);
            actions.AddComponentParameter(54, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(55, "ChildContent", (RenderFragment)(t => t.AddContent(56, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(58);
            actions.AddComponentParameter(59, "Variant", Variant.Filled);
            actions.AddComponentParameter(60, "Color", Color.Primary);
            // Because && binds tighter than ||, a null matrix always disables the button. With the
            // matrix loaded, no quantities and no Initial, the button is disabled. With no
            // quantities but an Initial of two entries, it stays enabled, so an edit can be
            // confirmed empty.
            actions.AddComponentParameter(61, "Disabled",
                _matrix is null || _quantities.Count == 0 && (Initial?.Count ?? 0) == 0);
            actions.AddComponentParameter(62, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Accept));
            actions.AddAttribute(63, "ChildContent", (RenderFragment)(t =>
                t.AddContent(64, Initial is { Count: > 0 } ? "Actualizar" : "Agregar")));
            actions.CloseComponent();
        }));

        builder.CloseComponent();
    }
}
