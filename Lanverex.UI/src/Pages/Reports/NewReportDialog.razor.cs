using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// Un diseño nuevo: de qué fuente sale, el papel y las columnas con que
/// arranca. Cierra con el diseño creado, que luego se abre en el diseñador.
/// </summary>
public partial class NewReportDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public IReadOnlyList<ReportSourceDto>? Sources { get; set; }

    [Inject] private IReportDesignerClient Reports { get; set; } = null!;

    private string _name = string.Empty;
    private string? _description, _sourceKey, _group;
    private ReportPageSize _pageSize = ReportPageSize.Letter;
    private bool _landscape;
    private IReadOnlyCollection<string> _columns = [];
    private bool _busy;
    private string? _error;

    private ReportSourceDto? Source => Sources?.FirstOrDefault(s => s.Key == _sourceKey);

    /// <summary>Otra fuente trae su papel de siempre y deja las columnas en blanco.</summary>
    private void SourceChanged(string key)
    {
        _sourceKey = key;
        _columns = [];
        _group = null;
        if (Source is { } s) _pageSize = s.DefaultPage;
    }

    private async Task CreateAsync()
    {
        if (Source is null) { _error = "Elija qué muestra el diseño."; return; }
        _busy = true;
        _error = null;
        try
        {
            var created = await Reports.CreateReportTemplateAsync(new CreateReportTemplateRequest(
                _name, _description, Source.Key, _pageSize, _landscape, _columns.ToList(), _group));
            MudDialog.Close(DialogResult.Ok(created));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
