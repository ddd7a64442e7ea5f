/*
 * Lists the non-deleted cash concepts that match a filter as DTOs, fetching each concept's ledger
 * account name in one query and using an empty name when the account is not found.
 */
using System.Linq.Expressions;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;

namespace Lanverex.Application.Retail;

public sealed partial class CashService
{
    private async Task<IReadOnlyList<CashConceptDto>> ComposeConceptDtosAsync(
        Expression<Func<CashConcept, bool>> filter,
        CancellationToken ct)
    {
        var intermediates = await data.ListAsync(
            data.Query<CashConcept>().Where(c => c.DeletedUtc == null).Where(filter),
            ct);

        // One batched query fetches each distinct account once, not once per concept.
        var codes = intermediates.Select(c => c.Account).Distinct().ToList();
        var accounts = await data.ListAsync(
            data.Query<Lanverex.Domain.Accounting.LedgerAccount>().Where(a => codes.Contains(a.Code)),
            ct);
        // ToDictionary throws if two ledger accounts share a code.
        var names = accounts.ToDictionary(a => a.Code, a => a.Name);

        // Sorted by flow, then sort order, then name; the last flag marks concepts used for
        // employee advances.
        return intermediates
            .OrderBy(c => c.Flow).ThenBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => new CashConceptDto(c.Id, c.Name, (CashFlow)c.Flow, c.Account, names.TryGetValue(c.Account, out var n) ? n : "",
                c.AsksThirdParty, c.IsActive, c.SortOrder, c.Use == CashConceptUse.EmployeeAdvance))
            .ToList();
    }
}
