using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class CashService
{
    private async Task<CashReportDto> BuildReportAsync(CashSession session, CancellationToken ct)
    {
        var sessionSales = await data.ListAsync(data.ReadOnlySplit<Sale>().Where(s => s.CashSessionId == session.Id), ct);
        // Sales that arrived after the close (offline tickets) are left out here and totalled
        // separately.
        var sales = sessionSales.Where(s => !s.AfterClose).ToList();
        var late = sessionSales.Where(s => s.AfterClose).ToList();
        var movements = await ListMovementsAsync(session.Id, ct);
        var registers = await data.ListAsync(data.Query<CashRegister>().Where(r => r.Id == session.RegisterId), ct);
        var receipts = await data.ListAsync(data.Query<CashReceipt>().Where(r => r.CashSessionId == session.Id), ct);

        // Payments carry no sign: the document's kind gives it, so a return's payments go out.
        var payments = sales.SelectMany(s => s.Payments.Select(p => (Sale: s, Payment: p))).ToList();
        var byMethod = Enum.GetValues<PaymentMethod>().Distinct()
            .Select(m => new MethodTotalDto(
                (PayMethod)m,
                payments.Where(x => x.Payment.Method == m && x.Sale.Kind == SaleKind.Sale).Sum(x => x.Payment.Amount),
                payments.Where(x => x.Payment.Method == m && x.Sale.Kind != SaleKind.Sale).Sum(x => x.Payment.Amount),
                payments.Where(x => x.Payment.Method == m).Sum(x => x.Sale.Sign * x.Payment.Amount)
                    + receipts.Where(r => r.Method == m).Sum(r => r.Amount),
                receipts.Where(r => r.Method == m).Sum(r => r.Amount)))
            .Where(m => m.Sales != 0 || m.Refunds != 0 || m.Receipts != 0)
            .ToList();
        // Sale payments and receipts are merged, then totalled per method and the name it was
        // taken under.
        var receiptsByMethod = payments
            .Select(x => (x.Payment.Method, Name: x.Payment.MethodName ?? x.Payment.Method.ToString(), Amount: x.Sale.Sign * x.Payment.Amount))
            .Concat(receipts.Select(r => (r.Method, Name: r.MethodName, r.Amount)))
            .GroupBy(x => (x.Method, x.Name))
            .Select(g => new MethodNameTotalDto((PayMethod)g.Key.Method, g.Key.Name, g.Sum(x => x.Amount)))
            .OrderBy(m => m.Method).ThenBy(m => m.Name)
            .ToList();
        var byTax = sales
            .SelectMany(s => s.Lines.Select(l => (Sale: s, Line: l)))
            .GroupBy(x => (x.Line.TaxCode, x.Line.TaxKind, x.Line.TaxPercent))
            .Select(g => new TaxTotalDto(
                g.Key.TaxCode,
                (TaxType)g.Key.TaxKind,
                g.Key.TaxPercent,
                g.Sum(x => x.Sale.Sign * x.Line.Base),
                g.Sum(x => x.Sale.Sign * x.Line.Tax),
                g.Sum(x => x.Sale.Sign * (x.Line.Base + x.Line.Tax))))
            .OrderBy(g => g.TaxCode)
            .ToList();

        // Voided movements are listed but do not count.
        var totalIn = movements.Where(m => m.Void is null && m.Flow == CashFlow.In).Sum(m => m.Amount);
        var totalOut = movements.Where(m => m.Void is null && m.Flow == CashFlow.Out).Sum(m => m.Amount);

        var cashPayments = payments.Where(x => x.Payment.Method == PaymentMethod.Cash).ToList();
        // Cash tendered in a foreign currency is counted apart, in that currency; only
        // local-currency cash stays in this figure, less the local change handed back on a
        // foreign tender. For example, 300 in local cash and a foreign tender that left 20 of
        // local change give 280.
        var localCash = cashPayments.Where(x => string.IsNullOrEmpty(x.Payment.Currency)).Sum(x => x.Sale.Sign * x.Payment.Amount)
            - cashPayments.Where(x => !string.IsNullOrEmpty(x.Payment.Currency) && x.Payment.ChangeCurrency is null)
                .Sum(x => x.Sale.Sign * x.Payment.Change);
        var receiptCash = receipts.Where(r => r.Method == PaymentMethod.Cash).Sum(r => r.Amount);
        var foreignCash = await ForeignCashAsync(
            cashPayments.Where(x => !string.IsNullOrEmpty(x.Payment.Currency)).Select(x => x.Payment).ToList(), ct);
        // Counted denominations are read only for a closed session, and an open one reports an
        // empty list.
        var declaredFc = session.IsOpen
            ? new List<DenominationCountDto>()
            : await data.ListAsync(data.Query<CashSessionDenomination>()
                .Where(d => d.CashSessionId == session.Id)
                .OrderByDescending(d => d.Value)
                .Select(d => new DenominationCountDto(d.Value, d.Quantity)), ct);

        // Expected drawer cash is opening plus sales cash plus receipts plus cash in minus cash
        // out, so 1000 + 350 + 0 + 200 - 100 = 1450.
        return new CashReportDto(
            !session.IsOpen,
            session.ZNumber ?? "",
            clock.UtcNow,
            ToDto(session, registers),
            sales.Count(s => s.Kind == SaleKind.Sale), sales.Count(s => s.Kind != SaleKind.Sale),
            sales.Sum(s => s.Sign * s.Gross), sales.Sum(s => s.Sign * s.DiscountTotal),
            sales.Sum(s => s.Sign * s.BaseTotal), sales.Sum(s => s.Sign * s.TaxTotal),
            sales.Sum(s => s.Sign * s.Total), sales.Where(s => s.Kind != SaleKind.Sale).Sum(s => s.Total),
            byMethod, byTax,
            totalIn, totalOut,
            session.OpeningAmount + localCash + receiptCash + totalIn - totalOut,
            sales.Where(s => s.FiscalStatus == FiscalStatus.Internal).Sum(s => s.Sign * s.Total),
            sales.Where(s => s.FiscalStatus == FiscalStatus.Electronic).Sum(s => s.Sign * s.Total),
            movements,
            receipts.Sum(r => r.Amount),
            receiptsByMethod,
            false,
            late.Count, late.Sum(s => s.Sign * s.Total),
            late.Sum(s => s.Sign * s.Payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount)),
            declaredFc,
            foreignCash);
    }
}
