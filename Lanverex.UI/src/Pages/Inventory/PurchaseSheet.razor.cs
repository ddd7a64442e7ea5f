using System.Text.Json;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// La factura de un proveedor: proveedor, factura, bodega, la orden de compra que recibe, las
/// líneas con su cantidad (en su presentación), costo, descuento, IVA e impuestos adicionales (y el
/// lote, su vencimiento o las series de lo que los controla) y los precios de venta nuevos; los
/// recargos, descuentos y retenciones de la factura y cómo se pagó. Se guarda en espera como las
/// demás hojas. Registrarla entra la mercancía y deja la compra numerada. Con <c>?corregir=</c> es la
/// corrección de una compra registrada: la hoja llena con ella, que la reemplaza con su motivo.
/// </summary>
[RequirePermission("purchases.receive")]
[Route("/compras/entradas/nueva")]
public partial class PurchaseSheet : IDisposable
{
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private IDesignedDocumentsClient Designs { get; set; } = default!;
    [Inject] private ITaxSettingsClient Taxes { get; set; } = default!;
    [Inject] private ICatalogClient Catalog { get; set; } = default!;
    [Inject] private IHeldDocumentClient Held { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IPurchaseCorrectionClient Corrections { get; set; } = default!;
    [Inject] private SupervisorPrompt Supervisor { get; set; } = default!;

    /// <summary>La compra en espera de la que se levanta esta hoja.</summary>
    [SupplyParameterFromQuery(Name = "espera")]
    public Guid? HeldFromQuery { get; set; }

    /// <summary>La compra registrada que esta hoja corrige.</summary>
    [SupplyParameterFromQuery(Name = "corregir")]
    public Guid? CorrectFromQuery { get; set; }

    private const string ListUrl = "compras/entradas";
    /// <summary>The same web options write and read the held payload.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private PurchaseSheetModel _m = new();
    private IReadOnlyList<WarehouseDto> _warehouses = [];
    private IReadOnlyList<RetentionDto> _retentions = [];
    private IReadOnlyList<PurchaseOrderDto> _orders = [];
    private SupplierDto? _supplier;
    private Guid? _heldId;
    private PurchaseCorrectionSourceDto? _correcting;
    private SheetDraft _draft = null!;
    private SheetDraftGuard _guard = null!;
    /// <summary>Made once per sheet, so a retry after an error carries the same key.</summary>
    private Guid _operationKey = Guid.NewGuid();
    private bool _busy;
    private string? _error;

    private bool CanSave => _m.SupplierId is not null && _m.WarehouseId is not null && _m.Lines.Count > 0
                            && _m.Lines.All(l => l.Quantity > 0) && _correcting?.Blocker is null;

    /// <summary>
    /// The totals as the server counts them (<see cref="PurchaseMath.Compute"/>): line and invoice
    /// discounts, charges, additional taxes and retentions. A POS ticket takes its VAT as cost.
    /// </summary>
    private PurchaseTotals Totals => PurchaseMath.Compute(_m.MathLines, _m.DiscountTotal(AfterLineDiscounts), _m.MathCharges,
        [.. _m.RetentionIds.Select(id => _retentions.FirstOrDefault(r => r.Id == id) is { } r
                ? new PurchaseMathRetention(r.Kind, r.RatePercent, r.MinBase) : new PurchaseMathRetention(RetentionType.Source, 0m, 0m)),
         .. _m.ManualRetentions.Select(m => new PurchaseMathRetention(m.Kind, m.RatePercent, 0m, m.Base))],
        _m.VatAsCost || _m.PosTicket, _m.CostsIncludeVat);

    /// <summary>What the invoice discounts apply to: the lines less their own discounts, as typed.</summary>
    private decimal AfterLineDiscounts =>
        PurchaseMath.Compute(_m.MathLines, 0m, null, null, vatAsCost: false).Lines.Sum(l => l.Gross - l.LineDiscount);

    private static string Percent(decimal? value) => value is { } v ? $"{PosState.Qty(Math.Round(v, 1))} %" : "—";

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _warehouses = await Stores.GetMyWarehousesAsync();
            _m.WarehouseId = _warehouses.FirstOrDefault(w => w.IsDefault)?.Id ?? _warehouses.FirstOrDefault()?.Id;
            _retentions = (await Taxes.GetRetentionsAsync()).Where(r => r.IsActive).ToList();
            if (CorrectFromQuery is { } purchaseId) await LoadCorrectionAsync(purchaseId);
            else if (HeldFromQuery is { } held) await ResumeAsync(held);
        }
        catch (ApiException ex) { _error = ex.Message; }
        // A correction is never held.
        if (CorrectFromQuery is not null) return;

