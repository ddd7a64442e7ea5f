/*
 * Reads audit entries whose action is in a watched list and serves them three ways: the filter
 * choices for the UI, a paged list of rows, and totals by action, person and authorizer pair.
 * QueryAsync and SummaryAsync both start from FilterAsync, which turns the requested local days
 * into a UTC range and narrows the query by each filter that is set. Both then resolve ids to
 * display names through NamesAsync. When the Amount column is null, both fall back to
 * LegacyAmount, which reads the number out of the details text. Each public method calls
 * actor.Require with "antifraud.view" before reading any data.
 */
using System.Text.RegularExpressions;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

/// <summary>
/// Anti-fraud monitoring: supervised operations recorded in the audit log, shown
/// as a filterable list and as owner/supervisor summaries (who voids or
/// discounts the most, the “who authorized whom” pairs).
/// </summary>
public sealed partial class AntifraudService(IDataStore data, IClock clock, ReferenceData reference, IHostPrivacy host)
{
    private IDataStore _data = data;
    private IClock _clock = clock;
    private ReferenceData _reference = reference;
    private IHostPrivacy _host = host;
    /// <summary>Every audited action that signals fraud to monitor.</summary>
    public static readonly IReadOnlyList<string> Watched =
    [
        "sales.line_removed", "sales.quantity_reduced", "sales.draft_cancelled",
        "restaurant.item_voided", "restaurant.item_removed", "restaurant.quantity_reduced",
        "restaurant.order_cancelled", "restaurant.courtesy", "restaurant.items_moved",
        "restaurant.prebill",
        "sales.discount", "sales.price_change", "sales.return",
        "drawer.open_no_sale", "drawer.opened", "sales.held",
        "sales.reprinted", "cash.movement_voided",
        "auth.supervisor_denied"
    ];

