/*
 * A MudBlazor dialog that edits the owner account for the remote report. It has name, email and
 * password fields, plus Save, Cancel and, when the report is already on, Disable. OnInitialized
 * fills the name and email from Current, while the password starts empty. Current.Enabled also
 * decides the password label, whether the password is required and whether Disable is shown.
 * SaveAsync and DisableAsync both call the injected IRemoteDashboardClient and close the dialog
 * with the returned settings on success. On ApiException they keep the dialog open and show the
 * message through ErrorNotice.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// Diálogo del reporte remoto: pide nombre del dueño, correo y contraseña de acceso.
/// </summary>
public class RemoteDashboardDialog : ComponentBase
{
    private string? _name;
    private string? _email;
    /// <summary>
    /// Never filled from Current, so it starts as null. An empty value is what the password label
    /// for an enabled report describes as keeping the same password.
    /// </summary>
    private string? _password;
    private string? _error;
    /// <summary>
    /// True while a save or disable call is running. It disables the Save and Disable buttons but
    /// not Cancel.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Instancia del diálogo resultante en cascada.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// Configuración actual del reporte remoto.
    /// </summary>
    [Parameter]
    public RemoteDashboardDto Current { get; set; } = default!;

    /// <summary>
    /// Copia el nombre y el correo actuales a los campos del diálogo.
    /// </summary>
    protected override void OnInitialized()
    {
        // These values are read only once, at initialization, so later changes to Current do not
        // refill the fields. The render tree still reads Current.Enabled on every render.
        _name = Current.OwnerName;
        _email = Current.OwnerEmail;
    }

    /// <summary>
    /// Guarda los datos del reporte remoto y cierra el diálogo.
    /// </summary>
    /// <returns>El <see cref="Task"/> que se completa al terminar la operación.</returns>
    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // The cascaded instance is taken before the await, so Close uses the reference that
            // was current when the save started.
            var dialog = MudDialog;
            // A null name or email becomes an empty string, while a null password is passed on as
            // null. For example, an untouched password field on an enabled report sends null.
            var updated = await Remote.SaveRemoteDashboardAsync(
                new SaveRemoteDashboardRequest(_name ?? "", _email ?? "", _password));
            dialog.Close(DialogResult.Ok(updated));
        }
        catch (ApiException ex)
        {
            // Only ApiException is handled: its message is shown and the dialog stays open. Other
            // exceptions propagate after finally resets _busy.
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Apaga el reporte remoto (borra la cuenta del dueño en el panel) y cierra el diálogo.
    /// </summary>
    private async Task DisableAsync()
    {
        // Asks for confirmation first. Any result other than true, including null, returns before
        // _busy is set or the API is called.
        if (await Dialogs.ConfirmAsync("Reporte remoto", "¿Desactivar el reporte remoto? El dueño deja de verlo.", "Desactivar") != true) return;
        _busy = true;
        _error = null;
        // The client call is awaited inside the Close call, so the dialog closes only if disabling
        // succeeds, with the returned settings as the result.
        try { MudDialog.Close(DialogResult.Ok(await Remote.DisableRemoteDashboardAsync())); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// The dialog service that DisableAsync uses for its confirmation prompt.
    /// </summary>
    [Inject]
    private IDialogService Dialogs { get; set; } = default!;

    /// <summary>
    /// Cliente de la API del reporte remoto.
    /// </summary>
    [Inject]
    private IRemoteDashboardClient Remote { get; set; } = default!;

    /// <summary>
    /// Dibuja los campos, el aviso de error y los botones del diálogo.
    /// </summary>
    /// <param name="builder">El constructor del árbol de renderizado.</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            // DirtyGuard is placed at the top of the content with no parameters.
            content.OpenComponent<DirtyGuard>(2);
            content.CloseComponent();

            content.OpenComponent<MudGrid>(4);
            content.AddComponentParameter(5, "Spacing", 2);
            content.AddAttribute(6, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(7);
                grid.AddComponentParameter(8, "xs", 12);
                grid.AddAttribute(9, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(10);
                    item.AddComponentParameter(11, "Label", "Nombre del dueño");
                    // Required and RequiredError only configure the field. SaveAsync does not
                    // check these flags itself, and sends whatever the fields hold.
                    item.AddComponentParameter(12, "Required", true);
                    item.AddComponentParameter(13, "RequiredError", "Obligatorio");
                    item.AddComponentParameter(14, "Variant", Variant.Outlined);
                    item.AddComponentParameter(15, "Margin", Margin.Dense);
                    // Input is limited to 120 characters here, and to 100 for the password field
                    // below.
                    item.AddComponentParameter(16, "MaxLength", 120);
                    item.AddComponentParameter(17, "AutoFocus", true);
                    item.AddComponentParameter(18, "Value", _name);
                    item.AddComponentParameter(19, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _name = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(21);
                grid.AddComponentParameter(22, "xs", 12);
                grid.AddAttribute(23, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<EmailField>(24);
                    item.AddComponentParameter(25, "Label", "Correo con el que entra");
                    item.AddComponentParameter(26, "Required", true);
                    item.AddComponentParameter(27, "Variant", Variant.Outlined);
                    item.AddComponentParameter(28, "Margin", Margin.Dense);
                    item.AddComponentParameter(29, "Value", _email);
                    item.AddComponentParameter(30, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _email = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(32);
                grid.AddComponentParameter(33, "xs", 12);
                grid.AddAttribute(34, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(35);
                    // The label and the Required flag both follow Current.Enabled. The password is
                    // required when the report is off and optional once it is on.
                    item.AddComponentParameter(36, "Label", Current.Enabled
                        ? "Contraseña nueva (vacía: la misma)"
                        : "Contraseña (mínimo 8 caracteres)");
                    item.AddComponentParameter(37, "Required", !Current.Enabled);
                    item.AddComponentParameter(38, "RequiredError", "Obligatorio");
                    item.AddComponentParameter(39, "InputType", InputType.Password);
                    item.AddComponentParameter(40, "Variant", Variant.Outlined);
                    item.AddComponentParameter(41, "Margin", Margin.Dense);
                    item.AddComponentParameter(42, "MaxLength", 100);
                    item.AddComponentParameter(43, "Value", _password);
                    item.AddComponentParameter(44, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _password = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            content.CloseComponent();

            content.OpenComponent<ErrorNotice>(46);
            content.AddComponentParameter(47, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(48, "DialogActions", (RenderFragment)(actions =>
        {
            // Disable is rendered only while Current.Enabled is true, and it comes before Cancel
            // and Save in the action row.
            if (Current.Enabled)
            {
                actions.OpenComponent<MudButton>(62);
                actions.AddComponentParameter(63, "Color", Color.Error);
                actions.AddComponentParameter(64, "Disabled", _busy);
                actions.AddComponentParameter(65, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, DisableAsync));
                actions.AddAttribute(66, "ChildContent", (RenderFragment)(text => text.AddContent(67, "Desactivar")));
                actions.CloseComponent();
            }

            actions.OpenComponent<MudButton>(49);
            actions.AddComponentParameter(50, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(54);
            actions.AddComponentParameter(55, "Variant", Variant.Filled);
            actions.AddComponentParameter(56, "Color", Color.Primary);
            actions.AddComponentParameter(57, "Disabled", _busy);
            actions.AddComponentParameter(58, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(59, "ChildContent", (RenderFragment)(text => text.AddContent(60, "Guardar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