        // Built after ResumeAsync, so the draft goes on updating the held purchase it came from.
        _draft = new SheetDraft(Held, HeldDocumentKind.Purchase, Snapshot);
        _draft.Created += id => _heldId = id;
        _draft.Start(_heldId, Snapshot()?.Payload);
    }

    public void Dispose() => _draft?.Dispose();

    /// <summary>A sheet without lines holds nothing.</summary>
    private SheetDraft.Snapshot? Snapshot() => _m.Lines.Count == 0 ? null : new SheetDraft.Snapshot(
        "Compra · " + (_m.SupplierName ?? "sin proveedor") + (string.IsNullOrWhiteSpace(_m.Invoice) ? "" : " · " + _m.Invoice),
        $"{_m.Lines.Count} productos", Totals.Total, _m.Lines.Count, JsonSerializer.Serialize(_m, Json));

    /// <summary>Levanta una compra en espera: la hoja tal como quedó, con su proveedor y sus órdenes.</summary>
    private async Task ResumeAsync(Guid id)
    {
        var doc = await Held.GetHeldDocumentAsync(id);
        _m = JsonSerializer.Deserialize<PurchaseSheetModel>(doc.Payload ?? "{}", Json) ?? _m;
        // A sheet held with the single discount of before carries it over to the list.
        _m.Upgrade();
        _heldId = doc.Id;
        if (_m.SupplierId is not { } supplierId) return;
        _supplier = (await Inventory.GetSuppliersAsync(_m.SupplierName)).FirstOrDefault(s => s.Id == supplierId);
        await LoadOrdersAsync(supplierId);
    }

    /// <summary>
    /// La compra registrada tal como quedó: proveedor, factura, cada línea en su presentación (cantidad,
    /// costo, descuento, IVA, impuestos por unidad, lote o series), recargos, retenciones y pagos; lo
    /// que la bloquea (anulada, con devoluciones) queda a la vista.
    /// </summary>
    private async Task LoadCorrectionAsync(Guid purchaseId)
    {
        var source = _correcting = await Corrections.GetPurchaseCorrectionSourceAsync(purchaseId);
        var r = source.Request;
        _error = source.Blocker;
        _m = new PurchaseSheetModel
        {
            SupplierId = r.SupplierId, SupplierName = r.SupplierName, SupplierTaxId = r.SupplierTaxId, Invoice = r.InvoiceReference,
            Notes = r.Notes, WarehouseId = r.WarehouseId, OrderId = r.PurchaseOrderId, ControlNumber = r.ControlNumber,
            InvoiceDate = r.InvoiceDate?.ToDateTime(TimeOnly.MinValue), DueOn = r.DueOn?.ToDateTime(TimeOnly.MinValue),
            OnCredit = r.OnCredit, PaidWith = r.PaidWith ?? PayMethod.Cash, VatAsCost = r.VatAsCost, PosTicket = r.PosTicket,
            CostsIncludeVat = r.CostsIncludeVat, RetentionIds = [.. r.RetentionIds ?? []],
            ManualRetentions = [.. (r.ManualRetentions ?? []).Select(x => new PurchaseSheetRetention { Kind = x.Kind, Name = x.Name, RatePercent = x.RatePercent, Base = x.Base })],
            Charges = [.. (r.Charges ?? []).Select(c => new PurchaseSheetCharge { Description = c.Description, Amount = c.Amount, TaxPercent = c.TaxPercent, AddToCost = c.AddToCost })],
            Discounts = r.TotalDiscount > 0 ? [new() { Value = r.TotalDiscount, IsPercent = false }] : [],
            Payments = [.. (r.Payments ?? []).Select(x => new PurchaseSheetPayment { Kind = PurchaseSheetPayment.KindOf(x.Method), Amount = x.Amount })],
        };
        // What the correction changes in the total goes to the credit or, paid in full, to the last payment.
        if (r.OnCredit) _m.Payments.Add(new() { Kind = PurchasePayKind.Credit, Rest = true });
        else if (_m.Payments.Count > 0) _m.Payments[^1].Rest = true;
        for (var i = 0; i < r.Lines.Count; i++)
        {
            var (l, p) = (r.Lines[i], source.Lines[i]);
            var line = new PurchaseSheetLine { ProductId = p.ProductId, Code = p.Code, Name = p.Name, Unit = p.Unit, TracksLots = p.TracksLots,
                                               TracksSerials = p.TracksSerials, Presentations = p.TracksSerials ? [] : PurchaseSheetPresentation.From(p.Presentations) };
            await LoadInfoAsync(line, takeCost: false);
            // The source line is already in its presentation: its quantity, cost and per-unit taxes as registered.
            var shown = line.Presentations.FirstOrDefault(x => x.Id == l.PresentationId);
            (line.PresentationId, line.PresentationName, line.Factor) = (shown?.Id, shown?.Name, shown?.Factor ?? 1m);
            (line.Quantity, line.UnitCost, line.DiscountPercent, line.TaxPercent) = (l.Quantity, l.UnitCost, l.DiscountPercent, l.TaxPercent ?? line.TaxPercent);
            (line.Lot, line.Expires, line.Serials) = (l.LotNumber, l.ExpiresOn?.ToDateTime(TimeOnly.MinValue), l.Serials is null ? null : string.Join('\n', l.Serials));
            (line.HasLiquorTax, line.LiquorTaxPerUnit) = (line.HasLiquorTax || l.LiquorTaxPerUnit > 0, l.LiquorTaxPerUnit);
            (line.HasSugaryDrinkTax, line.SugaryDrinkTaxPerUnit) = (line.HasSugaryDrinkTax || l.SugaryDrinkTaxPerUnit > 0, l.SugaryDrinkTaxPerUnit);
            (line.HasUltraProcessedTax, line.UltraProcessedTaxPercent) = (line.HasUltraProcessedTax || l.UltraProcessedTaxPercent > 0, l.UltraProcessedTaxPercent);
            _m.Lines.Add(line);
        }
        if (r.SupplierId is { } supplierId)
            _supplier = (await Inventory.GetSuppliersAsync(r.SupplierName)).FirstOrDefault(x => x.Id == supplierId);
    }

    private async Task<IEnumerable<SupplierDto>> SearchSuppliersAsync(string? text, CancellationToken ct) =>
        (await Inventory.GetSuppliersAsync(string.IsNullOrWhiteSpace(text) ? null : text, ct)).Where(s => s.IsActive);

    /// <summary>El proveedor trae sus días de crédito (el vencimiento), sus órdenes abiertas y sus retenciones.</summary>
    private async Task SupplierChanged(SupplierDto? s)
    {
        _supplier = s;
        _m.SupplierId = s?.Id;
        _m.SupplierName = s?.Name;
        _m.SupplierTaxId = s?.TaxId;
        _m.SupplierCreditDays = s?.CreditDays ?? 0;
        _m.DueOn = _m.SupplierCreditDays > 0 ? DateTime.Today.AddDays(_m.SupplierCreditDays) : null;
        _m.RetentionIds = [.. (s?.RetentionIds ?? []).Where(id => _retentions.Any(r => r.Id == id))];
        _m.OrderId = null;
        _orders = [];
        if (s is not null) await LoadOrdersAsync(s.Id);
    }

    private async Task LoadOrdersAsync(Guid supplierId)
    {
        try { _orders = (await Inventory.GetPurchaseOrdersAsync(true)).Where(o => o.SupplierId == supplierId).ToList(); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>Recibir contra una orden: sus líneas pendientes, con lo que falta por llegar y su costo, en su presentación.</summary>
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
                // The order keeps quantity and cost per piece; the line starts there and takes the order's presentation.
                var line = new PurchaseSheetLine
                {
                    ProductId = p.Id, Code = p.Code, Name = p.Name, Unit = p.Unit, TracksLots = p.TracksLots, TracksSerials = p.TracksSerials,
                    Quantity = ol.Quantity - ol.Received, UnitCost = ol.UnitCost,
                    Presentations = p.TracksSerials ? [] : PurchaseSheetPresentation.From((p.Presentations ?? [])
                        .Where(x => x.Id is not null).Select(x => new PosPresentationDto(x.Id!.Value, x.Name, x.Factor, x.Price, x.Barcode, x.Purchase))),
                };
                await LoadInfoAsync(line, takeCost: false);
                line.UsePresentation(line.Presentations.FirstOrDefault(x => x.Id == ol.PresentationId));
                _m.Lines.Add(line);
            }
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Lo que el servidor sabe del producto para la compra: IVA, existencia, costos, impuestos
    /// adicionales (por unidad base) y sus precios de venta. The line is still in its base unit.
    /// </summary>
    private async Task LoadInfoAsync(PurchaseSheetLine line, bool takeCost)
    {
        try
        {
            var info = await Inventory.GetPurchaseProductInfoAsync(line.ProductId, _m.WarehouseId);
            line.TaxPercent = line.ProductTaxPercent = info.TaxPercent;
            line.Stock = info.Stock;
            line.AverageCost = info.AverageCost;
            line.LastCost = info.LastCost;
            if (takeCost) line.UnitCost = info.LastCost ?? info.AverageCost;
            var x = info.AdditionalTaxes;
            (line.HasLiquorTax, line.LiquorTaxPerUnit) = (x?.Liquor ?? false, x?.LiquorPerUnit ?? 0m);
            (line.HasSugaryDrinkTax, line.SugaryDrinkTaxPerUnit) = (x?.SugaryDrink ?? false, x?.SugaryDrinkPerUnit ?? 0m);
            (line.HasUltraProcessedTax, line.UltraProcessedTaxPercent) = (x?.UltraProcessed ?? false, x?.UltraProcessedPercent ?? 0m);
            line.Prices = [.. info.Prices.Select(p => new PurchaseSheetPrice { ListId = p.ListId, ListName = p.ListName, Current = p.Price })];
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>Un producto que ya está suma uno; uno nuevo trae su IVA, su último costo y su presentación de compra.</summary>
    private async Task AddAsync(PosProductDto? p)
    {
        // El buscador avisa con null cuando se limpia tras elegir.
        if (p is null) return;
        if (_m.Lines.FirstOrDefault(l => l.ProductId == p.Id) is { } same) { same.SetQuantity(same.Quantity + 1, _m.CostsIncludeVat); return; }
        var line = new PurchaseSheetLine { ProductId = p.Id, Code = p.Code, Name = p.Name, Unit = p.Unit,
                                           TracksLots = p.TracksLots, TracksSerials = p.TracksSerials,
                                           Presentations = p.TracksSerials ? [] : PurchaseSheetPresentation.From(p.Presentations) };
        await LoadInfoAsync(line, takeCost: true);
        // Before the quantity is set, so the 1 is one box and not a twelfth of one.
        line.UsePresentation(line.Presentations.FirstOrDefault(x => x.Purchase));
        line.Quantity = 1;
        _m.Lines.Add(line);
    }

    /// <summary>Una plantilla con variantes: sus cantidades por variante, como en la orden de compra.</summary>
    private Task AddVariantsAsync(PosProductDto template) => EditVariantsAsync(template.Id, template.Name, template.Unit);

    private async Task EditVariantsAsync(Guid templateId, string name, string unit)
    {
        var chosen = await VariantQuantitiesDialog.ShowAsync(Dialogs, templateId, name, unit,
            _m.Lines.Where(l => l.GroupId == templateId).GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.BaseQuantity)), null, true);
        if (chosen is null) return;
        var keep = chosen.Chosen.Select(c => c.ProductId).ToHashSet();
        _m.Lines.RemoveAll(l => chosen.AllVariants.Contains(l.ProductId) && !keep.Contains(l.ProductId));
        foreach (var cell in chosen.Chosen)
        {
            var line = _m.Lines.FirstOrDefault(l => l.ProductId == cell.ProductId);
            if (line is null)
            {
                line = new PurchaseSheetLine { ProductId = cell.ProductId, Code = cell.Code, Unit = unit,
                    Name = name + " " + string.Join(" / ", new[] { cell.Value1, cell.Value2 }.Where(v => !string.IsNullOrWhiteSpace(v))) };
                await LoadInfoAsync(line, takeCost: chosen.UnitCost is null);
            }
            else _m.Lines.Remove(line);
            line.GroupId = templateId;
            line.GroupName = name;
            // Variant lines go in the base unit, as the dialog counts them.
            line.UsePresentation(null);
            line.SetQuantity(chosen.Quantities[cell.ProductId], _m.CostsIncludeVat);
            if (chosen.UnitCost is { } u) line.SetUnitCost(u);
            // Kept together after the group's last line, where the table draws its header.
            var group = _m.Lines.FindLastIndex(l => l.GroupId == templateId);
            _m.Lines.Insert(group < 0 ? _m.Lines.Count : group + 1, line);
        }
    }

    /// <summary>Las series o IMEI que llegan; la cantidad de la línea es la que quede en el diálogo.</summary>
    private async Task SerialsAsync(PurchaseSheetLine line)
    {
        var dialog = await Dialogs.ShowAsync<SerialEntryDialog>("Series o IMEI", new DialogParameters<SerialEntryDialog>
        {
            { x => x.ProductName, line.Name }, { x => x.Quantity, (int)line.Quantity }, { x => x.Initial, line.SerialList() },
        }, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true, BackdropClick = false });
        if ((await dialog.Result)?.Data is not SerialEntryResult entered) return;
        line.SetQuantity(entered.Quantity, _m.CostsIncludeVat);
        line.Serials = string.Join('\n', entered.Serials);
    }

    /// <summary>Una retención configurada (su id) o una digitada a mano, sobre la base y el IVA de la factura.</summary>
    private async Task RetentionAsync()
    {
        var totals = Totals;
        var dialog = await Dialogs.ShowAsync<ManualRetentionDialog>("Retención", new DialogParameters<ManualRetentionDialog>
        {
            { x => x.Configured, _retentions },
            { x => x.PurchaseBase, totals.Subtotal + totals.Charges },
            { x => x.PurchaseVat, totals.Tax },
        });
        var data = (await dialog.Result)?.Data;
        if (data is Guid id && !_m.RetentionIds.Contains(id)) _m.RetentionIds.Add(id);
        if (data is PurchaseSheetRetention manual) _m.ManualRetentions.Add(manual);
    }

    /// <summary>The payments must cover the net payable exactly; what goes on credit is a payment too.</summary>
    private string? Validate(decimal payable) => _m.Unassigned(payable) switch
    {
        > 0 and var rest => $"Faltan {PosState.Money(rest)} por repartir: súmelos a algún medio o déjelos a crédito.",
        < 0 => $"Los pagos suman {PosState.Money(_m.Payments.Sum(p => _m.AmountOf(p, payable)))} y el neto a pagar es {PosState.Money(payable)}: rebaje alguno.",
        _ => null,
    };

    /// <summary>La compra como la registra el servidor; los precios que cambiaron van con su línea.</summary>
    private FullPurchaseRequest Request(decimal payable) => new(
        _m.SupplierId, _m.SupplierName, _m.SupplierTaxId, _m.Invoice, _m.Notes, _m.WarehouseId, _m.OrderId,
        _m.Lines.Select(l => new FullPurchaseLineInput(l.ProductId, l.Quantity, l.UnitCost, l.Lot,
            l.Expires is { } e ? DateOnly.FromDateTime(e) : null, l.TracksSerials ? l.SerialList() : null,
            l.DiscountPercent, l.TaxPercent,
            [.. l.Prices.Where(p => p.NewPrice is { } n && n != p.Current).Select(p => new PriceUpdateInput(p.ListId, p.NewPrice!.Value))],
            l.HasLiquorTax ? l.LiquorTaxPerUnit : 0m, l.HasSugaryDrinkTax ? l.SugaryDrinkTaxPerUnit : 0m,
            l.HasUltraProcessedTax ? l.UltraProcessedTaxPercent : 0m, l.PresentationId)).ToList(),
        OnCredit: _m.CreditAmount(payable) > 0,
        DueOn: _m.CreditAmount(payable) > 0 && _m.DueOn is { } due ? DateOnly.FromDateTime(due) : null,
        TotalDiscount: _m.DiscountTotal(AfterLineDiscounts),
        Charges: [.. _m.Charges.Select(c => new PurchaseChargeInput(c.Description, c.Amount, c.TaxPercent, c.AddToCost))],
        RetentionIds: _m.RetentionIds, VatAsCost: _m.VatAsCost,
        InvoiceDate: _m.InvoiceDate is { } d ? DateOnly.FromDateTime(d) : null, HeldId: _heldId,
        ManualRetentions: _m.ManualRetentions.Select(r => new ManualRetentionInput(r.Kind, r.Name, r.RatePercent, r.Base)).ToList(),
        CostsIncludeVat: _m.CostsIncludeVat, PosTicket: _m.PosTicket, OperationKey: _operationKey, PaidWith: _m.PaidWith,
        ControlNumber: _m.ControlNumber,
        Payments: [.. _m.Payments.Where(p => p.Method is not null).Select(p => new PurchasePaymentDto(p.Method!.Value, _m.AmountOf(p, payable)))]);

    private async Task SaveAsync()
    {
        var payable = Totals.Payable;
        if (Validate(payable) is { } problem) { _error = problem; return; }
        if (_correcting is not null) { await CorrectAsync(payable); return; }
        _busy = true;
        _error = null;
        // No held copy is written while the purchase is registered; it is discarded on success and resumed on failure.
        if (_draft is not null) await _draft.PauseAsync();
        try
        {
            var purchase = await Inventory.RegisterFullPurchaseAsync(Request(payable));
            if (_draft is not null) await _draft.DiscardAsync();
            Snackbar.Add($"Compra {purchase.Number} registrada.", Severity.Success);
            await DocumentPreview.PurchaseAsync(Dialogs, Designs, purchase);
            Nav.NavigateTo(ListUrl);
        }
        catch (ApiException ex) { _error = ex.Message; _draft?.Resume(); }
        finally { _busy = false; }
    }

    /// <summary>La compra corregida reemplaza la registrada, con su motivo y, si hace falta, la autorización de un supervisor.</summary>
    private async Task CorrectAsync(decimal payable)
    {
        var number = _correcting!.Number;
        var asked = await (await Dialogs.ShowAsync<ReasonDialog>("Corregir la compra " + number,
            new DialogParameters<ReasonDialog> { { x => x.ActionText, "Corregir" } })).Result;
        if (asked is not { Canceled: false, Data: string reason }) return;
        var (allowed, authorizationId) = await Supervisor.EnsureAsync("purchases.returns", "Corregir la compra " + number, reason);
        if (!allowed) return;
        _busy = true;
        _error = null;
        try
        {
            var purchase = await Corrections.CorrectPurchaseAsync(_correcting.PurchaseId, new CorrectPurchaseRequest(Request(payable), reason, authorizationId));
            Snackbar.Add($"Compra {purchase.Number} corregida.", Severity.Success);
            await DocumentPreview.PurchaseAsync(Dialogs, Designs, purchase);
            Nav.NavigateTo(ListUrl);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
