/*
 * Detects possible cash-register fraud by counting, for each person and shift, returns, sensitive
 * audited actions, edits made after the pre-bill and authorizations from another person, then
 * compares each count with the configured limits. The rules live as JSON on the business record,
 * where null or blank means the built-in defaults. The sweep in CheckAsync turns each count over
 * its limit into a FraudAlert, or updates the one already stored for the same shift, person and
 * pattern. It saves, notifies the owner only about new alerts, and marks them notified when the
 * notification went out. Managers can then list the alerts, review them and edit the limits, and
 * each of those calls first requires the "antifraud.view" permission.
 */
using System.Text.Json;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Alertas de fraude y reglas para revisarlas. El barrido cruza las devoluciones, anulaciones, cancelaciones,
/// rebajas de cantidad, descuentos y autorizaciones de cada persona con lo que pasó en el turno y marca lo que
/// pasa del límite de las reglas. Las reglas se guardan en <c>BusinessProfile.FraudRules</c>.
/// </summary>
public sealed partial class FraudService(
    IDataStore data,
    IUnitOfWork uow,
    IClock clock,
    ReferenceData reference,
    OwnerAlertService owner,
    IAuditLog audit)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so stored rules round-trip
    /// with the same options in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Maps each audited action to the pattern it counts toward. Actions not listed here can still
    /// count in the after-pre-bill list below.
    /// </summary>
    private static readonly Dictionary<string, FraudPattern> Actions = new()
    {
        ["sales.discount"] = FraudPattern.Discounts,
        ["drawer.open_no_sale"] = FraudPattern.DrawerNoSale,
        ["sales.line_removed"] = FraudPattern.LinesRemoved,
        ["sales.price_change"] = FraudPattern.PriceChanges,
        ["restaurant.item_voided"] = FraudPattern.VoidedItems,
        ["restaurant.courtesy"] = FraudPattern.Courtesies,
        ["sales.draft_cancelled"] = FraudPattern.DraftsCancelled,
        ["sales.quantity_reduced"] = FraudPattern.QuantityReduced,
    };

    // Acciones que cuentan aparte cuando se hacen después de imprimir la precuenta.
    private static readonly List<string> AfterPreBillActions =
    [
        "sales.line_removed", "sales.quantity_reduced",
        "sales.draft_cancelled", "restaurant.item_voided",
        "restaurant.courtesy", "restaurant.item_removed",
        "restaurant.quantity_reduced", "restaurant.order_cancelled",
        "restaurant.items_moved",
    ];

    /// <summary>
    /// Plain list of the mapped actions, used by the audit query to filter by action name.
    /// </summary>
    private static readonly List<string> ActionKeys = [.. Actions.Keys];

    public async Task<FraudRulesDto> GetRulesAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("antifraud.view");
        // Corrupt stored JSON falls back to the defaults here so the screen still opens, while
        // CheckAsync refuses to run on it.
        return TryRules((await reference.BusinessAsync(ct)).FraudRules) ?? new FraudRulesDto(true, 3, 10, 3, 10, 5, 5, 5, 3, 10, 1, 5);
    }

    public async Task<FraudRulesDto> SaveRulesAsync(Actor actor, FraudRulesDto rules, CancellationToken ct = default)
    {
        actor.Require("antifraud.view");
        // Every limit must be within 0 to 1000, and 0 switches that pattern off. The Enabled flag
        // is not validated.
        if (new[] { rules.MaxReturns, rules.MaxDiscounts, rules.MaxDrawerNoSale, rules.MaxLinesRemoved,
                rules.MaxPriceChanges, rules.MaxVoidedItems, rules.MaxCourtesies, rules.MaxDraftsCancelled,
                rules.MaxQuantityReduced, rules.MaxAfterPreBill, rules.MaxSameAuthorizer }
            .Any(l => l < 0 || l > 1000))
        {
            throw new AppException(AppErrorKind.Validation, "fraud.limits", "Cada límite debe estar entre 0 (no se vigila) y 1.000.");
        }

        var business = await reference.BusinessAsync(ct);
        // The previous rules are read before overwriting, so the change list below can compare the
        // old and new values.
        var before = TryRules(business.FraudRules) ?? new FraudRulesDto(true, 3, 10, 3, 10, 5, 5, 5, 3, 10, 1, 5);
        // Rules equal to the defaults are stored as null, which TryRules reads back as the
        // defaults.
        business.SetFraudRules(rules == new FraudRulesDto(true, 3, 10, 3, 10, 5, 5, 5, 3, 10, 1, 5) ? null : JsonSerializer.Serialize(rules, Json));

        // Even when nothing changed, an audit entry is still written, with null details.
        var changes = Changes(before, rules);
        audit.Add(new AuditEntry(clock.UtcNow, "security.fraud_rules", actor.UserId, null, actor.Terminal,
            changes.Count == 0 ? null : string.Join("; ", changes), null));
        // Saving happens before notifying, so a failed notification cannot undo the new rules.
        await uow.SaveChangesAsync(ct);
        if (changes.Count > 0)
        {
            // Notification failures are swallowed and cancellation still propagates; the rules are
            // already saved at this point.
            try
            {
                await owner.NotifyAsync("Cambiaron las reglas de Antifraude",
                    $"{actor.DisplayName} cambió las reglas de alertas:\n" + string.Join("\n", changes), ct);
            }
            catch (Exception e) when (e is not OperationCanceledException) { }
        }
        return rules;
    }

    /// <summary>Las alertas guardadas, de la más reciente a la más antigua.</summary>
    public async Task<IReadOnlyList<FraudAlertDto>> ListAsync(
        Actor actor, DateOnly from, DateOnly to, bool pendingOnly, CancellationToken ct = default)
    {
        actor.Require("antifraud.view");
        // A reversed range is swapped rather than rejected.
        if (to < from)
        {
            (from, to) = (to, from);
        }
        var timezone = (await reference.BusinessAsync(ct)).TimeZoneId;
        // Local day bounds become UTC in the business time zone; for from equal to to, the window
        // runs from that local midnight up to, but not including, the next one.
        var start = clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), timezone);
        var end = clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), timezone);
        // The date filter uses the detection time, while the ordering below uses the last update,
        // so a recently updated old alert appears near the top.
        IQueryable<FraudAlert> query = data.Query<FraudAlert>().Where(a => a.DetectedUtc >= start && a.DetectedUtc < end);
        if (pendingOnly)
        {
            // Pending means not yet reviewed.
            query = query.Where(a => a.ReviewedUtc == null);
        }
        return (await data.ListAsync(query.OrderByDescending(a => a.UpdatedUtc), ct)).Select(ToDto).ToList();
    }

    /// <summary>Marca una alerta como revisada, con la nota de quien la revisó.</summary>
    public async Task<FraudAlertDto> ReviewAsync(Actor actor, Guid id, ReviewFraudAlertRequest request, CancellationToken ct = default)
    {
        actor.Require("antifraud.view");
        var alert = await data.FirstOrDefaultAsync(data.Query<FraudAlert>().Where(a => a.Id == id), ct)
            ?? throw AppException.NotFound("fraud.not_found", "La alerta no existe.");
        // Reviewing again overwrites the reviewer and note only as far as FraudAlert.Review does;
        // the audit entry records the note given now.
        alert.Review(actor.DisplayName, request.Note, clock.UtcNow);
        audit.Add(new AuditEntry(clock.UtcNow, "security.fraud_reviewed", actor.UserId, null, actor.Terminal,
            $"{FraudLabels.Of((FraudPatternKind)alert.Pattern)} de {alert.UserName}: {request.Note}", null));
        await uow.SaveChangesAsync(ct);
        return ToDto(alert);
    }

    /// <summary>Lanza el barrido a pedido desde el panel.</summary>
    public async Task<int> CheckNowAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("antifraud.view");
        // Returns the number of new alerts created by the sweep.
        return await CheckAsync(ct);
    }

    /// <summary>
    /// El barrido: recorre los turnos abiertos y los cerrados en las últimas 24 horas y les cuenta, por
    /// persona, las devoluciones, las acciones sensibles, los cambios después de la precuenta y las
    /// autorizaciones. Lo que pasa del límite queda como alerta; si la alerta ya existía, se actualiza.
    /// </summary>
    public async Task<int> CheckAsync(CancellationToken ct = default)
    {
        var business = await reference.BusinessAsync(ct);
        // Unlike GetRulesAsync, corrupt rules make the sweep throw a conflict instead of running
        // with defaults.
        var rules = Rules(business.FraudRules);
        if (!rules.Enabled)
        {
            return 0;
        }
        var now = clock.UtcNow;
        // Closed shifts are checked only for 24 hours after closing; open shifts are checked no
        // matter how old they are.
        var since = now.AddHours(-24);
        var sessions = await data.ListAsync(data.Query<CashSession>()
            .Where(s => s.Status == CashSessionStatus.Open || s.ClosedUtc != null && s.ClosedUtc >= since), ct);
        if (sessions.Count == 0)
        {
            return 0;
        }
        var registers = (await data.ListAsync(data.Query<CashRegister>(), ct))
            .ToDictionary(r => r.Id, r => r.Name);
        var people = (await data.ListAsync(data.Query<Lanverex.Domain.Users.User>(), ct))
            .ToDictionary(u => u.Id, u => u.DisplayName);
        var ids = sessions.Select(s => s.Id).ToList();
        // Keyed by shift, person and pattern, which assumes at most one stored alert per key; a
        // duplicate would make ToDictionary throw.
        var existing = (await data.ListAsync(data.Query<FraudAlert>().Where(a => ids.Contains(a.CashSessionId)), ct))
            .ToDictionary(a => (a.CashSessionId, a.UserId, a.Pattern));
        var alerts = new List<FraudAlert>();
        foreach (var session in sessions)
        {
            // An open shift is measured up to the sweep time.
            var end = session.ClosedUtc ?? now;
            var sessionId = session.Id;
            var sales = await data.ListAsync(data.Query<Sale>()
                .Where(s => s.CashSessionId == session.Id)
                .Select(s => new { s.UserId, s.Kind, s.Total }), ct);
            // The shift opener is included even without sales, so that person's untied events are
            // counted too.
            var personaIds = sales.Select(s => s.UserId).Append(session.OpenedById).Distinct().ToList();
            // Los eventos atados al turno y, sin turno, los de sus personas dentro del horario del turno.
            var events = await data.ListAsync(data.Query<AuditEntry>()
                .Where(a => a.UserId != null
                    && (a.CashSessionId == sessionId || a.CashSessionId == null
                        && a.OccurredUtc >= session.OpenedUtc && a.OccurredUtc <= end
                        && personaIds.Contains(a.UserId!.Value)))
                .Where(a => ActionKeys.Contains(a.Action) || AfterPreBillActions.Contains(a.Action) || a.AuthorizedById != null)
                .Select(a => new { UserId = a.UserId!.Value, a.Action, a.Amount, a.AfterPreBill, a.AuthorizedById }), ct);
            // Returns count by number of return sales, and the amount is the sum of their totals.
            foreach (var grouped in sales
                .Where(s => s.Kind == SaleKind.Return)
                .GroupBy(s => s.UserId))
            {
                Consider(session.Id, session.RegisterId, grouped.Key, FraudPattern.Returns, grouped.Count(), grouped.Sum(s => s.Total));
            }
            // An event whose action is also in the after-pre-bill list counts here as well as in
            // the after-pre-bill loop.
            foreach (var grouped in events
                .Where(e => Actions.ContainsKey(e.Action))
                .GroupBy(e => (e.UserId, Pattern: Actions[e.Action])))
            {
                // Events with no amount add zero to the sum.
                Consider(session.Id, session.RegisterId, grouped.Key.UserId, grouped.Key.Pattern, grouped.Count(), grouped.Sum(e => e.Amount ?? 0));
            }
            // Las modificaciones posteriores a la precuenta se cuentan aparte.
            foreach (var grouped in events
                .Where(e => e.AfterPreBill && AfterPreBillActions.Contains(e.Action))
                .GroupBy(e => e.UserId))
            {
                // An event counts here only when it is both flagged after the pre-bill and one of
                // the listed actions.
                Consider(session.Id, session.RegisterId, grouped.Key, FraudPattern.AfterPreBill,
                    grouped.Count(), grouped.Sum(e => e.Amount ?? 0));
            }
            // Autorizaciones firmadas por otra persona: a cada persona se le cuentan las del supervisor que más le firmó.
            foreach (var grouped in events
                .Where(e => e.AuthorizedById != null && e.UserId != e.AuthorizedById
                    && e.Action != "auth.supervisor_authorized")
                .GroupBy(e => e.UserId))
            {
                // Picks the authorizer with the most events for this person; on a tie the first
                // group found wins. Example: 4 events by one supervisor and 2 by another give
                // count 4, which with a limit of 3 raises an alert.
                var mostLines = grouped.GroupBy(e => e.AuthorizedById).OrderByDescending(p => p.Count()).First();
                Consider(session.Id, session.RegisterId, grouped.Key, FraudPattern.SameAuthorizer,
                    mostLines.Count(), mostLines.Sum(e => e.Amount ?? 0));
            }
        }
        // Saves new and updated alerts before notifying, so they persist even if the notification
        // fails.
        await uow.SaveChangesAsync(ct);
        if (alerts.Count > 0)
        {
            // Only newly created alerts are listed; updated ones are not sent again.
            var lines = string.Join("\n", alerts.Select(a =>
                $"• {a.UserName} ({a.RegisterName}): {a.Count} {FraudLabels.Of((FraudPatternKind)a.Pattern).ToLowerInvariant()} en el turno (límite {a.Threshold})"
                + (a.Amount > 0 ? $", {a.Amount:N0} pesos" : "")));
            var notified = await owner.NotifyAsync("Posible fraude en la caja",
                $"{business.TradeName ?? business.Name}: revise en Reportes › Alertas de fraude.\n{lines}", ct);
            // Alerts are marked notified when either flag returned by NotifyAsync is true.
            if (notified.Item1 || notified.Item2)
            {
                foreach (var alert in alerts)
                {
                    alert.MarkNotified(clock.UtcNow);
                }
                await uow.SaveChangesAsync(ct);
            }
        }
        return alerts.Count;

        // Local function that shares the rules, lookups, existing alerts, sweep time and new-alert
        // list of CheckAsync.
        void Consider(Guid sessionId, Guid registerId, Guid userId, FraudPattern pattern, int count, decimal amount)
        {
            var threshold = Limit(rules, pattern);
            // A limit of 0 disables the pattern, and the count must exceed the limit strictly:
            // with a limit of 3, a count of 3 passes and a count of 4 raises an alert.
            if (threshold <= 0 || count <= threshold)
            {
                return;
            }
            if (existing.TryGetValue((sessionId, userId, pattern), out var alert))
            {
                // An existing alert changes only when its count changed, and then it also takes
                // the current limit and amount.
                if (alert.Count != count)
                {
                    alert.Update(count, threshold, amount, now);
                }
            }
            else
            {
                alert = new FraudAlert(
                    sessionId,
                    registers.GetValueOrDefault(registerId, "CAJA"),
                    userId,
                    people.GetValueOrDefault(userId, "USUARIO"),
                    pattern, count, threshold, amount, now);
                data.Add(alert);
                alerts.Add(alert);
            }
        }
    }

    /// <summary>
    /// Builds human-readable change lines for the audit entry and the owner message.
    /// </summary>
    private static List<string> Changes(FraudRulesDto before, FraudRulesDto after)
    {
        var changes = new List<string>();
        if (before.Enabled != after.Enabled)
        {
            changes.Add(after.Enabled ? "Alertas activadas" : "Alertas DESACTIVADAS");
        }
        foreach (var pattern in Enum.GetValues<FraudPattern>())
        {
            var was = Limit(before, pattern);
            var now = Limit(after, pattern);
            if (was != now)
            {
                // Patterns with no limit mapped compare as 0 on both sides, so they never show a
                // change.
                changes.Add($"{FraudLabels.Of((FraudPatternKind)pattern)}: {was} → {now}" + (now == 0 ? " (no se vigila)" : ""));
            }
        }
        return changes;
    }

    private static FraudAlertDto ToDto(FraudAlert a) => new(
        a.Id, a.DetectedUtc, a.UpdatedUtc, a.RegisterName, a.UserName, (FraudPatternKind)a.Pattern,
        FraudLabels.Of((FraudPatternKind)a.Pattern), a.Count, a.Threshold, a.Amount, a.NotifiedUtc != null,
        a.ReviewedUtc, a.ReviewedBy, a.ReviewNote);

    /// <summary>
    /// Any pattern without a mapped field yields 0, which the sweep treats as not watched.
    /// </summary>
    private static int Limit(FraudRulesDto rules, FraudPattern pattern) => pattern switch
    {
        FraudPattern.Returns => rules.MaxReturns,
        FraudPattern.Discounts => rules.MaxDiscounts,
        FraudPattern.DrawerNoSale => rules.MaxDrawerNoSale,
        FraudPattern.LinesRemoved => rules.MaxLinesRemoved,
        FraudPattern.PriceChanges => rules.MaxPriceChanges,
        FraudPattern.VoidedItems => rules.MaxVoidedItems,
        FraudPattern.Courtesies => rules.MaxCourtesies,
        FraudPattern.DraftsCancelled => rules.MaxDraftsCancelled,
        FraudPattern.QuantityReduced => rules.MaxQuantityReduced,
        FraudPattern.AfterPreBill => rules.MaxAfterPreBill,
        FraudPattern.SameAuthorizer => rules.MaxSameAuthorizer,
        _ => 0,
    };

    internal static FraudRulesDto Rules(string? json) =>
        TryRules(json) ?? throw AppException.Conflict("fraud.rules_invalid",
            "Las reglas de alertas de fraude guardadas están dañadas. Ábralas en Alertas de fraude › Reglas de alertas y guárdelas de nuevo.");

    private static FraudRulesDto? TryRules(string? json)
    {
        // Missing rules mean the defaults, not an error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new FraudRulesDto(true, 3, 10, 3, 10, 5, 5, 5, 3, 10, 1, 5);
        }
        try
        {
            return JsonSerializer.Deserialize<FraudRulesDto>(json, Json);
        }
        catch (JsonException)
        {
            // Only JSON syntax or type errors give null; callers decide whether to fall back or
            // throw.
            return null;
        }
    }
}
