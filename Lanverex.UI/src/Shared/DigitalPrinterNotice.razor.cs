using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Aviso admin de la imprenta digital: muestra, solo a quienes pueden
/// toparse con ella (país con imprentas digitales y permiso de ajustes), los
/// documentos rechazados y los que llevan más de una hora sin número de
/// control.
/// </summary>
public partial class DigitalPrinterNotice
{
    private int _rejected;
    private int _late;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private IDigitalPrinterClient Printer { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Returning early leaves both counts at zero, so the alert never renders and no request is
        // made.
        if (!CountryFormat.Current.FiscalPrinters || !Session.Has("settings.manage"))
        {
            return;
        }
        try
        {
            var docs = await Printer.GetDigitalDocumentsAsync(onlyProblems: true);
            _rejected = docs.Count(d => d.Status == DigitalDocumentStatusKind.Rejected);
            // A pending document counts as late only after an hour. One created at 10:00 UTC is
            // late only after 11:00 UTC.
            _late = docs.Count(d => d.Status == DigitalDocumentStatusKind.Pending &&
                                    d.CreatedUtc < DateTime.UtcNow.AddHours(-1));
        }
        catch (ApiException)
        {
            // No para el admin por un aviso; la imprenta tiene su propia pantalla.
        }
    }
}
