/*
 * A MudBlazor dialog for editing the remote access settings, with two switches filled from the
 * Current parameter, a Save button and a Cancel button. OnInitialized copies Current into the
 * switch fields. BuildRenderTree binds the switches back to those fields. SaveAsync sends the
 * fields through the injected client and closes the dialog with the settings the server returns.
 * The render tree reads _enabled, _allowPos, _busy and _error on every render, so an event handler
 * only has to change one of them to update the view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// Diálogo para decidir si el negocio se puede entrar desde Internet.
/// </summary>
public class RemoteAccessDialog : ComponentBase
{
    /// <summary>
    /// Holds the state of the main switch. When it is false, the second switch is not rendered and
    /// the POS flag that gets saved is forced to false.
    /// </summary>
    private bool _enabled;
    /// <summary>
    /// Keeps its value while its switch is hidden, so turning the main switch off and on again
    /// shows the earlier choice. It only reaches the server combined with _enabled.
    /// </summary>
    private bool _allowPos;
    /// <summary>
    /// True while a save is running. It disables the Save button but not Cancel.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The last API error message, passed to ErrorNotice and cleared at the start of each save.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Instancia del diálogo resultante en cascada.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// Configuración actual del acceso remoto.
    /// </summary>
    [Parameter]
    public RemoteAccessDto Current { get; set; } = default!;

    /// <summary>
    /// Copia la configuración actual a los interruptores del diálogo.
    /// </summary>
    protected override void OnInitialized()
    {
        // Current must be set before the first render. It is read only once here, so later changes
        // to the parameter do not reset the switches.
        _enabled = Current.Enabled;
        _allowPos = Current.AllowPos;
    }

    /// <summary>
    /// Guarda los parámetros de acceso remoto y cierra el diálogo; siempre libera <c>_busy</c>.
    /// </summary>
    /// <returns>El <see cref="Task"/> que se completa al terminar la operación.</returns>
    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // The cascaded dialog instance is taken before the await, so Close is called on the
            // reference that was current when the save began.
            var dialog = MudDialog;
            // POS access is sent as _enabled && _allowPos. For example, enabled false with
            // allowPos true sends (false, false).
            var updated = await Remote.SaveRemoteAccessAsync(
                new SaveRemoteAccessRequest(_enabled, _enabled && _allowPos));
            // The dialog closes only after a successful response, and the caller receives the
            // updated settings as the dialog data.
            dialog.Close(DialogResult.Ok(updated));
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught: its message is shown and the dialog stays open so the
            // user can try again. Any other exception leaves the method, though finally still
            // clears _busy.
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Cliente de la API de acceso remoto.
    /// </summary>
    [Inject]
    private IRemoteAccessClient Remote { get; set; } = default!;

    /// <summary>
    /// Dibuja los interruptores, el aviso de error y los botones del diálogo.
    /// </summary>
    /// <param name="builder">El constructor del árbol de renderizado.</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(2);
            content.AddComponentParameter(3, "Spacing", 2);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudSwitch<bool>>(5);
                stack.AddComponentParameter(6, "Color", Color.Primary);
                stack.AddComponentParameter(7, "Label", "Permitir entrar desde Internet");
                stack.AddComponentParameter(8, "Value", _enabled);
                stack.AddComponentParameter(9, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, value => _enabled = value));
                stack.CloseComponent();

                // The POS switch and the tooltip around it exist only while remote access is
                // switched on.
                if (_enabled)
                {
                    stack.OpenComponent<MudTooltip>(10);
                    stack.AddComponentParameter(11, "Text",
                        "Apagado, desde Internet solo se ven reportes, inventario, compras, clientes y configuración.");
                    stack.AddAttribute(12, "ChildContent", (RenderFragment)(tooltip =>
                    {
                        tooltip.OpenComponent<MudSwitch<bool>>(13);
                        tooltip.AddComponentParameter(14, "Color", Color.Primary);
                        tooltip.AddComponentParameter(15, "Label", "También vender y atender mesas por Internet");
                        tooltip.AddComponentParameter(16, "Value", _allowPos);
                        tooltip.AddComponentParameter(17, "ValueChanged",
                            EventCallback.Factory.Create<bool>(this, value => _allowPos = value));
                        tooltip.CloseComponent();
                    }));
                    stack.CloseComponent();
                }
            }));
            content.CloseComponent();

            content.OpenComponent<ErrorNotice>(19);
            content.AddComponentParameter(20, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(21, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(22);
            actions.AddComponentParameter(23, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(27);
            actions.AddComponentParameter(28, "Variant", Variant.Filled);
            actions.AddComponentParameter(29, "Color", Color.Primary);
            actions.AddComponentParameter(30, "Disabled", _busy);
            actions.AddComponentParameter(31, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, "Guardar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
