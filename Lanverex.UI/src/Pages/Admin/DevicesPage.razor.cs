/*
 * Loads the ticket printer settings from IPosDevices and the other peripheral settings from
 * IPeripheralSettingsStore, lets the form edit both, and saves each to its own store. Each device
 * action (test print, scale reading, fiscal status) first saves what is on screen, then calls the
 * device and reports the outcome in a snackbar or a status string. All these actions share _busy
 * and catch only IOException.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;
namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Los periféricos del equipo: la impresora de tiquetes con su cajón (<see cref="IPosDevices"/>), la báscula,
/// el visor, el datáfono, la impresora de etiquetas y la fiscal (<see cref="IPeripheralSettingsStore"/>), y las balanzas
/// etiquetadoras de la red (<see cref="LabelScalesCard"/>).
/// </summary>
[RequirePermission("settings.manage")]
[Route("/admin/dispositivos")]
public partial class DevicesPage
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IPosDevices Devices { get; set; } = default!;
    [Inject] private IPeripheralSettingsStore Peripherals { get; set; } = default!;
    [Inject] private IScale Scale { get; set; } = default!;
    [Inject] private IFiscalPrinter FiscalPrinter { get; set; } = default!;

    private DeviceSettings _printer = new();
    private PeripheralSettings _peripherals = new();
    /// <summary>
    /// Empty discovery result until DiscoverAsync finishes, so the port and printer lists start
    /// with only the saved values.
    /// </summary>
    private DeviceDiscoveryDto _found = new([], [], false, false);
    private string? _reading;
    private string? _fiscalStatus;
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        _printer = Devices.Settings;
        _peripherals = Peripherals.Current;
        _found = await Devices.DiscoverAsync();
    }

    // Lo hallado en el equipo, más lo ya guardado aunque hoy no esté conectado.
    private IEnumerable<string> Ports(string? current) => _found.SerialPorts.Append(current ?? "").Where(p => p.Length > 0).Distinct();
    /// <summary>
    /// Example: found printers "A" and "B" with saved "C" gives A, B, C; saved "B" gives A, B; a
    /// null or empty saved value adds nothing.
    /// </summary>
    private IEnumerable<string> Printers(string? current) => _found.WindowsPrinters.Append(current ?? "").Where(p => p.Length > 0).Distinct();

    /// <summary>Un modelo conocido trae la trama de su báscula; "Otro" deja la que hay.</summary>
    private void SetScaleProfile(string key)
    {
        // with makes a copy. A known key overwrites every framing field from the profile, while an
        // unknown key such as "Otro" changes only ScaleProfile and keeps the fields the user set.
        _peripherals = ScaleProfiles.Find(key) is { } p
            ? _peripherals with
            {
                ScaleProfile = key, ScaleBaudRate = p.BaudRate, ScaleParity = p.Parity, ScaleDataBits = p.DataBits, ScaleStopBits = p.StopBits,
                ScaleCommandKind = p.CommandKind, ScaleCommand = p.Command, ScaleLineEnding = p.LineEnding, ScaleDecimals = p.Decimals
            }
            : _peripherals with { ScaleProfile = key };
    }

    private async Task SaveAsync()
    {
        _busy = true;
        try
        {
            // Saved one after the other: if the printer save throws IOException, the peripherals
            // are not saved and a warning shows.
            await Devices.SaveSettingsAsync(_printer);
            await Peripherals.SaveAsync(_peripherals);
            Snackbar.Add("Dispositivos guardados.", Severity.Success);
        }
        catch (IOException ex) { Snackbar.Add("No se pudieron guardar los dispositivos: " + ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }

    private async Task TestPrintAsync()
    {
        _busy = true;
        try
        {
            // Se prueba lo que está en pantalla: se guarda antes.
            await Devices.SaveSettingsAsync(_printer);
            var result = await Devices.TestPrintAsync();
            Snackbar.Add(result.Message, result.Success ? Severity.Success : Severity.Warning);
        }
        catch (IOException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }

    private async Task ReadScaleAsync()
    {
        _busy = true;
        try
        {
            // The peripheral settings on screen are saved before probing, as with the test print.
            await Peripherals.SaveAsync(_peripherals);
            var probe = await Scale.ProbeAsync();
            // Example: an unstable weight of 2.5 shows "2.500 kg (inestable)" followed by the raw
            // data received; a failed reading shows its message with what was sent and received.
            _reading = probe.Reading.Success
                ? $"{probe.Reading.WeightKg:0.000} kg{(probe.Reading.Stable ? "" : " (inestable)")} · recibido: {probe.Received}"
                : $"{probe.Reading.Message} Enviado: {probe.Sent} · recibido: {probe.Received}";
        }
        catch (IOException ex) { _reading = ex.Message; }
        finally { _busy = false; }
    }

    private async Task FiscalStatusAsync()
    {
        _busy = true;
        try
        {
            await Peripherals.SaveAsync(_peripherals);
            var status = await FiscalPrinter.GetStatusAsync();
            // Without a machine serial only the message is shown; the invoice and Z counters
            // appear only together with a serial.
            _fiscalStatus = status.MachineSerial is null ? status.Message
                : $"{status.Message} · serial {status.MachineSerial} · última factura {status.LastInvoice} · último Z {status.LastZ}";
        }
        catch (IOException ex) { _fiscalStatus = ex.Message; }
        finally { _busy = false; }
    }
}
