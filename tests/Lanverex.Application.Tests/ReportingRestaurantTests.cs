using Lanverex.Application.Reporting;

namespace Lanverex.Application.Tests;

/// <summary>Reporting and restaurant: business reports, aging, designed documents, table service.</summary>
public sealed class ReportingRestaurantTests
{
    [Fact]
    public void Aging_keeps_the_balance_on_the_newest_charges_by_due_date()
    {
        var cutoff = new DateOnly(2026, 6, 30);
        // 150 owed over two charges of 100: the newest (not due) keeps 100, the older one, 45 days
        // past due, keeps the other 50.
        var aging = DebtAging.Of(
        [
            (new DateTime(2026, 4, 1), 100m, (DateOnly?)cutoff.AddDays(-45)),
            (new DateTime(2026, 6, 20), 100m, (DateOnly?)cutoff.AddDays(10)),
        ], 150m, cutoff);

        Assert.Equal((100m, 0m, 50m, 50m), (aging.NotDue, aging.D30, aging.D60, aging.Overdue));
        Assert.Equal(cutoff.AddDays(10), aging.NextDue);
    }
}
