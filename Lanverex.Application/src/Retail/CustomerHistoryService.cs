// Historial de compras y datos de un consumidor frecuente. El dinero va por agregación de
// base para no cargar miles de ventas a memoria.

using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Assembles a customer's history: the 100 latest sales, per-kind counts and totals, the 30 latest
/// loyalty movements, the balance from PosService and the money value of the points from business
/// data. A customer flagged as final consumer is rejected.
/// </summary>
public sealed class CustomerHistoryService(IDataStore data, ReferenceData reference, PosService pos)
{
    public async Task<CustomerHistoryDto> GetAsync(Actor actor, Guid customerId, CancellationToken ct = default)
    {
        // Either permission grants access; Require runs only when customers.manage is missing.
        if (!actor.Has("customers.manage")) actor.Require("reports.view");
        var customer = await data.FirstOrDefaultAsync(data.Query<Customer>().Where(c => c.Id == customerId), ct)
            ?? throw AppException.NotFound("customer.not_found", "El cliente no existe.");
        if (customer.IsFinalConsumer)
            throw AppException.Conflict("customer.final_consumer", "El consumidor final no tiene historial propio.");

        // These rows feed the table and include returns; the totals below cover every sale, not
        // just these 100.
        var sales = await data.ListAsync(data.Query<Sale>().Where(s => s.CustomerId == customerId)
            .OrderByDescending(s => s.IssuedUtc).Take(100), ct);
        // One row per SaleKind; only the Sale and Return rows are used below.
        var totals = await data.ListAsync(data.Query<Sale>().Where(s => s.CustomerId == customerId)
            .GroupBy(s => s.Kind)
            .Select(g => new { Kind = g.Key, Count = g.Count(), Total = g.Sum(s => s.Total), Last = g.Max(s => s.IssuedUtc) }), ct);
        var sold = totals.Where(t => t.Kind == SaleKind.Sale).Sum(t => t.Total);
        var returned = totals.Where(t => t.Kind == SaleKind.Return).Sum(t => t.Total);
        // Invoice count and last date come from Sale rows only; last stays null when there are no
        // sales, since Max over an empty nullable sequence returns null.
        var invoiceCount = totals.Where(t => t.Kind == SaleKind.Sale).Sum(t => t.Count);
        var last = totals.Where(t => t.Kind == SaleKind.Sale).Select(t => (DateTime?)t.Last).Max();
        var ledger = await data.ListAsync(data.Query<LoyaltyMovement>().Where(m => m.CustomerId == customerId)
            .OrderByDescending(m => m.OccurredUtc).Take(30), ct);
        var profile = await reference.BusinessAsync(ct);

        // The average is net over invoices: sold 500000, returned 50000 and 4 invoices gives
        // 112500, while zero invoices gives 0 instead of dividing. Math.Round uses banker's
        // rounding to whole units.
        return new CustomerHistoryDto(
            customer.Id, customer.Name, invoiceCount, sold - returned,
            invoiceCount == 0 ? 0m : Math.Round((sold - returned) / invoiceCount, 0), last,
            await pos.CustomerBalanceAsync(customerId, ct),
            customer.LoyaltyPoints, Math.Round(customer.LoyaltyPoints * profile.LoyaltyPointValue, 0),
            sales.Select(s => new CustomerSaleRow(s.Id, s.Number, s.IssuedUtc, s.Kind == SaleKind.Return, s.Total,
                string.Join(", ", s.Payments.Select(p => p.MethodName).Distinct()))).ToList(),
            ledger.Select(m => new LoyaltyRow(m.OccurredUtc,
                m.Kind == LoyaltyMovementKind.Earn ? "Ganados" : m.Kind == LoyaltyMovementKind.Redeem ? "Usados" : "Devolución",
                m.Points, m.Balance, m.Document)).ToList());
    }
}
