/*
 * Builds two read models: a customer's account statement and layaway counts by status. The account
 * method loads the customer's entries oldest first and accumulates a running balance of debit
 * minus credit. It then reverses the rows so the newest comes first. The final balance drives
 * available credit and the aging figures against today's business date. The layaway method groups
 * a filtered query by status and settlement, then sums the matching groups into each count.
 */
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Application.Reporting;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lanverex.Domain.Common;
using Lanverex.Reporting;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanverex.Application.Retail;

public sealed partial class CommercialService
{
    // Customer account: the customer, the running balance, and every account entry
    // with that running balance, newest first.
    public async Task<CustomerAccountDto> CustomerAccountAsync(Guid customerId, CancellationToken ct)
    {
        var customer = await RequireCustomerAsync(customerId, ct);
        // Oldest-first order is required because the running balance below is accumulated in this
        // order.
        var entries = await _db.ListAsync(_db.Query<AccountEntry>().Where(e => e.CustomerId == customerId).OrderBy(e => e.OccurredUtc), ct);
        var docIds = entries.Where(e => e.DocumentId.HasValue).Select(e => e.DocumentId!.Value).ToList();
        var manual = (await _db.ListAsync(_db.Query<ManualDebt>().Where(d => docIds.Contains(d.Id)).Select(d => d.Id), ct)).ToHashSet();
        var receipts = (await _db.ListAsync(_db.Query<CashReceipt>().Where(r => docIds.Contains(r.Id)).Select(r => r.Id), ct)).ToHashSet();
        var voided = (await _db.ListAsync(_db.Query<DocumentVoid>().Where(v => docIds.Contains(v.DocumentId)).Select(v => v.DocumentId), ct)).ToHashSet();
        decimal running = 0m;
        // The lambda updates running as it goes and only runs when ToList enumerates, once.
        // Entries of debit 100 then credit 30 give rows of 100 and 70, shown 70 first. After this
        // line running holds the current balance.
        var rows = entries.Select(e => { running += e.Debit - e.Credit; return Entry(e, running); })
            .Reverse().ToList();
        var today = Today(await reference.BusinessAsync(ct));
        var (age0, age30, age60, age90, ageWa) = Age(entries, running, today);
        // A null available credit is reported as zero.
        return new CustomerAccountDto(customer.Id, customer.Name, customer.DocumentNumber, customer.CreditLimit,
            running, customer.CreditAvailable(running) ?? 0m, ageWa, rows, customer.PriceListId, customer.UnlimitedCredit);
    }

    public async Task<LayawayCountsDto> LayawayCountsAsync(string? search, DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var q = await LayawayQueryAsync(search, from, to, ct);
        // Settled uses <=, so an overpaid layaway counts as settled.
        var rows = await _db.ListAsync(q
            .GroupBy(x => new { x.Status, Settled = x.Total <= x.Paid })
            .Select(g => new { g.Key.Status, g.Key.Settled, Count = g.Count() }), ct);

        // Adds up Count across every status and settlement group the predicate accepts.
        int CountByStatus(Func<LayawayStatus, bool, bool> match) =>
            rows.Where(r => match(r.Status, r.Settled)).Sum(r => r.Count);

        // Only Open is split by settlement. Cancelled and Completed are counted whatever was
        // paid, and any other status lands in no count.
        return new LayawayCountsDto(
            CountByStatus((s, paid) => s == LayawayStatus.Open && !paid),
            CountByStatus((s, paid) => s == LayawayStatus.Open && paid),
            CountByStatus((s, _) => s == LayawayStatus.Cancelled),
            CountByStatus((s, _) => s == LayawayStatus.Completed));
    }
}
