using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

public sealed partial class PosService
{
    #region Historial de ventas

    public async Task<PagedResult<SaleSummaryDto>> ListSalesAsync(Actor actor, SalesQuery query, CancellationToken ct)
    {
        var business = await _reference.BusinessAsync(ct);
        var sales = _data.ReadOnly<Sale>();
        // Un vendedor confinado no ve ventas de otra sucursal: se filtra por los ids de las
        // sucursales asignadas a su usuario (lista separada por comas).
        var branchIds = await _data.FirstOrDefaultAsync(_data.Query<User>().Where(u => u.Id == actor.UserId).Select(u => u.BranchIds), ct);
        // An empty or null list leaves the user unrestricted. A malformed id makes Guid.Parse
        // throw, and the whole listing fails.
        if (!string.IsNullOrEmpty(branchIds))
        {
            var allowed = branchIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
            sales = sales.Where(x => allowed.Contains(x.BranchId));
        }
        var edocs = _data.Query<ElectronicDocument>();
        // Day bounds are local midnight in the business time zone, converted to UTC because
        // IssuedUtc is stored in UTC.
        if (query.From is { } from) { var f = _clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), business.TimeZoneId); sales = sales.Where(s => s.IssuedUtc >= f); }
        // The end date is inclusive: the bound is midnight of the next local day, compared with <.
        // For example, To = 10 keeps sales before the start of day 11.
        if (query.To is { } to) { var t = _clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), business.TimeZoneId); sales = sales.Where(s => s.IssuedUtc < t); }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var s = query.Search.Trim().ToUpperInvariant();
            var digits = new string(s.Where(char.IsAsciiDigit).ToArray());
            // Separators are dropped, not parsed: "1.500" and "1,500" both compare as 1500, and
            // "12.50" as 1250. Any other character makes the amount -1, so the total comparison
            // only matches a total of -1.
            var amount = digits.Length > 0 && s.All(static c => char.IsAsciiDigit(c) || c is '.' or ',') && decimal.TryParse(digits, out var a) ? a : -1m;
            sales = sales.Where(x => x.Number.Contains(s) || x.CustomerName.Contains(s) || x.CustomerDocument.StartsWith(s) || x.Total == amount
                || edocs.Any(d => d.SaleId == x.Id && (d.Number.Contains(s) || d.CustomerName.Contains(s) || d.CustomerDocument.StartsWith(s))));
        }
        // The query value is matched to SaleKind by its number, so both enums must keep the same
        // numeric values.
        if (query.Type is { } type) sales = sales.Where(x => (int)x.Kind == (int)(SaleKind)type);
        // Electronica = que la venta tenga un documento electronico asociado.
        if (query.Electronic is { } electronic) sales = electronic
            ? sales.Where(x => edocs.Any(d => d.SaleId == x.Id))
            : sales.Where(x => !edocs.Any(d => d.SaleId == x.Id));
        // This only keeps sales that have a document of that kind. A sale with no electronic
        // document never matches.
        if (query.Kind is { } kind) sales = sales.Where(x => edocs.Any(d => d.SaleId == x.Id && (int)d.Kind == (int)(ElectronicDocumentKind)kind));
        if (query.RegisterId is { } registerId) sales = sales.Where(x => x.RegisterId == registerId);
        if (query.SellerId is { } sellerId) sales = sales.Where(x => x.SellerId == sellerId);
        if (query.BranchId is { } onlyBranch) sales = sales.Where(x => x.BranchId == onlyBranch);
        // Filtro por cajero/vendedor (texto libre, no FK — el ticket guarda el nombre en Sale.UserName).
        if (!string.IsNullOrWhiteSpace(query.Cashier)) { var cashier = query.Cashier.Trim().ToUpperInvariant(); sales = sales.Where(x => x.UserName.Contains(cashier)); }

        // The total counts every filtered sale before paging, so the screen can show the full
        // number of results.
        var total = await _data.CountAsync(sales, ct);
        // A negative Skip is treated as 0, and Take is kept between 1 and 500. Newest sales come
        // first.
        var list = await _data.ListAsync(sales.OrderByDescending(s => s.IssuedUtc).Skip(Math.Max(0, query.Skip)).Take(Math.Clamp(query.Take, 1, 500)), ct);

        // Devoluciones: las notas de credito que revierten ventas de ESTA pagina.
        var ids = list.Select(s => s.Id).ToList();
        var returns = await _data.ListAsync(_data.Query<Sale>()
            .Where(r => r.OriginalSaleId != null && ids.Contains(r.OriginalSaleId.Value))
            .Select(r => new { OriginalSaleId = r.OriginalSaleId!.Value, r.Total }), ct);
        var returned = returns.GroupBy(r => r.OriginalSaleId)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Total));

        // Nro de la nota de credito de cada venta devuelta: la fila del historial la enlaza
        // al detalle (el cajero busca la nota, no la venta original, que es la que muestra).
        var originalIds = list.Where(s => s.Kind is SaleKind.Return && s.OriginalSaleId != null).Select(s => s.OriginalSaleId!.Value).Distinct().ToList();
        var originals = originalIds.Count == 0 ? new Dictionary<Guid, string>() : (await _data.ListAsync(_data.Query<Sale>()
            .Where(o => originalIds.Contains(o.Id))
            .Select(o => new { o.Id, o.Number }), ct)).ToDictionary(o => o.Id, o => o.Number);

        // Nombres de las cajas para mostrar/imprimir. Mapa corto y estable.
        var registers = (await _data.ListAsync(_data.Query<CashRegister>(), ct)).ToDictionary(r => r.Id, r => r.Name);

        // Referencias fiscales: cada venta electronica muestra su numero de factura.
        // Agrupado por venta — puede haber varios documentos por venta (un mapa directo
        // se caeria con excepcion).
        var docs = (await _data.ListAsync(
            edocs.Where(d => ids.Contains(d.SaleId)), ct))
            .GroupBy(d => d.SaleId)
            .ToDictionary(g => g.Key, g => g.First());

        return new PagedResult<SaleSummaryDto>(list.Select(s =>
        {
            var doc = docs.GetValueOrDefault(s.Id);
            return new SaleSummaryDto(s.Id, (SaleType)s.Kind, s.Number, s.IssuedUtc, s.UserName, s.CustomerName, s.Total,
                s.FiscalStatus == FiscalStatus.Internal, returned.GetValueOrDefault(s.Id),
                s.OriginalSaleId is { } oid && originals.TryGetValue(oid, out var onum) ? onum : null,
                s.CustomerDocument, registers.TryGetValue(s.RegisterId, out var rname) ? rname : null,
                (EDocKind?)doc?.Kind, doc?.Number, (EDocStatus?)doc?.Status);
        }).ToList(), total);
    }

    #endregion
}
