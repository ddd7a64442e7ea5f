using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class PosService
{
    /// <summary>Convierte la entidad de venta a su DTO (lista para el recibo y las notas).</summary>
    public async Task<SaleDto> ToDtoAsync(Sale sale, CancellationToken ct = default)
    {
        var register = await _data.FindAsync<Domain.Cash.CashRegister>(sale.RegisterId, ct);

        // Total devuelto por cada línea original (sumando las notas de crédito). Lo
        // aplica el front para indicar "(-N)" y bloquear la sobre-devolución.
        string? sourceNumber = null;
        var returned = new Dictionary<int, decimal>();
        var returnedSerials = new Dictionary<int, List<string>>();
        // A credit note only looks up its source sale's number. Its returned maps stay empty, so
        // each of its lines reports nothing returned and its full quantity as remaining.
        if (sale.OriginalSaleId is { } oid)
        {
            var origin = await _data.FirstOrDefaultAsync(_data.Query<Sale>().Where(s => s.Id == oid), ct);
            sourceNumber = origin?.Number;
        }
        else
        {
            var notes = await _data.ListAsync(_data.Query<Sale>().Where(s => s.OriginalSaleId == sale.Id), ct);
            // Every line of a credit note must carry OriginalLineNo, or Value throws here.
            var agg = notes.SelectMany(s => s.Lines)
                           .GroupBy(l => l.OriginalLineNo!.Value)
                           .ToList();
            returned = agg.ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
            // Serials are comma-separated. Distinct counts a serial returned by two notes only
            // once.
            returnedSerials = agg.ToDictionary(g => g.Key, g => g.SelectMany(l => (l.Serials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).Distinct().ToList());
        }

        // The reference payment skips solidarity troque payments and system payments tied to a
        // stock delivery. If none is left, the linked id and reference are null.
        var pay = sale.Payments.FirstOrDefault(p => p.Method != PaymentMethod.TroqueSolidario && !(p.StockDeliveryId != null && p.IsSystem));
        // With no electronic document, all e-invoice fields in the DTO are null.
        var doc = await _data.FirstOrDefaultAsync(_data.Query<ElectronicDocument>().Where(d => d.SaleId == sale.Id), ct);

        return new SaleDto(
            sale.Id, (SaleType)sale.Kind, sale.Number, sale.IssuedUtc, register?.Name ?? "", sale.UserName,
            sale.CustomerId, sale.CustomerName, sale.CustomerDocument,
            sale.Gross, sale.DiscountTotal, sale.BaseTotal, sale.TaxTotal, sale.Total, sale.Payments.Sum(p => p.Change), sale.OriginalSaleId,
            sourceNumber, sale.Reason, sale.FiscalStatus == Lanverex.Domain.Sales.FiscalStatus.NotFiscal,
            sale.Lines.OrderBy(l => l.LineNo).Select(l =>
            {
                var done = returned.TryGetValue(l.LineNo, out var d) ? d : 0m;
                var done2 = returnedSerials.TryGetValue(l.LineNo, out var list2) ? list2 : [];
                // Líneas que salieron del inventario por el troque (solo para las reabrir a vender).
                var troqued = returnedSerials.Where(kv => {
                    var origLine = sale.Lines.FirstOrDefault(x => x.LineNo == kv.Key);
                    return origLine != null && (origLine.ProductId == PosService.TroqueProductId || origLine.Name == "Troque solidario");
                }).SelectMany(kv => kv.Value).ToList();
                // Clamped at zero, so over-returns never go negative. For example, quantity 5 with
                // 2 returned gives 3, and 2 with 3 returned gives 0.
                var remaining = Math.Max(0, l.Quantity - done);
                // This is null when the line has no serials or nothing remains to return.
                var remainingSerials = (!string.IsNullOrWhiteSpace(l.Serials) && remaining > 0)
                    ? l.Serials!.Split(',', StringSplitOptions.RemoveEmptyEntries).Where(s => !done2.Contains(s)).ToList()
                    : null;

                // Un HELADO devuelve su VASO (empaque retornable, relleno): la etiqueta de
                // serial legacy del "paquete" se lee como referencia y NO compromete stock
                // ni devuelve unidades físicas. Un retornable con CostCentralId lógico
                // sigue siendo físico estándar y sí se restaura.
                var retornableVasoRefund = l.IsRetornable && l.ProductId != Guid.Empty;
                return new SaleLineDto(l.LineNo, l.Reference, l.ProductId, l.Name, l.IsRetornable, retornableVasoRefund, l.IsNonReturnable,
                    l.Serials, l.CostCentralId, l.CostCentralName, l.Quantity, l.UnitPrice, l.TaxRate,
                    l.BaseAmount, l.TaxAmount, l.PriceIncludesIva, done, remaining, PosService.IsTroqueProductLine(l), troqued, remainingSerials, l.IgtfBase, l.IgtfAmount, l.IsExemptIva, l.IsBiofert);
            }).ToList(),
            sale.Payments.OrderBy(p => p.LineNo).Select(p => new SalePaymentDto(p.LineNo, p.Method, p.Amount, p.Currency, p.ExchangeRate, p.AmountRef, p.Reference, p.Change, p.CashSessionId, p.SavingsPercentView, p.LinkedId, p.BankAccountId, p.DonorSaleNumber)).ToList(),
            sale.SourceDocument,
            pay?.LinkedId, pay?.Reference,
            (EDocKind?)doc?.Kind, doc?.Number, (EDocStatus?)doc?.Status, doc?.Cufe, doc?.LastError, sale.Tip, sale.WaiterName, sale.DiningOrderId, sale.LiquorTaxTotal, sale.SellerName, sale.IgtfBase, sale.IgtfAmount,
            sale.ReferenceCurrency, sale.ReferenceTotal, sale.OfficialRate);
    }
}
