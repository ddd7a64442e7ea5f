/*
 * Builds the receipt-ready SaleDto for one sale by loading related data and merging it with the
 * entity's own fields. It first looks up the register name, then branches: a sale linked to an
 * original sale only fetches that sale's number, while any other sale gathers every sale pointing
 * back to it and totals the quantities and serials already returned per original line. It also
 * picks the exchange payment and the electronic document tied to the sale before assembling lines
 * and payments in line-number order.
 */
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
        // A missing register is tolerated and later shown as an empty name.
        var register = await _data.FindAsync<Domain.Cash.CashRegister>(sale.RegisterId, ct);

        // Total devuelto por cada línea original (sumando las notas de crédito). Lo
        // aplica el front para indicar "(-N)" y bloquear la sobre-devolución.
        string? sourceNumber = null;
        var returned = new Dictionary<int, decimal>();
        var returnedSerials = new Dictionary<int, List<string>>();
        // For a sale that itself points to an original, the dictionaries stay empty, so each of
        // its lines reports zero returned and no returned serials.
        if (sale.OriginalSaleId is { } oid)
        {
            var origin = await _data.FirstOrDefaultAsync(_data.Query<Sale>().Where(s => s.Id == oid), ct);
            sourceNumber = origin?.Number;
        }
        else
        {
            var notes = await _data.ListAsync(_data.Query<Sale>().Where(s => s.OriginalSaleId == sale.Id), ct);
            var agg = notes.SelectMany(s => s.Lines)
                           .GroupBy(l => l.OriginalLineNo!.Value)
                           .ToList();
            returned = agg.ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
            // Comma-separated serials from every note are merged without repeats, e.g. "A,B" and
            // "B,C" become [A, B, C].
            returnedSerials = agg.ToDictionary(g => g.Key, g => g.SelectMany(l => (l.Serials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).Distinct().ToList());
        }

        // The exchange payment points at the returned sale the new one was swapped for. If
        // there is none, the linked id and reference are null.
        var pay = sale.Payments.FirstOrDefault(p => p.Method == PaymentMethod.Warranty && p.LinkedId != null);
        // Only the first electronic document matched by sale id is used; without one, all document
        // fields are null.
        var doc = await _data.FirstOrDefaultAsync(_data.Query<ElectronicDocument>().Where(d => d.SaleId == sale.Id), ct);

        // Change is summed over every payment, and the internal flag is true only when the fiscal
        // status is Internal.
        return new SaleDto(
            sale.Id, (SaleType)sale.Kind, sale.Number, sale.IssuedUtc, register?.Name ?? "", sale.UserName,
            sale.CustomerId, sale.CustomerName, sale.CustomerDocument,
            sale.Gross, sale.DiscountTotal, sale.BaseTotal, sale.TaxTotal, sale.Total, sale.Payments.Sum(p => p.Change), sale.OriginalSaleId,
            sourceNumber, sale.Reason, sale.FiscalStatus == Lanverex.Domain.Sales.FiscalStatus.Internal,
            sale.Lines.OrderBy(l => l.LineNo).Select(l =>
            {
                var done = returned.TryGetValue(l.LineNo, out var d) ? d : 0m;
                var doneSerials = returnedSerials.TryGetValue(l.LineNo, out var list) ? list : [];
                // Null or empty serial text yields an empty array, which is sent as null rather
                // than an empty list.
                var serials = (l.Serials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                return new SaleLineDto(l.LineNo, l.ProductId, l.ProductCode, l.ProductName, l.Unit, l.Quantity, l.UnitPrice,
                    l.Gross, l.Discount, l.Base, l.Tax, l.Total, l.TaxCode, l.TaxPercent, done,
                    serials.Length == 0 ? null : serials, l.Factor, l.Note, l.IsCourtesy, l.LiquorTax,
                    doneSerials.Count == 0 ? null : doneSerials);
            }).ToList(),
            sale.Payments.OrderBy(p => p.LineNo).Select(p => new SalePaymentDto((PayMethod)p.Method, p.Amount, p.Tendered, p.Change,
                p.CardBrand, p.CardLast4, p.ApprovalCode, p.MethodName, p.Reference, p.Currency, p.ForeignAmount,
                p.ForeignTendered, p.Rate, p.ChangeCurrency, p.ChangeForeign)).ToList(),
            sale.SourceDocument,
            pay?.LinkedId, pay?.Reference,
            (EDocKind?)doc?.Kind, doc?.Number, (EDocStatus?)doc?.Status, doc?.Cufe, doc?.LastError, sale.Tip, sale.WaiterName, sale.DiningOrderId, sale.LiquorTaxTotal, sale.SellerName, sale.IgtfBase, sale.IgtfAmount,
            sale.ReferenceCurrency, sale.ReferenceTotal, sale.OfficialRate);
    }
}
