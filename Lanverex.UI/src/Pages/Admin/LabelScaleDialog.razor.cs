/*
 * Edits one label scale: the fields take Scale's values when it is given, otherwise defaults
 * (ports 3000 and 3001, every flag on). Test and save both build their request from the current
 * fields through Request. Testing therefore uses unsaved values and needs no save first.
 */
using Lanverex.Contracts;
using Microsoft.AspNetCore.Components;
using MudBlazor;
namespace Lanverex.UI.Pages.Admin;

/// <summary>Agregar o cambiar una balanza etiquetadora; "Probar" la prueba con lo que está en pantalla, sin guardarla.</summary>
public partial class LabelScaleDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ILabelScaleClient Scales { get; set; } = default!;
    /// <summary>No nula = cambiar; nula = agregar.</summary>
    [Parameter] public LabelScaleDto? Scale { get; set; }

    private string _name = "", _brand = "Dibal", _ip = "";
    private string? _pcIp, _error;
    private int _sendPort = 3000, _receivePort = 3001;
    private bool _sendProducts = true, _receiveTickets = true, _active = true, _busy;
    private LabelScaleActionResult? _test;

    protected override void OnInitialized()
    {
        // When adding, the field defaults stay as declared.
        if (Scale is not { } s) return;
        (_name, _brand, _ip, _pcIp) = (s.Name, s.Brand, s.Ip, s.PcIp);
        (_sendPort, _receivePort) = (s.SendPort, s.ReceivePort);
        (_sendProducts, _receiveTickets, _active) = (s.SendProducts, s.ReceiveTickets, s.IsActive);
    }

    /// <summary>
    /// Packs the current fields in the order SaveLabelScaleRequest takes them, with the brand last.
    /// TestAsync and SaveAsync share it.
    /// </summary>
    private SaveLabelScaleRequest Request() =>
        new(_name, _ip, _sendPort, _receivePort, _pcIp, _sendProducts, _receiveTickets, _active, _brand);

    private async Task TestAsync()
    {
        _busy = true;
        _error = null;
        try { _test = await Scales.TestLabelScaleAsync(Request()); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        // Scale?.Id is null when adding. The dialog closes with the saved scale only on success;
        // after an ApiException it stays open and shows the message.
        try { MudDialog.Close(DialogResult.Ok(await Scales.SaveLabelScaleAsync(Scale?.Id, Request()))); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
