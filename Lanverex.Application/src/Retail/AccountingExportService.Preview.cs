/*
 * Builds a period's export and returns its summary, flagged with whether the date range closes the
 * period.
 */
using Lanverex.Contracts;
using Lanverex.Domain;

namespace Lanverex.Application.Retail;

/// <summary>
/// Pólizas contables de un período.
/// </summary>
public sealed partial class AccountingExportService
{
    public async Task<AccountingExportSummary> PreviewAsync(
        Actor actor, DateOnly from, DateOnly to, CancellationToken ct, bool? electronic = null)
    {
        var book = await BuildAsync(actor, from, to, ct, electronic);
        // Reordering happens after BuildAsync, so only ClosesPeriodAsync is sure to receive from
        // no later than to.
        if (to < from) (from, to) = (to, from);
        var summary = book.Summary with { ClosesPeriod = await ClosesPeriodAsync(from, to, electronic, ct) };
        return summary;
    }
}
