using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Assembles everything that turns the aging window from raw data into
/// understandable answers.
///
/// Its job is the *projection* of the book. The <see cref="AccountEntry"/> ledger
/// is the truth, but an operator wants to ask <i>how much the customer owes</i>,
/// <i>what is overdue</i> and <i>when they last paid</i> without summing rows by
/// hand. This service owns that projection.
///
/// Both a customer's balance and their last payment are tallied from the
/// <see cref="AccountEntry"/> ledger. The balance is its signed net; the last
/// payment is the newest <see cref="AccountEntryKind.Payment"/> row it holds.
/// Only customers whose balance is positive are listed. The age is read off the
/// customer's charges and split into the fixed 1–30 / 31–60 / 60+ bands; the
/// list puts the largest overdue amount first, then the largest balance.
/// </summary>
public sealed partial class CommercialService
{
    public async Task<IReadOnlyList<ReceivableRowDto>> GetReceivablesAsync(CancellationToken ct)
    {
        // Charges and payment reversals add to the balance and every other kind subtracts. Zero and
        // credit balances are filtered out in the query. LastPayment is null when the customer has
        // no payment rows.
        var balances = await data.ListAsync(
            data.Query<AccountEntry>()
                .GroupBy(e => e.CustomerId)
                .Select(g => new
                {
                    CustomerId = g.Key,
                    Balance = g.Sum(e => e.Kind == AccountEntryKind.Charge || e.Kind == AccountEntryKind.PaymentReversal
                        ? e.Amount
                        : -e.Amount),
                    LastPayment = g.Max(e => e.Kind == AccountEntryKind.Payment ? (DateTime?)e.OccurredUtc : null),
                })
                .Where(x => x.Balance > 0m),
            ct);

        var today = Today(await reference.BusinessAsync(ct));
        var ids = balances.Select(x => x.CustomerId).ToList();

        // Only charges are aged, so payment reversals raise the balance but fall in no band. Indexing
        // the lookup for a customer with no charges yields an empty sequence rather than throwing.
        var charges = (await data.ListAsync(
                data.Query<AccountEntry>()
                    .Where(e => ids.Contains(e.CustomerId) && e.Kind == AccountEntryKind.Charge)
                    .Select(e => new { e.CustomerId, e.OccurredUtc, e.Amount, e.DueOn }),
                ct))
            .ToLookup(x => x.CustomerId, x => (x.OccurredUtc, x.Amount, x.DueOn));

        var customers = (await data.ListAsync(
                data.Query<Customer>().Where(c => ids.Contains(c.Id)),
                ct))
            .ToDictionary(c => c.Id);

        var rows = new List<ReceivableRowDto>();
        foreach (var balance in balances)
        {
            // Ledger rows whose customer record is absent produce no row.
            if (!customers.TryGetValue(balance.CustomerId, out var customer))
                continue;

            var age = Age(charges[balance.CustomerId], balance.Balance, today);
            rows.Add(new ReceivableRowDto(
                customer.Id,
                customer.Name,
                customer.DocumentNumber,
                customer.Phone,
                balance.Balance,
                age.Item1,
                age.Item2,
                age.Item3,
                age.Item4,
                balance.LastPayment));
        }

        // The sort uses total overdue, not balance. For example, 100 overdue on a 120 balance
        // ranks above 50 overdue on a 500 balance.
        return rows
            .OrderByDescending(r => r.Over60 + r.Days31To60 + r.Days1To30)
            .ThenByDescending(r => r.Balance)
            .ToList();
    }
}
