/*
 * Modal form that creates or edits one catalog brand. OnInitialized copies the incoming Brand, if
 * there is one, into the private _name and _active fields. The text field and the switch bind to
 * those fields, and SaveAsync sends them through ICatalogMasterClient. A successful save closes
 * the dialog with Ok(true), while an ApiException leaves it open and shows the message. When an
 * existing brand is being edited, a delete button is also offered, and a successful delete closes
 * the dialog with Ok("eliminado"), so the caller gets a non-cancelled result in both cases.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Catalog;

/// <summary>
/// Crear o editar una marca del catálogo: solo el nombre y si está activa.
/// </summary>
public class BrandDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the hosting MudBlazor dialog. Close and Cancel on it end the dialog and hand the
    /// result back to whoever awaited it, here Brands.EditAsync.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// Fila a editar; <c>null</c> al crear una nueva.
    /// </summary>
    [Parameter]
    public ProductBrandDto? Brand { get; set; }

    [Inject]
    private ICatalogMasterClient Master { get; set; } = default!;

    /// <summary>
    /// Working copy of the brand name bound to the text field. The DTO in Brand is only read in
    /// this class, so cancelling leaves the caller's row object untouched.
    /// </summary>
    private string _name = string.Empty;
    private bool _active = true;
    /// <summary>
    /// Set only when a save fails and passed to ErrorNotice. Nothing here resets it, because a
    /// successful save closes the dialog.
    /// </summary>
    private string? _error;

    protected override void OnInitialized()
    {
        // For a new brand (Brand is null) the defaults stay: an empty name and active. For an
        // existing one the values are copied once, since OnInitialized runs only once per
        // component instance.
        if (Brand is { } b)
        {
            _name = b.Name;
            _active = b.IsActive;
        }
    }

    private async Task SaveAsync()
    {
        try
        {
            // Brand?.Id is null for a new brand and the existing Id otherwise, which is how
            // SaveBrandAsync receives the choice between creating and updating. The request
            // carries _name exactly as it is held.
            await Master.SaveBrandAsync(Brand?.Id, new SaveProductBrandRequest(_name, _active));
            // Reached only if the save did not throw. The result is not cancelled, which
            // Brands.EditAsync treats as the signal to reload.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Lanverex.Contracts.ApiException ex)
        {
            // Only ApiException is caught. The dialog stays open with the entered values so the
            // user can correct them and retry. Any other exception propagates out of the click
            // handler.
            _error = ex.Message;
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The integer arguments are Blazor sequence numbers that let the renderer diff one render
        // against the next. Each number stays tied to its position in this method.
        __builder.OpenComponent<global::MudBlazor.MudDialog>(0);
        __builder.AddAttribute(1, "DialogContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<global::Lanverex.UI.Shared.DirtyGuard>(2);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(3, "\r\n        ");
            __builder2.OpenComponent<global::MudBlazor.MudTextField<string>>(4);
            __builder2.AddComponentParameter(5, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
            __builder2.AddComponentParameter(6, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Margin>(global::MudBlazor.Margin.Dense));
            __builder2.AddComponentParameter(7, "Label", "Nombre de la marca");
            __builder2.AddComponentParameter(8, "Required", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
            __builder2.AddComponentParameter(9, "RequiredError", "Obligatorio");
            __builder2.AddComponentParameter(10, "MaxLength", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Int32>(80));
            __builder2.AddComponentParameter(11, "AutoFocus", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
            __builder2.AddComponentParameter(12, "Class", "nx-upper");
            __builder2.AddComponentParameter(13, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(_name));
            // Two-way binding: every value the field reports is assigned to _name, which SaveAsync
            // reads later.
            __builder2.AddComponentParameter(14, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _name = __value, _name)));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(15, "\r\n        ");
            __builder2.OpenComponent<global::MudBlazor.MudSwitch<bool>>(16);
            __builder2.AddComponentParameter(17, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
            __builder2.AddComponentParameter(18, "Label", "Activa");
            __builder2.AddComponentParameter(19, "Class", "mt-2");
            __builder2.AddComponentParameter(20, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(_active));
            __builder2.AddComponentParameter(21, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _active = __value, _active)));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(22, "\r\n        ");
            __builder2.OpenComponent<global::Lanverex.UI.Shared.ErrorNotice>(23);
            // Receives _error on every render, so the message appears on the re-render that
            // follows a failed SaveAsync.
            __builder2.AddComponentParameter(24, "Message", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String?>(_error));
            __builder2.CloseComponent();
        }
        ));
        __builder.AddAttribute(25, "DialogActions", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            // Delete is offered only for an existing brand, because a new one has no Id to delete.
            if (Brand is not null)
            {
                __builder2.OpenComponent<global::Lanverex.UI.Shared.DeleteDialogButton>(26);
                __builder2.AddComponentParameter(27, "Kind", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lanverex.Contracts.MasterKind>(global::Lanverex.Contracts.MasterKind.Brand));
                __builder2.AddComponentParameter(28, "Id", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid>(Brand.Id));
                // Passes "la marca " followed by the brand name, for example "la marca Alpina".
                __builder2.AddComponentParameter(29, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("la marca " + Brand.Name));
                // Closing with Ok rather than Cancel matters here. Brands.EditAsync reloads only
                // on a non-cancelled result, and that reload is what removes the deleted row from
                // the grid.
                __builder2.AddComponentParameter(30, "OnDeleted", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => MudDialog.Close(DialogResult.Ok<string?>("eliminado")))));
                __builder2.CloseComponent();
            }
            __builder2.OpenComponent<global::MudBlazor.MudButton>(31);
            // Cancel produces a cancelled result, so the page skips its reload.
            __builder2.AddComponentParameter(32, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MudDialog.Cancel())));
            __builder2.AddAttribute(33, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.AddContent(34, "Cancelar");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(35, "\r\n        ");
            __builder2.OpenComponent<global::MudBlazor.MudButton>(36);
            __builder2.AddComponentParameter(37, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Filled));
            __builder2.AddComponentParameter(38, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
            // The EventCallback awaits SaveAsync and then re-renders the component. That re-render
            // is when a new _error becomes visible.
            __builder2.AddComponentParameter(39, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveAsync)));
            __builder2.AddAttribute(40, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.AddContent(41, "Guardar");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
