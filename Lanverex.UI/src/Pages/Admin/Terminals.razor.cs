/*
 * Edits one terminal in a dialog. It copies the terminal's name, register and order-taker flag
 * into local fields and loads registers and warehouses for display lookups. On save it sends a
 * trimmed request and closes the dialog with the returned terminal. API errors are shown through
 * _error instead of propagating.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Edición de un terminal — nombre, caja fija (opcional) y modo.</summary>
public partial class TerminalDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter, EditorRequired] public TerminalDto Terminal { get; set; } = null!;

    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private ITerminalsClient Terminals { get; set; } = null!;

    private string _name = "";
    private Guid? _register;
    private bool _orderTaker;
    /// <summary>
    /// Set only while saving and cleared in finally, even when the call fails.
    /// </summary>
    private bool _busy;
    private string? _error;
    private IReadOnlyList<RegisterAdminDto> _registers = [];
    private IReadOnlyList<WarehouseDto> _warehouses = [];

    /// <summary>Caja ligada; la sede y su bodega se derivan de ella.</summary>
    private RegisterAdminDto? Selected =>
        _registers.FirstOrDefault(r => r.Id == _register);

    /// <summary>La bodega de venta de la sede de la caja.</summary>
    private string? WarehouseOf(Guid branchId) =>
        _warehouses.FirstOrDefault(w => w.BranchId == branchId && w.IsDefault && w.IsActive)?.Name;

    protected override async Task OnInitializedAsync()
    {
        _name = Terminal.Name;
        // Null means no fixed register, so Selected returns null.
        _register = Terminal.RegisterId;
        _orderTaker = Terminal.OrderTaker;
        try
        {
            _registers = await Stores.GetRegistersAsync();
            // Shares the try with the register load, so if that load throws, warehouses stay
            // empty.
            _warehouses = await Stores.GetWarehousesAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task SaveAsync()
    {
        _error = null;
        // Names that are empty or only whitespace stop here without any call. Valid names are
        // trimmed, so "  Caja 1 " is saved as "Caja 1".
        if (string.IsNullOrWhiteSpace(_name)) { _error = "Escriba un nombre para el equipo."; return; }
        _busy = true;
        try
        {
            var saved = await Terminals.SaveTerminalAsync(Terminal.Id,
                new SaveTerminalRequest(_name.Trim(), _register, _orderTaker));
            // Reached only on success. On ApiException the dialog stays open and shows the
            // message.
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
