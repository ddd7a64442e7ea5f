/*
 * Lists the open, non-empty sales drafts of one cash session that are not tied to a dining order,
 * oldest first, as summary rows. Register and user names are fetched in two batched queries and
 * joined in memory, while each draft's total comes from ToDtoAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Reporting;
using Lanverex.Application.Setup;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Retail;

public sealed partial class PosService
{
    public async Task<IReadOnlyList<OpenDraftDto>> ListDraftsAsync(Guid sessionId, Actor actor, CancellationToken ct)
    {
        actor.Require("sales.create");
        // Session, status and the dining-order check are filtered in the query, while drafts
        // without lines are dropped only after loading, so empty carts never appear.
        var drafts = (await _data.ListAsync(_data.Query<SaleDraft>()
            .Where(d => d.CashSessionId == sessionId && d.Status == DraftStatus.Active && d.DiningOrderId == null), ct))
            .Where(d => d.Lines.Count > 0)
            .OrderBy(d => d.CreatedUtc)
            .ToList();
        // Returning early skips both name lookups when no draft qualifies.
        if (drafts.Count == 0) return Array.Empty<OpenDraftDto>();
        var userIds = drafts.Select(d => d.UserId).Distinct().ToList();
        var userNames = await _data.ListAsync(_data.Query<Lanverex.Domain.Users.User>()
            .Where(u => userIds.Contains(u.Id))
            .Select(u => new { u.Id, u.DisplayName }), ct);
        var userById = userNames.ToDictionary(u => u.Id, u => u.DisplayName);
        var registerIds = drafts.Select(d => d.RegisterId).Distinct().ToList();
        var registerNames = await _data.ListAsync(_data.Query<CashRegister>()
            .Where(r => registerIds.Contains(r.Id))
            .Select(r => new { r.Id, r.Name }), ct);
        var registerById = registerNames.ToDictionary(r => r.Id, r => r.Name);

        var rows = new List<OpenDraftDto>();
        foreach (var d in drafts)
        {
            // The full conversion runs once per draft, but only its Total is used here.
            var dto = await ToDtoAsync(d, ct);
            rows.Add(new OpenDraftDto(
                d.Id,
                registerById.GetValueOrDefault(d.RegisterId, ""),
                userById.GetValueOrDefault(d.UserId, ""),
                d.CreatedUtc,
                d.UpdatedUtc,
                d.Lines.Count,
                dto.Total,
                IsMine: d.UserId == actor.UserId));
        }
        return rows;
    }
}
