using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// Producción — congela los insumos de la receta EN EL MOMENTO, con el costo de aquí y ahora (lo
/// que cuesta preparar será el de entonces, puede que mañana sea otro). El resumen sale del mismo motor
/// que la guarda; si algo no alcanza, se avisa y se deja producir igual.
/// </summary>
public partial class ProduceDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IProductionClient Production { get; set; } = null!;

    [Parameter] public IReadOnlyList<ProducibleDto> Producibles { get; set; } = [];

    private Guid? _productId;
    private decimal _batches = 1m;
    private string? _notes;
    private string? _error;
    private ProductionPreviewDto? _preview;
    private bool _busy;

    private async Task ProductChangedAsync(Guid? id)
    {
        _productId = id;
        await PreviewAsync();
    }

    private async Task BatchesChangedAsync(decimal batches)
    {
        _batches = batches;
        await PreviewAsync();
    }

    private async Task PreviewAsync()
    {
        _error = null;
        // Cleared first so a skipped or failed preview leaves it null, which keeps the Producir
        // button disabled until a preview succeeds.
        _preview = null;

        // With no product, or zero or negative batches, no request is made.
        if (_productId is not { } id || _batches <= 0) return;

        try
        {
            _preview = await Production.PreviewProductionAsync(new ProduceRequest(id, _batches));
        }
        catch (ApiException exception)
        {
            _error = exception.Message;
        }
    }

    private async Task ProduceAsync()
    {
        if (_productId is not { } id) return;

        _busy = true;
        _error = null;
        try
        {
            // The note is sent only with the real production; the preview request never carries
            // it.
            ProductionDto done = await Production.ProduceAsync(new ProduceRequest(id, _batches, Notes: _notes));
            MudDialog.Close(DialogResult.Ok(done));
        }
        catch (ApiException exception)
        {
            _error = exception.Message;
        }
        finally
        {
            // Reset in finally so the button comes back even when the call throws something other
            // than ApiException.
            _busy = false;
        }
    }
}
