using System.Text.Json;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// El diseñador de un reporte, a pantalla completa: su nombre, su descripción y
/// el diseño (papel, márgenes, bandas y elementos) tal como se guarda. Guarda
/// sin cerrar; se cierra con su propio botón.
/// </summary>
public partial class ReportDesignerDialog
{
    private static readonly JsonSerializerOptions LayoutJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public Guid TemplateId { get; set; }
    [Parameter] public IReadOnlyList<ReportSourceDto>? Sources { get; set; }

    [Inject] private IReportDesignerClient Reports { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    private ReportTemplateDto? _template;
    private string _name = string.Empty;
    private string? _description, _layout;
    private bool _busy;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        try { Show(await Reports.GetReportTemplateAsync(TemplateId)); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private void Show(ReportTemplateDto t)
    {
        _template = t;
        _name = t.Name;
        _description = t.Description;
        _layout = JsonSerializer.Serialize(t.Layout, LayoutJson);
    }

    private async Task SaveAsync()
    {
        if (_template is null) return;
        _error = null;
        ReportLayout? layout;
        try { layout = JsonSerializer.Deserialize<ReportLayout>(_layout ?? "", LayoutJson); }
        catch (JsonException ex) { _error = "El diseño no se puede leer: " + ex.Message; return; }
        if (layout is null) { _error = "El diseño está vacío."; return; }

        _busy = true;
        try
        {
            Show(await Reports.SaveReportTemplateAsync(_template.Id,
                new SaveReportTemplateRequest(_name, _description, _template.SourceKey, layout)));
            Snackbar.Add("Diseño guardado.", Severity.Success);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
