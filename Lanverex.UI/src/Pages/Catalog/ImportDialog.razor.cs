using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Catalog;

/// <summary>
/// Importa el catálogo de productos, o los clientes, desde un archivo CSV o Excel
/// y muestra lo creado, lo actualizado y las filas con error. Cierra aceptado si
/// algo se importó, para que quien la abrió recargue.
/// </summary>
public partial class ImportDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>Importa clientes en vez de productos.</summary>
    [Parameter] public bool ForCustomers { get; set; }

    [Inject] private ICatalogClient Catalog { get; set; } = null!;
    [Inject] private ICustomerClient Customers { get; set; } = null!;
    [Inject] private ICatalogMasterClient Master { get; set; } = null!;
    [Inject] private BrowserFiles Files { get; set; } = null!;

    private ImportResultDto? _result;
    private bool _busy;
    private string? _error;

    private async Task ImportAsync(IBrowserFile? file)
    {
        if (file is null) return;
        _busy = true;
        _error = null;
        try
        {
            await using var stream = file.OpenReadStream(10485760L);
            _result = ForCustomers
                ? await Customers.ImportCustomersAsync(stream, file.Name)
                : await Catalog.ImportProductsAsync(stream, file.Name);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>La plantilla en Excel, con una columna de existencias por bodega en la de productos.</summary>
    private async Task TemplateAsync()
    {
        _error = null;
        try
        {
            await Files.DownloadAsync(await Master.GetImportTemplateAsync(ForCustomers),
                ForCustomers ? "plantilla-clientes.xlsx" : "plantilla-productos.xlsx",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private void Close()
    {
        if (_result is { Created: > 0 } or { Updated: > 0 }) MudDialog.Close(DialogResult.Ok(_result));
        else MudDialog.Cancel();
    }
}
