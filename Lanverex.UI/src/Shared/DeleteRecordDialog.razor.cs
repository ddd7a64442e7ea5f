using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Confirmación para eliminar un registro de un maestro. Muestra además la
/// lista de bloqueos cuando la API no permite borrar.
/// </summary>
public partial class DeleteRecordDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public MasterKind Kind { get; set; }
    [Parameter] public Guid Id { get; set; }

    private DeletionCheckDto? _check;
    /// <summary>
    /// Stays null until the user picks a target. It is sent to the API only while MovesProducts
    /// holds, so a leftover choice never reaches another kind of deletion.
    /// </summary>
    private Guid? _moveTo;
    private string? _error;
    private bool _busy;
    /// <summary>
    /// Filled only for a category or brand that has products. It is the list of move targets and
    /// never includes the record being deleted or inactive records.
    /// </summary>
    private IReadOnlyList<(Guid Id, string Name)> _targets = [];
    [Inject] private ICatalogMasterClient Master { get; set; } = null!;
    [Inject] private ICatalogClient Catalog { get; set; } = null!;
    [Inject] private IDeletionClient Deletion { get; set; } = null!;

    /// <summary>
    /// ¿Se pueden pasar los productos a otra categoría o marca en vez de
    /// bloquear el borrado? Solo cuando los productos son el único bloqueo.
    /// </summary>
    private bool MovesProducts =>
        _check is { ProductCount: > 0 }
        && Kind is MasterKind.Category or MasterKind.Brand
        && _check.Blockers.All(b => b.Contains("producto(s)"));

    /// <summary>Deletion is possible, or the products have somewhere to go.</summary>
    private bool CanConfirm => _check is not null && (MovesProducts ? _moveTo is not null : _check.CanDelete);

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The check runs first because its product count decides whether move targets are
            // loaded at all.
            _check = await Deletion.CheckDeletionAsync(Kind, Id);
            if (Kind == MasterKind.Category && _check.ProductCount > 0)
            {
                var categories = await Catalog.GetCategoriesAsync();
                _targets = categories
                    .Where(c => c.Id != Id && c.IsActive)
                    .Select(c => (c.Id, c.Name))
                    .ToList();
            }
            else if (Kind == MasterKind.Brand && _check.ProductCount > 0)
            {
                var brands = await Master.GetBrandsAsync();
                _targets = brands
                    .Where(b => b.Id != Id && b.IsActive)
                    .Select(b => (b.Id, b.Name))
                    .ToList();
            }
        }
        catch (ApiException ex)
        {
            // _check stays null here, so the dialog keeps the progress bar and shows only the
            // error.
            _error = ex.Message;
        }
    }

    private async Task DeleteAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // On success the dialog closes with the API result. On an ApiException it stays open
            // and shows the message.
            var result = await Deletion.DeleteMasterAsync(Kind, Id, MovesProducts ? _moveTo : null);
            MudDialog.Close(DialogResult.Ok(result));
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // Reset in finally so the Eliminar button is enabled again after a failed attempt.
            _busy = false;
        }
    }

    /// <summary>
    /// En qué se convierten los registros que apuntan a este maestro cuando
    /// se borra.
    /// </summary>
    private string? Note()
    {
        // No note when nothing points to this record (a null check or zero products).
        if (_check is not { ProductCount: > 0 } check)
        {
            return null;
        }

        return Kind switch
        {
            MasterKind.ModifierGroup =>
                "Se deja de preguntar en " +
                (check.ProductCount == 1 ? "el plato que lo usa" : $"los {check.ProductCount} platos que lo usan") + ".",
            MasterKind.DiningZone =>
                $"También se eliminan sus {check.ProductCount} mesa(s).",
            MasterKind.KitchenStation =>
                $"{check.ProductCount} categoría(s) o plato(s) que iban a ella quedan sin estación.",
            MasterKind.PriceList =>
                $"{check.ProductCount} cliente(s) que la tenían vuelven al precio normal.",
            MasterKind.Supplier =>
                $"Se quita de {check.ProductCount} proveedor(es) que la tenían.",
            _ => null
        };
    }

    /// <summary>Primera letra en mayúscula, lo demás intacto. Los bloqueos los
    /// arma el backend en minúscula porque prosiguen a "no se puede eliminar...".</summary>
    private static string Capital(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
