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
        var sessionSales = await dsa.ListAsync(dsa.ReadOnlySplit<Sale>().Where(s => s.CashSessionId == session.Id), ct);
        // Voided sales and void documents are left out here, and voids are totalled separately.
        var sales = sessionSales.Where(s => !s.VoidedAt.HasValue && s.Kind == SaleKind.Sale).ToList();
        var voids = sessionSales.Where(s => s.Kind == SaleKind.Void).ToList();
        var movements = await LoadMovementsAsync(session.Id, ct);
        var registers = await dsa.ListAsync(dsa.Query<CashRegister>().Where(r => r.Id == session.RegisterId), ct);
        var receipts = await dsa.ListAsync(dsa.Query<CashReceipt>().Where(r => r.CashSessionId == session.Id), ct);

        var byMethod = Enum.GetValues<PaymentMethod>()
            .Select(m => new MethodTotalDto(
                m,
                sales.SelectMany(s => s.Payments).Where(p => p.Method == m).Sum(p => p.Amount),
                sales.SelectMany(s => s.Payments).Where(p => p.Method == m).Sum(p => p.UsdAmount)))
            .Where(m => m.Net != 0 || m.Usd != 0)
            .ToList();
        // Sale payments and receipts are merged, then totalled per method and bank pair.
        var receiptsByMethod = sales
            .SelectMany(s => s.Payments.Select(p => (SaleNumber: s.Number, Payment: p)))
            .Select(x => (x.Payment.Method, x.Payment.BankName, x.Payment.Amount))
            .Concat(receipts.Select(r => (r.Method, r.BankName, r.Amount)))
            .GroupBy(x => (x.Method, x.BankName))
            .Select(g => new MethodNameTotalDto((PayMethod)g.Key.Method, g.Key.BankName, g.Sum(x => x.Amount)))
            .OrderBy(m => m.Method).ThenBy(m => m.BankName)
            .ToList();
        var byTax = sales
            .SelectMany(s => s.Lines.Select(l => (SaleNumber: s.Number, Line: l)))
            .GroupBy(x => (x.Line.TaxName, x.Line.TaxKind, x.Line.TaxPercent))
            .Select(g => new TaxTotalDto(
                g.Key.TaxName,
                (TaxType)g.Key.TaxKind,
                g.Key.TaxPercent,
                g.Sum(x => x.Line.LineTotal),
                g.Sum(x => x.Line.TaxAmount),
                g.Sum(x => x.Line.LineTotal + x.Line.TaxAmount)))
            .OrderBy(g => g.TaxName)
            .ToList();
        var exempt = sales.Sum(s => s.ExemptTotal);
        if (exempt != 0)
        {
            // Exempt sales form their own row with a zero percent and a zero base, and the amount
            // sits in both the tax and total columns.
            byTax.Add(new TaxTotalDto("ICL", TaxType.Exempt, 0, 0, exempt, exempt));
        }

        var totalIn = movements.Where(m => m.Kind == CashMovementKind.In).Sum(m => m.Amount);
        var totalOut = movements.Where(m => m.Kind == CashMovementKind.Out).Sum(m => m.Amount);

        var cashPayments = sales.Where(s => s.Payments.Any())
            .SelectMany(s => s.Payments)
            .Where(p => p.Method == PaymentMethod.Cash)
            .ToList();
        // Cash payments that carry a USD amount are taken out of the cash net, so only
        // local-currency cash stays in this figure. For example, a cash net of 500 with one
        // payment of 200 and UsdAmount 5 gives 300.
        var cashBs = byMethod.First(m => m.Method == PaymentMethod.Cash).Net - cashPayments.Sum(p => p.UsdAmount > 0 ? p.Amount : 0);
        // Subtracting the negative cash amounts adds them back, so a cashBs of 300 with -50 in
        // negative payments gives 350.
        var salesCashBs = cashBs - cashPayments.Where(p => p.Amount < 0).Sum(p => p.Amount);
        var foreignCash = await ForeignCashAsync(cashPayments, ct);
        var vuelto = sales.Sum(s => s.Vuelto);
        // Counted denominations are read only for a closed session, and an open one reports an
        // empty list.
        var declaredFc = session.IsOpen
            ? new List<DenominationCountDto>()
            : await dsa.ListAsync(dsa.Query<CashSessionDenomination>()
                .Where(d => d.CashSessionId == session.Id)
                .OrderByDescending(d => d.Value)
                .Select(d => new DenominationCountDto(d.Value, d.Quantity)), ct);

        // Expected drawer cash is opening plus sales cash plus cash in minus cash out, so 1000 +
        // 350 + 200 - 100 = 1450.
        return new CashReportDto(
            !session.IsOpen,
            session.ZNumber,
            dsf.UtcNow,
            ToDto(session, registers),
            sales.Count(s => s.Total > 0), sales.Count(s => s.Vuelto > 0),
            sales.Sum(s => s.GrossTotal), exempt,
            sales.Sum(s => s.TaxTotal), sales.Sum(s => s.Total), vuelto,
            sales.Where(s => s.ChangeExchangeUsd > 0).Sum(s => s.ChangeExchangeUsd),
            byMethod, byTax,
            totalIn, totalOut,
            session.OpeningAmount + salesCashBs + totalIn - totalOut,
            sales.Where(s => s.TaxTotal > 0).Sum(s => s.NetTotal),
            sales.Where(s => s.TaxTotal == 0).Sum(s => s.NetTotal),
            movements,
            receipts.Sum(r => r.Amount),
            receiptsByMethod,
            false,
            voids.Count(s => s.VoidedAt.HasValue), voids.Sum(s => s.Total), voids.Sum(s => s.TaxTotal),
            declaredFc,
            foreignCash);
    }
}
