using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// La factura de un proveedor: proveedor, factura, bodega, cómo se pagó, la
/// orden de compra que recibe, las retenciones y las líneas con su cantidad,
/// costo e IVA (y el lote, su vencimiento o las series de lo que los controla).
/// Registrarla entra la mercancía y deja la compra numerada.
/// </summary>
[RequirePermission("purchases.receive")]
[Route("/compras/entradas/nueva")]
public partial class PurchaseSheet
{
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private IDesignedDocumentsClient Designs { get; set; } = default!;
    [Inject] private ITaxSettingsClient Taxes { get; set; } = default!;
    [Inject] private ICatalogClient Catalog { get; set; } = default!;

    private PurchaseSheetModel _m = new();
    private IReadOnlyList<WarehouseDto> _warehouses = [];
    private IReadOnlyList<RetentionDto> _retentions = [];
    private IReadOnlyList<PurchaseOrderDto> _orders = [];
    private SupplierDto? _supplier;
    /// <summary>Made once per sheet, so a retry after an error carries the same key.</summary>
    private Guid _operationKey = Guid.NewGuid();
    private bool _busy;
    private string? _error;

    private bool CanSave => _m.SupplierId is not null && _m.WarehouseId is not null && _m.Lines.Count > 0
                            && _m.Lines.All(l => l.Quantity > 0);

    private static decimal LineTotal(PurchaseSheetLine l) => l.Quantity * l.UnitCost * (1 + l.TaxPercent / 100m);

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _warehouses = await Stores.GetMyWarehousesAsync();
            _m.WarehouseId = _warehouses.FirstOrDefault(w => w.IsDefault)?.Id ?? _warehouses.FirstOrDefault()?.Id;
            _retentions = (await Taxes.GetRetentionsAsync()).Where(r => r.IsActive).ToList();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task<IEnumerable<SupplierDto>> SearchSuppliersAsync(string? text, CancellationToken ct) =>
        (await Inventory.GetSuppliersAsync(string.IsNullOrWhiteSpace(text) ? null : text, ct)).Where(s => s.IsActive);

