/*
 * Loads layaway and quote lists by applying search, period, status and stage filters, keeping only
 * the newest rows, and mapping entities to DTOs. Layaways get their cash receipts from one extra
 * query keyed by the loaded ids. Quotes are all mapped with business settings read once per call.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Retail;

public sealed partial class CommercialService(
        IDataSource dataSource,
        IClock clock,
        IBusinessSettings businessSettings,
        IEmailSender email,
        DocumentCodeMap codes,
        IDocumentPdfService pdf)
{
    public async Task<IReadOnlyList<LayawayDto>> LayawaysAsync(string? search, DateOnly? from = null, DateOnly? to = null, CancellationToken ct = default, bool openOnly = false, LayawayStage? stage = null, int take = 200)
    {
        var query = await LayawayQueryAsync(search, from, to, ct);
        if (openOnly) query = query.Where(x => x.Status == LayawayStatus.Open);
        // Open layaways are split by payment: Total 100 with Paid 60 counts as Overdue, while Paid
        // 100 counts as DueSoon.
        query = stage switch
        {
            LayawayStage.Overdue => query.Where(x => x.Status == LayawayStatus.Open && x.Total > x.Paid),
            LayawayStage.DueSoon => query.Where(x => x.Status == LayawayStatus.Open && x.Total <= x.Paid),
            LayawayStage.Completed => query.Where(x => x.Status == LayawayStatus.Completed),
            LayawayStage.Cancelled => query.Where(x => x.Status == LayawayStatus.Cancelled),
            _ => query
        };
        // Rows are sorted newest first, so the cap keeps the most recent layaways.
        var list = await dataSource.ListAsync(query.OrderByDescending(x => x.CreatedUtc).Take(DocumentPeriod.Take(take, 300)), ct);
        // The ids are cast to Guid? so that Contains can be compared with the nullable TargetId.
        var ids = list.Select(l => (Guid?)l.Id).ToList();
        var receipts = await ReceiptsByTargetAsync(dataSource.Query<CashReceipt>().Where(r => ids.Contains(r.TargetId)), ct);
        return list.Select(l => Layaway(l, receipts)).ToList();
    }

    public async Task<IReadOnlyList<QuoteDto>> QuotesAsync(string? search, QuoteType? type = null, bool openOnly = false, DateOnly? from = null, DateOnly? to = null, CancellationToken ct = default, int take = 200)
    {
        var query = dataSource.Query<Quote>();
        if (type is not null) query = query.Where(x => x.Kind == (QuoteKind)type);
        // Open-only drops the date window entirely.
        if (openOnly) query = query.Where(x => x.Status == DocumentStatus.Draft);
        else
        {
            // Drafts pass both date bounds whatever their age; other quotes must have start <=
            // CreatedUtc < end.
            var (fromUtc, toUtc) = await DocumentPeriod.UtcAsync(clock, businessSettings, from, to, ct);
            if (fromUtc is { } start) query = query.Where(x => x.Status == DocumentStatus.Draft || x.CreatedUtc >= start);
            if (toUtc is { } end) query = query.Where(x => x.Status == DocumentStatus.Draft || x.CreatedUtc < end);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The customer document is matched only by prefix, while number and name may match
            // anywhere.
            search = search.Trim();
            query = query.Where(x => x.Number.Contains(search) || x.CustomerName.Contains(search) || x.CustomerDocument.StartsWith(search));
        }
        // Read once and shared by every mapped quote.
        var business = await businessSettings.BusinessAsync(ct);
        return (await dataSource.ListAsync(query.OrderByDescending(x => x.CreatedUtc).Take(DocumentPeriod.Take(take, 300)), ct)).Select(x => Quote(x, business)).ToList();
    }
}
