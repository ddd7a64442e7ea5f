using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Sales;
using Lanverex.Application.Commerce;
using Lanverex.Application.Inventory;
using Lanverex.Application.Authorization;
using Lanverex.Application.Catalog;
using Lanverex.Application.Commerce.Sri;
using Lanverex.Application.Customers;
using Lanverex.Application.Parties;
using Lanverex.Application.Retail;
using Lanverex.Application.Pricing;
using Lanverex.Application.Purchasing;
using Lanverex.Application.Reporting;
using Lanverex.Application.Security;
using Lanverex.Application.Tax;
using Lanverex.Contracts;
using Lanverex.Contracts.Administration;
using Lanverex.Contracts.Auth;
using Lanverex.Contracts.Authentication;
using Lanverex.Contracts.Authorization;
using Lanverex.Contracts.Catalog;
using Lanverex.Contracts.Catalog.Queries;
using Lanverex.Contracts.Customers;
using Lanverex.Contracts.Customers.Queries;
using Lanverex.Contracts.Inventory;
using Lanverex.Contracts.Invoice;
using Lanverex.Contracts.Kitchen;
using Lanverex.Contracts.Payments;
using Lanverex.Contracts.Pricing;
using Lanverex.Contracts.Printing;
using Lanverex.Contracts.Products;
using Lanverex.Contracts.Providers;
using Lanverex.Contracts.Purchasing;
using Lanverex.Contracts.Queries;
using Lanverex.Contracts.Reporting;
using Lanverex.Contracts.SetupStatus;
using Lanverex.Contracts.Suppliers;
using Lanverex.Contracts.Suppliers.Queries;
using Lanverex.Contracts.Tables;
using Lanverex.Contracts.Tariffs;
using Lanverex.Contracts.Users;
using Lanverex.Contracts.Users.Queries;
using Lanverex.Contracts.Security;
using Lanverex.Countries;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Audit;
using Lanverex.Domain.Authentication;
using Lanverex.Domain.Authorization;
using Lanverex.Domain.Commerce;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Documents;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Operations;
using Lanverex.Domain.People;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Security;
using Lanverex.Domain.Tax;
using Lanverex.Domain.WhatsApp;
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
        // Oldest first, because the running balance must build up in date order.
        var entries = await _db.ListAsync(_db.Query<AccountEntry>().Where(e => e.CustomerId == customerId).OrderBy(e => e.OccurredUtc), ct);
        var docIds = entries.Where(e => e.DocumentId.HasValue).Select(e => e.DocumentId!.Value).ToList();
        var manual = (await _db.ListAsync(_db.Query<ManualDebt>().Where(d => docIds.Contains(d.Id)).Select(d => d.Id), ct)).ToHashSet();
        var receipts = (await _db.ListAsync(_db.Query<CashReceipt>().Where(r => docIds.Contains(r.Id)).Select(r => r.Id), ct)).ToHashSet();
        var voided = (await _db.ListAsync(_db.Query<DocumentVoid>().Where(v => docIds.Contains(v.DocumentId)).Select(v => v.DocumentId), ct)).ToHashSet();
        decimal running = 0m;
        // The lambda adds to running while ToList enumerates, so each row keeps the balance up to
        // and including its entry, and running ends as the current balance. Reverse only reorders
        // afterwards: debit 100 then credit 40 gives rows 60, 100 and a balance of 60.
        var rows = entries.Select(e => { running += e.Debit - e.Credit; return Entry(e, running); })
            .Reverse().ToList();
        var today = Today(await _settings.BusinessAsync(ct));
        // Age needs the final running balance, so it must stay after rows is materialized.
        var (age0, age30, age60, age90, ageWa) = Age(entries, running, today);
        return new CustomerAccountDto(customer.Id, customer.Name, customer.DocumentNumber, customer.CreditLimit,
            running, customer.CreditAvailable(running) ?? 0m, ageWa, rows, customer.PriceListId, customer.UnlimitedCredit);
    }

    public async Task<LayawayCountsDto> LayawayCountsAsync(string? search, DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var q = await LayawayQueryAsync(search, from, to, ct);
        // Settled is true when Paid equals or exceeds Total, so overpaid plans count as settled.
        var rows = await _db.ListAsync(q
            .GroupBy(x => new { x.Status, Settled = x.Total <= x.Paid })
            .Select(g => new { g.Key.Status, g.Key.Settled, Count = g.Count() }), ct);

        // The counts are summed because one status can come back as two groups, settled and
        // unsettled.
        int CountByStatus(Func<LayawayStatus, bool, bool> match) =>
            rows.Where(r => match(r.Status, r.Settled)).Sum(r => r.Count);

        // Only Active is split by settlement. Canceled and Completed are counted whatever was
        // paid, and any other status lands in no count.
        return new LayawayCountsDto(
            CountByStatus((s, paid) => s == LayawayStatus.Active && !paid),
            CountByStatus((s, paid) => s == LayawayStatus.Active && paid),
            CountByStatus((s, _) => s == LayawayStatus.Canceled),
            CountByStatus((s, _) => s == LayawayStatus.Completed));
    }
}
