using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Carga las ventas hechas sin conexión a la caja que el cajero elija.
/// Cada venta entra con un número nuevo de este servidor.
/// </summary>
public partial class ImportOfflineDialog
{
    private Guid? _registerId;
    private OfflineUploadResult? _result;
    private string? _error;
    private bool _busy;
    private IReadOnlyList<RegisterAdminDto> _registers = Array.Empty<RegisterAdminDto>();

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private OfflineSync Sync { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // If loading fails, the register list stays empty and the error is shown instead.
        try
        {
            var all = await Stores.GetRegistersAsync();
            _registers = all.Where(r => r.IsActive).OrderBy(r => r.BranchName).ThenBy(r => r.Name).ToList();
            // Con una sola caja, el prellenado no se equivoca.
            if (_registers.Count == 1) _registerId = _registers[0].Id;
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task ImportAsync()
    {
        _error = null;
        // The select's Required flag only marks the field. This check is what stops an upload with
        // no register chosen.
        if (_registerId is not { } registerId)
        {
            _error = "Elija la caja a la que se cargan las ventas.";
            return;
        }

        // This disables the select and the upload button while the import runs. The finally block
        // re-enables them even when the call throws.
        _busy = true;
        try { _result = await Sync.ImportAsync(registerId); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
