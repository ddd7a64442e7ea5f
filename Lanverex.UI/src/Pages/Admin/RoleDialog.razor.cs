using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Un rol: su nombre, su tope de descuento y los permisos que da, por área.
/// Crea (Role nulo) o modifica; cierra con el rol guardado, o con «eliminado».
/// </summary>
public partial class RoleDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public RoleDto? Role { get; set; }

    /// <summary>El catálogo de permisos que se pueden dar.</summary>
    [Parameter] public IReadOnlyList<PermissionDto> Permissions { get; set; } = [];

    [Inject] private IAdminClient Admin { get; set; } = null!;

    private readonly HashSet<string> _granted = [];
    private string _name = string.Empty;
    private decimal _maxDiscount;
    private bool _busy;
    private string? _error;

    protected override void OnInitialized()
    {
        if (Role is not { } r) return;
        _name = r.Name;
        _maxDiscount = r.MaxDiscountPercent;
        _granted.UnionWith(r.Permissions);
    }

    private void Toggle(string key, bool on)
    {
        if (on) _granted.Add(key);
        else _granted.Remove(key);
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            var request = new SaveRoleRequest(_name, _granted.ToList(), _maxDiscount);
            var saved = Role is null
                ? await Admin.CreateRoleAsync(request)
                : await Admin.UpdateRoleAsync(Role.Id, request);
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