    private async Task SupplierChanged(SupplierDto? s)
    {
        _supplier = s;
        _m.SupplierId = s?.Id;
        _m.SupplierName = s?.Name;
        _m.SupplierTaxId = s?.TaxId;
        _m.SupplierCreditDays = s?.CreditDays ?? 0;
        _m.DueOn = s is { CreditDays: > 0 } ? DateTime.Today.AddDays(s.CreditDays) : null;
        _m.OrderId = null;
        try { _orders = s is null ? [] : (await Inventory.GetPurchaseOrdersAsync(true)).Where(o => o.SupplierId == s.Id).ToList(); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>Recibir contra una orden: sus líneas pendientes, con lo que falta por llegar y su costo.</summary>
    private async Task OrderChanged(Guid? id)
    {
        _m.OrderId = id;
        if (_orders.FirstOrDefault(o => o.Id == id) is not { } order) return;
        _m.WarehouseId = order.WarehouseId;
        _m.Lines.Clear();
        try
        {
            foreach (var ol in order.Lines.Where(l => l.Quantity > l.Received))
            {
                var p = await Catalog.GetProductAsync(ol.ProductId);
                _m.Lines.Add(new PurchaseSheetLine
                {
                    ProductId = p.Id, Code = p.Code, Name = p.Name, Unit = p.Unit, TracksLots = p.TracksLots, TracksSerials = p.TracksSerials,
                    Quantity = ol.Quantity - ol.Received, UnitCost = ol.UnitCost, TaxPercent = p.TaxPercent, ProductTaxPercent = p.TaxPercent,
                });
            }
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>Un producto que ya está suma uno; uno nuevo trae su IVA y su último costo.</summary>
    private async Task AddAsync(PosProductDto? p)
    {
        // El buscador avisa con null cuando se limpia tras elegir.
        if (p is null) return;
        if (_m.Lines.FirstOrDefault(l => l.ProductId == p.Id) is { } same) { same.Quantity += 1; return; }
        var line = new PurchaseSheetLine { ProductId = p.Id, Code = p.Code, Name = p.Name, Unit = p.Unit, Quantity = 1,
                                           TracksLots = p.TracksLots, TracksSerials = p.TracksSerials };
        try
        {
            var info = await Inventory.GetPurchaseProductInfoAsync(p.Id, _m.WarehouseId);
            line.TaxPercent = line.ProductTaxPercent = info.TaxPercent;
            line.UnitCost = info.LastCost ?? info.AverageCost;
            line.Stock = info.Stock;
        }
        catch (ApiException ex) { _error = ex.Message; }
        _m.Lines.Add(line);
    }

    /// <summary>Las series o IMEI que llegan; la cantidad de la línea es la que quede en el diálogo.</summary>
    private async Task SerialsAsync(PurchaseSheetLine line)
    {
        var dialog = await Dialogs.ShowAsync<SerialEntryDialog>("Series o IMEI", new DialogParameters<SerialEntryDialog>
        {
            { x => x.ProductName, line.Name }, { x => x.Quantity, (int)line.Quantity }, { x => x.Initial, line.SerialList() },
        }, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true, BackdropClick = false });
        if ((await dialog.Result)?.Data is not SerialEntryResult entered) return;
        line.Quantity = entered.Quantity;
        line.Serials = string.Join('\n', entered.Serials);
    }

    /// <summary>Una retención configurada (su id) o una digitada a mano, sobre la base y el IVA de la factura.</summary>
    private async Task RetentionAsync()
    {
        var dialog = await Dialogs.ShowAsync<ManualRetentionDialog>("Retención", new DialogParameters<ManualRetentionDialog>
        {
            { x => x.Configured, _retentions },
            { x => x.PurchaseBase, _m.Lines.Sum(l => l.Quantity * l.UnitCost) },
            { x => x.PurchaseVat, _m.Lines.Sum(l => l.Quantity * l.UnitCost * l.TaxPercent / 100m) },
        });
        var data = (await dialog.Result)?.Data;
        if (data is Guid id && !_m.RetentionIds.Contains(id)) _m.RetentionIds.Add(id);
        if (data is PurchaseSheetRetention manual) _m.ManualRetentions.Add(manual);
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            var purchase = await Inventory.RegisterPurchase3Async(new PurchaseRequest3(
                _m.SupplierId, _m.SupplierName, _m.SupplierTaxId, _m.Invoice, _m.Notes, _m.WarehouseId, _m.OrderId,
                _m.Lines.Select(l => new PurchaseLineInput3(l.ProductId, l.Quantity, l.UnitCost, l.Lot,
                    l.Expires is { } e ? DateOnly.FromDateTime(e) : null, l.TracksSerials ? l.SerialList() : null, TaxPercent: l.TaxPercent)).ToList(),
                RetentionIds: _m.RetentionIds,
                ManualRetentions: _m.ManualRetentions.Select(r => new ManualRetentionInput(r.Kind, r.Name, r.RatePercent, r.Base)).ToList(),
                OnCredit: _m.OnCredit, DueOn: _m.OnCredit && _m.DueOn is { } due ? DateOnly.FromDateTime(due) : null,
                InvoiceDate: _m.InvoiceDate is { } d ? DateOnly.FromDateTime(d) : null,
                OperationKey: _operationKey, PaidWith: _m.OnCredit ? null : _m.PaidWith));
            Snackbar.Add($"Compra {purchase.Number} registrada.", Severity.Success);
            _m = new PurchaseSheetModel { WarehouseId = _m.WarehouseId };
            _supplier = null;
            _orders = [];
            _operationKey = Guid.NewGuid();
            await DocumentPreview.PurchaseAsync(Dialogs, Designs, purchase);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
