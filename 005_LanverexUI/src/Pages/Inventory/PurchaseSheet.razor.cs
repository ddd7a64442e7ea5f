using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// La factura de un proveedor en su forma más simple: proveedor, factura,
/// bodega, cómo se pagó y las líneas con su cantidad, costo e IVA. Registrarla
/// entra la mercancía y deja la compra numerada.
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

    private PurchaseSheetModel _m = new();
    private IReadOnlyList<WarehouseDto> _warehouses = [];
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
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task<IEnumerable<SupplierDto>> SearchSuppliersAsync(string? text, CancellationToken ct) =>
        (await Inventory.GetSuppliersAsync(string.IsNullOrWhiteSpace(text) ? null : text, ct)).Where(s => s.IsActive);

    private void SupplierChanged(SupplierDto? s)
    {
        _supplier = s;
        _m.SupplierId = s?.Id;
        _m.SupplierName = s?.Name;
        _m.SupplierTaxId = s?.TaxId;
        _m.SupplierCreditDays = s?.CreditDays ?? 0;
        _m.DueOn = s is { CreditDays: > 0 } ? DateTime.Today.AddDays(s.CreditDays) : null;
    }

    /// <summary>Un producto que ya está suma uno; uno nuevo trae su IVA y su último costo.</summary>
    private async Task AddAsync(PosProductDto p)
    {
        if (_m.Lines.FirstOrDefault(l => l.ProductId == p.Id) is { } same) { same.Quantity += 1; return; }
        var line = new PurchaseSheetLine { ProductId = p.Id, Code = p.Code, Name = p.Name, Unit = p.Unit, Quantity = 1 };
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

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            var purchase = await Inventory.RegisterPurchase3Async(new PurchaseRequest3(
                _m.SupplierId, _m.SupplierName, _m.SupplierTaxId, _m.Invoice, _m.Notes, _m.WarehouseId, null,
                _m.Lines.Select(l => new PurchaseLineInput3(l.ProductId, l.Quantity, l.UnitCost, TaxPercent: l.TaxPercent)).ToList(),
                OnCredit: _m.OnCredit, DueOn: _m.OnCredit && _m.DueOn is { } due ? DateOnly.FromDateTime(due) : null,
                InvoiceDate: _m.InvoiceDate is { } d ? DateOnly.FromDateTime(d) : null,
                OperationKey: _operationKey, PaidWith: _m.OnCredit ? null : _m.PaidWith));
            Snackbar.Add($"Compra {purchase.Number} registrada.", Severity.Success);
            _m = new PurchaseSheetModel { WarehouseId = _m.WarehouseId };
            _supplier = null;
            _operationKey = Guid.NewGuid();
            await DocumentPreview.PurchaseAsync(Dialogs, Designs, purchase);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
