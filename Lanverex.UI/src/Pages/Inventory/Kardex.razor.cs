/*
 * Loads and shows a product's stock movement history for a date range, optionally limited to one
 * warehouse. Initialization stops early without the view permission. Otherwise it starts the
 * warehouse fetch and, when the query string carries a product id, the product fetch, then keeps
 * only active warehouses sorted by name. A product, whether from the query or the picker, goes
 * through SelectAsync, which stores it and calls LoadAsync to query the kardex with the current
 * product, warehouse and range. API errors appear as snackbar messages.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// Kardex de inventario: historial de movimientos de un producto, en todas las
/// bodegas o filtrado por una.
/// </summary>
[RequirePermission("inventory.view")]
public partial class Kardex
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private ICatalogClient Catalog { get; set; } = default!;
    [Inject] private IInventoryClient Inventory { get; set; } = default!;

    /// <summary>Product preselected from the query string instead of the picker.</summary>
    [SupplyParameterFromQuery(Name = "producto")]
    public Guid? ProductId { get; set; }

    private PosProductDto? _product;
    private KardexDto? _kardex;
    /// <summary>
    /// Defaults to the three months back to today, both ends at midnight.
    /// </summary>
    private DateRange _range = new(DateTime.Today.AddMonths(-3), DateTime.Today);
    /// <summary>
    /// Null leaves the kardex query unfiltered by warehouse.
    /// </summary>
    private Guid? _warehouse;
    private IReadOnlyList<WarehouseDto> _warehouses = [];
    private bool _loading;

    /// <summary>
    /// Null kardex makes the lifted comparison false; 300 entries gives false, 301 gives true.
    /// </summary>
    private bool ManyRows => _kardex?.Entries.Count > 300;

    protected override async Task OnInitializedAsync()
    {
        if (!Session.Has("inventory.view")) return;
        // Both requests start before either is awaited, so they run concurrently.
        var warehouses = Stores.GetMyWarehousesAsync();
        var product = ProductId is { } pid ? Catalog.GetProductAsync(pid) : null;
        try
        {
            var all = await warehouses;
            _warehouses = [.. all.Where(w => w.IsActive).OrderBy(w => w.Name)];
        }
        catch (ApiException)
        {
            // A failed warehouse fetch leaves an empty list and lets the product load still go
            // ahead.
            _warehouses = [];
        }
        if (product is not null)
        {
            try
            {
                // The catalog returns ProductDto; it is mapped to the shape the picker hands over.
                var p = await product;
                // Fields the catalog product lacks are filled with Standard type and false or null
                // values.
                await SelectAsync(new PosProductDto(p.Id, p.Code, p.Name, p.Price, p.Unit, p.SellBy,
                    p.Stock, p.TrackStock, p.CategoryName, ProductType.Standard, false, null, false, false, false, null, false));
            }
            catch (ApiException e) { Snackbar.Add(e.Message, Severity.Error); }
        }
    }

    private async Task SelectAsync(PosProductDto p)
    {
        _product = p;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Cleared first so an old result never stays on screen when no product is chosen or the
        // request fails.
        _kardex = null;
        if (_product is null) return;
        _loading = true;
        try
        {
            // Range ends lose their time part; an open end is sent as null.
            _kardex = await Inventory.GetKardexPeriodAsync(
                _product.Id,
                _warehouse,
                _range.Start is { } a ? DateOnly.FromDateTime(a) : null,
                _range.End is { } b ? DateOnly.FromDateTime(b) : null);
        }
        catch (ApiException e) { Snackbar.Add(e.Message, Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>Traduce el tipo de movimiento al español.</summary>
    public static string KindLabel(StockMovementKind k) => k switch
    {
        StockMovementKind.Initial => "Inventario inicial",
        StockMovementKind.Purchase => "Compra",
        StockMovementKind.Sale => "Venta",
        StockMovementKind.SaleReturn => "Devolución",
        StockMovementKind.AdjustmentIn => "Ajuste (entra)",
        StockMovementKind.AdjustmentOut => "Ajuste (sale)",
        StockMovementKind.TransferOut => "Traslado (sale)",
        StockMovementKind.TransferIn => "Traslado (entra)",
        StockMovementKind.LayawayReserve => "Apartado",
        StockMovementKind.LayawayRelease => "Apartado anulado",
        StockMovementKind.PhysicalCount => "Conteo físico",
        StockMovementKind.VoucherIn => "Ingreso",
        StockMovementKind.VoucherOut => "Egreso",
        StockMovementKind.PurchaseReturn => "Devolución a proveedor",
        StockMovementKind.PurchaseCorrection => "Corrección de compra",
        StockMovementKind.Void => "Anulación",
        _ => "Movimiento",
    };
}
