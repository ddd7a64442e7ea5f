using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Retail;

public sealed partial class ReportService
{
    /// <summary>
    /// Visão geral da rede consolidada a partir da lente de um único gestor. Uma varredura só,
    /// agrupada em memória.
    /// </summary>
    public async Task<ChainDashboardDto> ChainAsync(Actor actor, CancellationToken ct = default)
    {
        // O ponto de entrada pede `reports.view` para falhar rápido e com a mensagem do domínio
        // quando o ator não tem permissão.
        actor.Require("reports.view");
        var scope = await scopes.ForAsync(actor, ct);

        var timeZone = (await business.BusinessAsync(ct)).TimeZoneId;
        var now = clock.UtcNow;
        var today = DateOnly.FromDateTime(clock.ToLocal(now, timeZone));

        var sales = await SalesInRangeAsync(today, today, timeZone, scope, ct);

        // Comparativo com o mesmo ponto do dia anterior — meia-noite de ontem até `now - 24h`.
        // Comparar dias inteiros puniria quem está olhando no meio do dia, e fora isso o mesmo
        // recorte de hora é o que torna o delta honesto.
        var yesterdayStart = clock.LocalToUtc(today.AddDays(-1).ToDateTime(TimeOnly.MinValue), timeZone);
        var sameTimeYesterday = now.AddDays(-1);
        var yesterday = await db.ListAsync(scope.Of(db
                .ReadOnly<Sale>()
                .Where(s => s.IssuedUtc >= yesterdayStart && s.IssuedUtc < sameTimeYesterday))
            .Select(s => new { s.BranchId, s.Kind, s.Total }), ct);

        // One id per open session, so counting a branch's ids gives its open registers.
        var open = await db.ListAsync(scope.Of(db.Query<CashSession>()
            .Where(s => s.Status == CashSessionStatus.Open))
            .Select(s => s.BranchId), ct);

        // The default branch comes first, then the rest by name.
        var branches = await db.ListAsync(scope.Of(db.Query<Branch>()
            .Where(b => b.DeletedUtc == null)).OrderByDescending(b => b.IsDefault).ThenBy(b => b.Name), ct);

        var rows = branches.Select(b =>
        {
            var mine = sales.Where(s => s.BranchId == b.Id).ToList();
            var tickets = mine.Count(s => s.Kind == SaleKind.Sale);
            return new BranchTodayDto(
                b.Id, b.Name,
                Sales: mine.Sum(s => s.Sign * s.Total),
                Tickets: tickets,
                AverageTicket: tickets == 0 ? 0 : Math.Round(mine.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.Total) / tickets),
                Returns: mine.Where(s => s.Kind == SaleKind.Return).Sum(s => s.Total),
                SalesYesterday: yesterday.Where(s => s.BranchId == b.Id).Sum(s => (s.Kind == SaleKind.Sale ? 1 : -1) * s.Total),
                OpenRegisters: open.Count(id => id == b.Id));
        }).Where(r => r.Sales != 0 || r.Tickets > 0 || r.OpenRegisters > 0
                      || r.SalesYesterday != 0 || branches.Any(b => b.Id == r.BranchId && b.IsActive));

        return new ChainDashboardDto(now, rows.ToList());
    }
}
