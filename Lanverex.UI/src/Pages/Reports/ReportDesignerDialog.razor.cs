using System.Text.Json;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// El diseñador de un reporte, a pantalla completa: su nombre, su descripción y
/// el diseño (papel, márgenes, bandas y elementos) tal como se guarda, al lado de
/// los campos y listas de su origen, y su vista previa sin guardar
/// (<see cref="RunReportDialog"/>). Guarda sin cerrar; se cierra con su propio botón.
/// </summary>
public partial class ReportDesignerDialog
{
    private static readonly JsonSerializerOptions LayoutJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public Guid TemplateId { get; set; }
    [Parameter] public IReadOnlyList<ReportSourceDto>? Sources { get; set; }

    [Inject] private IReportDesignerClient Reports { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;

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

    private ReportSourceDto? Source => Sources?.FirstOrDefault(s => s.Key == _template?.SourceKey);

    /// <summary>El diseño del texto, o null con el error a la vista.</summary>
    private ReportLayout? Layout()
    {
        _error = null;
        ReportLayout? layout;
        try { layout = JsonSerializer.Deserialize<ReportLayout>(_layout ?? "", LayoutJson); }
        catch (JsonException ex) { _error = "El diseño no se puede leer: " + ex.Message; return null; }
        if (layout is null) _error = "El diseño está vacío.";
        return layout;
    }

    /// <summary>El diseño tal como está en el texto, sin guardarlo.</summary>
    private async Task PreviewAsync()
    {
        if (_template is null || Layout() is not { } layout) return;
        await Dialogs.ShowAsync<RunReportDialog>(_name, new DialogParameters<RunReportDialog>
        {
            { x => x.TemplateId, _template.Id }, { x => x.SourceKey, _template.SourceKey }, { x => x.Layout, layout }, { x => x.Name, _name },
            { x => x.UsesDateRange, Source?.UsesDateRange ?? true }, { x => x.IsDocument, Source?.IsDocument ?? false },
            { x => x.IsRoll, layout.PageSize is ReportPageSize.Roll80 or ReportPageSize.Roll58 },
        }, new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true });
    }

    private async Task SaveAsync()
    {
        if (_template is null || Layout() is not { } layout) return;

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
