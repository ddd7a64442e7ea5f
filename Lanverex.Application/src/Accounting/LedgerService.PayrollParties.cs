using Lanverex.Application.Abstractions;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Accounting;

public sealed partial class LedgerService : ILedgerPoster
{
    /// <summary>
    /// Builds a function that resolves the employee + entity master data for
    /// one payroll run line. Fetches every involved employee and
    /// social-security entity in a couple of batched queries up front, so
    /// posting a big run never round-trips per line.
    /// </summary>
    private async Task<Func<PayrollRunLine, PayrollParties>> LoadPayrollPartiesAsync(
        IEnumerable<PayrollRun> runs, CancellationToken ct)
    {
        var employeeIds = runs.SelectMany(r => r.Lines).Select(l => l.EmployeeId).Distinct().ToList();

        var employees = (await data.ListAsync(
                data.Query<Employee>().Where(e => employeeIds.Contains(e.Id)), ct))
            .ToDictionary(e => e.Id);

        var settings = await data.FirstOrDefaultAsync(data.Query<PayrollSettings>(), ct);

        // Only ids referenced by loaded employees or by settings are fetched, so a line id outside
        // that set resolves to null.
        var entityIds = employees.Values
            .SelectMany(e => new[] { e.EpsId, e.PensionFundId })
            .Append(settings?.ArlId)
            .Append(settings?.FamilyFundId)
            .OfType<Guid>()
            .Distinct()
            .ToList();

        // Skips the query when there are no ids to look up.
        var entities = entityIds.Count == 0
            ? new Dictionary<Guid, SocialSecurityEntity>()
            : (await data.ListAsync(
                    data.Query<SocialSecurityEntity>().Where(e => entityIds.Contains(e.Id)), ct))
                .ToDictionary(e => e.Id);

        SocialSecurityEntity? EntityLookup(Guid? id) =>
            id is { } value && entities.TryGetValue(value, out var entity) ? entity : null;

        // Resolved once; every line shares the same ARL and family fund.
        var arl = EntityLookup(settings?.ArlId);
        var familyFund = EntityLookup(settings?.FamilyFundId);

        // Throws KeyNotFoundException if a line's employee was not returned by the query.
        return line => new PayrollParties(
            Party(EntityLookup(employees[line.EmployeeId].EpsId)),
            Party(EntityLookup(employees[line.EmployeeId].PensionFundId)),
            Party(arl),
            Party(familyFund));

        static LedgerParty? Party(SocialSecurityEntity? entity) =>
            entity is null ? null : new LedgerParty(entity.Nit ?? "", entity.Name);
    }
}