    /// <summary>The filters plus the watched list, all pre-loaded for the UI.</summary>
    public async Task<AntifraudOptionsDto> OptionsAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("antifraud.view");
        var branches = await _data.ListAsync(
            _data.Query<Branch>().OrderBy(b => b.Name).Select(b => new AntifraudOptionDto(b.Id, b.Name)), ct);
        var registers = await _data.ListAsync(
            _data.Query<CashRegister>().OrderBy(r => r.Name).Select(r => new AntifraudOptionDto(r.Id, r.Name)), ct);
        var users = await _data.ListAsync(
            _data.Query<User>().OrderBy(u => u.DisplayName).Select(u => new AntifraudOptionDto(u.Id, u.DisplayName)), ct);
        // Watched is sent as the list of selectable actions, and it is the same list FilterAsync
        // uses when the query picks no actions.
        return new(branches, registers, users, Watched);
    }

    /// <summary>Filterable page of supervised operations, newest first.</summary>
    public async Task<PagedResult<AntifraudRowDto>> QueryAsync(
        Actor actor, AntifraudQuery query, CancellationToken ct = default)
    {
        actor.Require("antifraud.view");
        var q = await FilterAsync(query, ct);
        // The count runs on the filtered query before paging, so the total covers every match and
        // not only the rows on this page.
        var total = await _data.CountAsync(q, ct);

        // A page size of 0 becomes 1 and 50,000 becomes 20,000. A negative page is treated as page
        // 0, and page 2 at size 50 skips 100 entries.
        var pageSize = Math.Clamp(query.PageSize, 1, 20_000);
        var page = await _data.ListAsync(q.OrderByDescending(a => a.OccurredUtc)
            .Skip(Math.Max(0, query.Page) * pageSize).Take(pageSize), ct);

        // The audited lines of each operation (the products behind a return or
        // a removal), fetched once for the whole page.
        var ids = page.Select(a => a.Id).ToList();
        // One query loads the items of all entries on the page, so items are not fetched once per
        // row.
        var allItems = await _data.ListAsync(_data.Query<AuditEntryItem>().Where(i => ids.Contains(i.EntryId)), ct);
        // Indexing the lookup with an id that has no items gives an empty sequence, so rows
        // without audited lines get an empty item list.
        var items = allItems.ToLookup(i => i.EntryId);

        // The name dictionaries are loaded after the page, and a missing id maps to a null name
        // instead of failing the row.
        var names = await NamesAsync(ct);
        // Map entities into DTOs in memory.
        var rows = page.Select(a => new AntifraudRowDto(
            a.Id,
            a.OccurredUtc,
            a.Action,
            a.RegisterId,
            names.Register(a.RegisterId),
            names.Branch(a.BranchId),
            a.UserId,
            names.User(a.UserId),
            a.SellerId,
            a.SellerName ?? names.User(a.SellerId),
            a.AuthorizedById,
            names.User(a.AuthorizedById),
            a.Amount ?? LegacyAmount(a.Details),
            a.Reference,
            a.Reason,
            _host.Hide(a.Details),
            a.Offline,
            a.AfterPreBill,
            _host.Hide(a.Terminal),
            items[a.Id].Select(i => new AntifraudItemDto(i.Code, i.Name, i.Quantity, i.UnitPrice, i.Total)).ToList()))
            .ToList();
        // The rows are in newest-first order, and total is the full filtered count taken before
        // paging.
        return new PagedResult<AntifraudRowDto>(rows, total);
    }

    /// <summary>Totals by action and by person: the owner/supervisor view.</summary>
    public async Task<AntifraudSummaryDto> SummaryAsync(
        Actor actor, AntifraudQuery query, CancellationToken ct = default)
    {
        actor.Require("antifraud.view");
        var q = await FilterAsync(query, ct);

        // Only the needed columns are read. The legacy amount fallback is applied in memory in the
        // next step, because LegacyAmount is a C# regex call.
        var raw = await _data.ListAsync(q.Select(a => new
        {
            a.Action,
            a.UserId,
            a.AuthorizedById,
            a.Amount,
            a.Details,
            a.AfterPreBill,
            a.Offline
        }), ct);

        // The amount falls back to the details text and then to 0 so that every sum below has a
        // value. For example, a null Amount with details "descuento por $1.500" counts as 1500.
        var all = raw
            .Select(a => new
            {
                a.Action,
                a.UserId,
                a.AuthorizedById,
                Amount = a.Amount ?? LegacyAmount(a.Details) ?? 0m,
                a.AfterPreBill,
                a.Offline
            })
            .ToList();
        var names = await NamesAsync(ct);

        // Pre-bills and denied overrides are not staff actions: they are listed
        // by action but kept out of the other totals.
        var actions = all
            .Where(r => r.Action != "restaurant.prebill" && r.Action != "auth.supervisor_denied")
            .ToList();

        // This grouping uses every entry, including pre-bills and denied overrides, and puts the
        // most frequent action first.
        var byAction = all
            .GroupBy(r => r.Action)
            .Select(g => new AntifraudTotalDto(g.Key, g.Count(), g.Sum(r => r.Amount)))
            .OrderByDescending(t => t.Count)
            .ToList();

        // Entries without a user are left out. An unknown user is shown as "Usuario". People are
        // sorted by amount and then by count, and the last value counts the entries someone else
        // authorized.
        var byPerson = actions
            .Where(r => r.UserId.HasValue)
            .GroupBy(r => r.UserId!.Value)
            .Select(g => new AntifraudPersonDto(
                g.Key,
                names.User(g.Key) ?? "Usuario",
                g.Count(),
                g.Sum(r => r.Amount),
                g.Count(r => CrossVoid(r.UserId, r.AuthorizedById))))
            .OrderByDescending(p => p.Amount)
            .ThenByDescending(p => p.Count)
            .ToList();

        // Voids a person applied only because someone else authorized them.
        var crossVoids = actions.Where(r => r.UserId.HasValue && CrossVoid(r.UserId, r.AuthorizedById)).ToList();
        // The null-forgiving operator on AuthorizedById holds because CrossVoid has already
        // required a non-null authorizer. Pairs are sorted by count and then by amount.
        var byPair = crossVoids
            .GroupBy(r => (user: r.UserId!.Value, authorizer: r.AuthorizedById!.Value))
            .Select(g => new AntifraudPairDto(
                g.Key.user,
                names.User(g.Key.user) ?? "Usuario",
                g.Key.authorizer,
                names.User(g.Key.authorizer) ?? "Usuario",
                g.Count(),
                g.Sum(r => r.Amount)))
            .OrderByDescending(p => p.Count)
            .ThenByDescending(p => p.Amount)
            .ToList();

        // Only staff actions count here, so a pre-bill entry itself is never counted as removed
        // after a pre-bill.
        var removed = actions.Where(r => r.AfterPreBill).ToList();
        // The offline count is taken over all entries, so unlike the other totals it includes
        // pre-bills and denied overrides.
        return new AntifraudSummaryDto(
            byAction,
            byPerson,
            byPair,
            actions.Count,
            actions.Sum(r => r.Amount),
            crossVoids.Count,
            crossVoids.Sum(r => r.Amount),
            removed.Count,
            removed.Sum(r => r.Amount),
            all.Count(r => r.Offline));
    }

    /// <summary>The watched operations inside the query's local days (business time zone), narrowed by
    /// each filter the query sets.</summary>
    private async Task<IQueryable<AuditEntry>> FilterAsync(AntifraudQuery query, CancellationToken ct)
    {
        // The business time zone is read on each call, and it sets where each local day begins and
        // ends.
        var timezone = (await _reference.BusinessAsync(ct)).TimeZoneId;
        // A reversed range is swapped, so From = day 10 and To = day 3 searches days 3 through 10.
        var (from, to) = query.To < query.From ? (query.To, query.From) : (query.From, query.To);
        var start = _clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), timezone);
        // The end bound is exclusive and falls at local midnight after the last day. With From =
        // To = day D, the range is D 00:00 up to but not including D+1 00:00, converted to UTC.
        var end = _clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), timezone);
        // A null or empty selection falls back to Watched. A non-empty selection is used as given
        // and is not checked against Watched.
        var actions = query.Actions is { Count: > 0 } chosen ? chosen.ToList() : Watched.ToList();
        var q = _data.Query<AuditEntry>().Where(a => a.OccurredUtc >= start && a.OccurredUtc < end && actions.Contains(a.Action));
        if (query.BranchId is Guid branch) q = q.Where(a => a.BranchId == branch);
        if (query.RegisterId is Guid register) q = q.Where(a => a.RegisterId == register);
        if (query.UserId is Guid user) q = q.Where(a => a.UserId == user);
        if (query.SellerId is Guid seller) q = q.Where(a => a.SellerId == seller);
        if (query.AuthorizedById is Guid by) q = q.Where(a => a.AuthorizedById == by);
        if (query.OnlyAuthorized) q = q.Where(a => a.AuthorizedById != null);
        // Only the Amount column is compared here, so the details-text fallback is not consulted
        // by this filter.
        if (query.MinAmount is decimal min) q = q.Where(a => a.Amount >= min);
        if (query.OnlyAfterPreBill) q = q.Where(a => a.AfterPreBill);
        if (query.OnlyOffline) q = q.Where(a => a.Offline);
        if (!string.IsNullOrWhiteSpace(query.Product))
        {
            // The product text is trimmed. An entry matches when any of its items has exactly that
            // code or a name containing the text.
            var product = query.Product.Trim();
            var items = _data.Query<AuditEntryItem>();
            q = q.Where(a => items.Any(i => i.EntryId == a.Id && (i.Code == product || i.Name.Contains(product))));
        }
        return q;
    }

    /// <summary>Whether an operation is one person applied only because
    /// someone else authorized them. Legacy rows without an
    /// authorizer never count as cross.</summary>
    internal static bool CrossVoid(Guid? user, Guid? by) => by is not null && by != user;

    /// <summary>The supervised amount recorded as text in operations written
    /// before the amount column existed, kept readable for old files.</summary>
    internal static decimal? LegacyAmount(string? details)
    {
        // No details and no match both give null, and the caller then substitutes 0.
        if (details is null) return null;
        var match = LegacyAmountText.Match(details);
        if (!match.Success) return null;
        // Every non-digit is dropped before parsing, so "1.500", "1,500" and "1 500" with a
        // non-breaking space all become 1500.
        return decimal.TryParse(new string(match.Groups[1].Value.Where(char.IsDigit).ToArray()), out var amount)
            ? amount : null;
    }

    /// <summary>
    /// All users, registers and branches are loaded on each call, once per query or summary.
    /// </summary>
    private async Task<Names> NamesAsync(CancellationToken ct)
    {
        var users = (await _data.ListAsync(
            _data.Query<User>().Select(u => new { u.Id, u.DisplayName }), ct))
            .ToDictionary(u => u.Id, u => u.DisplayName);
        var registers = (await _data.ListAsync(
            _data.Query<CashRegister>().Select(r => new { r.Id, r.Name }), ct))
            .ToDictionary(r => r.Id, r => r.Name);
        var branches = (await _data.ListAsync(
            _data.Query<Branch>().Select(b => new { b.Id, b.Name }), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        return new Names(users, registers, branches);
    }

    /// <summary>
    /// The pattern matches the words por, entrada or salida, then an optional dollar sign, then
    /// either digits grouped in threes by dots, commas or non-breaking spaces, or a plain run of
    /// digits.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LegacyAmountText = new(
        @"\b(?:por|entrada|salida)\s+\$?\s*(\d{1,3}(?:[.,\u00a0]\d{3})+|\d+)\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Each lookup returns null both for a null id and for an id that is not in the dictionary.
    /// </summary>
    private sealed record Names(
        Dictionary<Guid, string> Users,
        Dictionary<Guid, string> Registers,
        Dictionary<Guid, string> Branches)
    {
        public string? User(Guid? id) => id is { } i ? Users.GetValueOrDefault(i) : null;
        public string? Register(Guid? id) => id is { } i ? Registers.GetValueOrDefault(i) : null;
        public string? Branch(Guid? id) => id is { } i ? Branches.GetValueOrDefault(i) : null;
    }
}
