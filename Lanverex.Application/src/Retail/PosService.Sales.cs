/*
 * Builds return documents against an earlier sale, opens the cash drawer without a sale, and looks
 * up sales, sessions, drafts, products and discount data for the point-of-sale service.
 * BuildReturnAsync checks authorization, locks the original sale and totals its earlier returns
 * per original line. For each requested line it then checks quantity and serials, works out
 * amounts, adds the line to the new return, and records stock and consumption movements back into
 * the register's warehouse. When a fiscal note is reserved, it supplies the return number and is
 * kept in _reservedNotes under the return's Id. The other methods are lookups that throw
 * AppException when a row is missing, or when a draft belongs to another user.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class PosService
{
    /// <summary>
    /// Returns the unsaved return sale and the authorizer's Id. No SaveChanges call happens here,
    /// so the caller is responsible for persisting the result.
    /// </summary>
    private async Task<(Sale ReturnSale, Guid? AuthorizedBy)> BuildReturnAsync(Actor actor, ReturnRequest request, CashSession session, CancellationToken ct)
    {
        // A request is rejected only when every line is zero or negative. Mixed requests pass, and
        // their non-positive lines are skipped by the filter in the loop below.
        if (request.Lines.Count is 0 || request.Lines.All(l => l.Quantity <= 0))
        {
            throw new AppException(AppErrorKind.Validation, "return.empty", "Indique qué productos se devuelven.");
        }

        var authorizedBy = await _guard.RequireAsync(actor, "sales.void", request.AuthorizationId, "sales.return", ct);
        // Only documents of kind Sale can be the original, so an id that points to an earlier
        // return is reported as not found.
        var original = await _data.FirstOrDefaultAsync(_data.Query<Sale>().Where(s => s.Id == request.OriginalSaleId && s.Kind == SaleKind.Sale), ct)
            ?? throw AppException.NotFound("sale.not_found", "Venta original no encontrada.");
        // The lock is taken before prior returns are read, so the remaining quantities computed
        // below are based on data read under that lock.
        await _data.LockAsync(original, ct);
        var warehouseId = await _reference.WarehouseForRegisterAsync(session.RegisterId, ct);

        // Earlier returns are summed per original line number. For example, a line sold 5 units
        // with returns of 2 and 1 gives Quantity 3, along with the amounts and the set of serials
        // already returned.
        var priors = await _data.ListAsync(_data.Query<Sale>().Where(s => s.OriginalSaleId == original.Id && s.Kind == SaleKind.Return), ct);
        var returned = priors.SelectMany(s => s.Lines)
            .GroupBy(l => l.OriginalLineNo.Value)
            .ToDictionary(g => g.Key, g => (Quantity: g.Sum(l => l.Quantity), Total: g.Sum(l => l.Total), Base: g.Sum(l => l.Base), Gross: g.Sum(l => l.Gross), Liquor: g.Sum(l => l.LiquorTax), Serials: g.SelectMany(l => (l.Serials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).ToHashSet()));

        var reservedNote = await _fiscal.ReserveForReturnAsync(original.Id, session.RegisterId, ct);
        // A reserved fiscal note's number takes precedence. Otherwise the next return-ticket
        // number for the branch is drawn.
        var number = reservedNote?.Number ?? await _numbers.NextForBranchAsync(SeriesKind.ReturnTicket, session.BranchId, ct);
        var ret = new Sale(SaleKind.Return, number, _clock.UtcNow, session.RegisterId, session.Id, actor.UserId, actor.DisplayName, original.CustomerId, original.CustomerName, original.CustomerDocument, original.Id, request.Reason);
        ret.SetSite(session.BranchId, warehouseId);
        ret.SetSeller(original.SellerId, original.SellerName);
        if (original.ReferenceCurrency != null)
        {
            ret.SetCurrencies(original.ReferenceCurrency, original.PriceRateTypeId, original.PriceRate, original.OfficialRate);
        }
        if (reservedNote != null)
        {
            _reservedNotes[ret.Id] = reservedNote;
        }

        foreach (var input in request.Lines.Where(l => l.Quantity > 0))
        {
            var line = original.Lines.FirstOrDefault(l => l.LineNo == input.LineNo)
                ?? throw new AppException(AppErrorKind.Validation, "return.line_invalid", $"La línea {input.LineNo} no existe en la venta.");
            // For a line never returned, this yields a default tuple with zero amounts and null
            // Serials, which the null checks below rely on.
            var already = returned.GetValueOrDefault(line.LineNo);
            var remaining = line.Quantity - already.Quantity;
            // Remaining is the sold quantity minus earlier returns. With 5 sold and 3 returned,
            // asking for 3 fails with 2 remaining.
            if (input.Quantity > remaining)
            {
                throw new AppException(AppErrorKind.Validation, "return.too_much", $"De {line.ProductName} solo quedan {remaining:0.###} por devolver.");
            }

            // La devolución toma la tasa de la línea original. La devolución
            // completa usa los saldos que quedan de la línea, para que el
            // redondeo cuadre con lo cobrado; una parcial se prorratea y se
            // redondea al entero.
            decimal total;
            decimal gross;
            decimal liquorTax;
            // Example: a line total of 100 for 3 units. Returning 1 unit gives round(33.33) = 33,
            // and a second return of 1 gives 33 again. The last unit equals remaining and takes
            // 100 − 66 = 34, so the returns add up exactly to what was charged.
            if (input.Quantity == remaining)
            {
                total = line.Total - already.Total;
                gross = line.Gross - already.Gross;
                liquorTax = line.LiquorTax - already.Liquor;
            }
            else
            {
                // The share is taken against the originally sold quantity, not the remaining one,
                // so every partial return is priced at the same per-unit rate.
                var share = input.Quantity / line.Quantity;
                total = Math.Round(line.Total * share, 0, MidpointRounding.AwayFromZero);
                gross = Math.Round(line.Gross * share, 0, MidpointRounding.AwayFromZero);
                liquorTax = Math.Round(line.LiquorTax * share, 0, MidpointRounding.AwayFromZero);
            }
            // The discount is passed as gross minus total, and the resulting Base is what gets
            // accumulated into returned for later returns.
            var calc = SaleCalculator.Split(gross, gross - total, 0, total, line.TaxPercent, liquorTax);

            var originalSerials = (line.Serials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            IEnumerable<string> lineReturnedSerials = already.Serials ?? new HashSet<string>();
            // Serials on the original line that no earlier return has taken.
            var remainingSerials = originalSerials.Except(lineReturnedSerials).ToList();

            // Sin series indicadas, la devolución completa toma las que quedan
            // por devolver; una parcial no toma ninguna.
            var providedSerials = input.Serials != null && input.Serials.Count > 0
                ? input.Serials.Select(s => s.Trim().ToUpperInvariant()).Where(s => s.Length > 0).ToList()
                : input.Quantity == remaining ? remainingSerials : [];

            // Duplicates are checked after trimming and upper-casing, so " ab1" and "AB1" count as
            // the same serial.
            var repeated = providedSerials.GroupBy(s => s).FirstOrDefault(g => g.Count() > 1);
            if (repeated != null)
            {
                throw new AppException(AppErrorKind.Validation, "return.serial_repeated", "La serie " + repeated.Key + " está repetida en la devolución.");
            }
            // Checked before the not-sold test, because serials already returned are also excluded
            // from remainingSerials and would otherwise get the less specific message.
            var alreadyReturned = providedSerials.FirstOrDefault(s => already.Serials?.Contains(s) == true);
            if (alreadyReturned != null)
            {
                throw new AppException(AppErrorKind.Validation, "return.serial_already_returned", $"La serie {alreadyReturned} de {line.ProductName} ya se devolvió sobre esta venta.");
            }
            var notSold = providedSerials.Except(remainingSerials).FirstOrDefault();
            if (notSold != null)
            {
                throw new AppException(AppErrorKind.Validation, "return.serial_not_sold", $"La serie {notSold} no se vendió en {original.Number} como {line.ProductName}. Revise la serie del equipo que trae el cliente.");
            }

            // Un producto con serie exige una serie por cada unidad devuelta.
            var product = await RequireProductAsync(line.ProductId, ct);
            // The count of serials must equal the returned quantity exactly. For example,
            // returning 2 units of a tracked product with one serial fails.
            if (product.TracksSerials && providedSerials.Count != input.Quantity)
            {
                throw new AppException(AppErrorKind.Validation, "return.serials", "Indique las series devueltas de " + product.Name + ".");
            }
            // If the tax code is no longer in the catalog, a TaxRate is rebuilt from the code,
            // kind and percent stored on the original line.
            var tax = await _data.FirstOrDefaultAsync(_data.Query<TaxRate>().Where(t => t.Code == line.TaxCode), ct)
                ?? new TaxRate(line.TaxCode, line.TaxCode, line.TaxKind, line.TaxPercent);
            ret.AddLine(product, tax, input.Quantity, line.UnitPrice, calc, line.LineNo, line.Unit, line.Factor, providedSerials.Count > 0 ? string.Join(',', providedSerials) : null, line.UnitCost);
            // Updating returned here means a second request entry for the same LineNo sees this
            // quantity and these serials, so duplicate entries cannot exceed what was sold.
            returned[line.LineNo] = (already.Quantity + input.Quantity, already.Total + total, already.Base + calc.Base, already.Gross + gross, already.Liquor + liquorTax, (already.Serials ?? new HashSet<string>()).Concat(providedSerials).ToHashSet());
            // La unidad vuelve al almacén al costo unitario neto del consumo, y
            // el consumo de la línea también se devuelve.
            var consumptionCost = ConsumptionCost(line.Consumption);
            // Converts cost into the stock unit. A zero Factor keeps the line's unit cost as is,
            // avoiding division by zero.
            var unitCost = line.Factor == 0 ? line.UnitCost : line.UnitCost / line.Factor;
            // The stock quantity is in stock units (quantity × Factor). The entry cost is the unit
            // cost minus the consumption cost, floored at 0.
            await RecordSaleStockAsync(product, warehouseId, input.Quantity * line.Factor, number, ret.Id, actor.UserId, providedSerials, null, MovementType.SaleReturn, ct, Math.Max(0, unitCost - consumptionCost));
            if (!string.IsNullOrEmpty(line.Consumption))
            {
                await RecordConsumptionAsync(line.Consumption, warehouseId, input.Quantity * line.Factor, number, ret.Id, actor.UserId, MovementType.SaleReturn, ct);
            }
        }
        return (ret, authorizedBy);
    }

    /// <summary>
    /// Abre la gaveta sin venta: exige autorización y motivo, y queda en la bitácora.
    /// </summary>
    public async Task OpenDrawerAsync(Actor actor, OpenDrawerRequest request, CancellationToken ct = default)
    {
        // Authorization is checked before the reason, so an unauthorized actor is refused even
        // when no reason is given.
        var authorizedBy = await _guard.RequireAsync(actor, "drawer.open-no-sale", request.AuthorizationId, "drawer.open_no_sale", ct);
        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            throw new AppException(AppErrorKind.Validation, "drawer.reason_required", "Indique el motivo.");
        }
        _audit.Add(new AuditEntry(_clock.UtcNow, "drawer.open_no_sale", actor.UserId, authorizedBy, actor.Terminal, request.Reason.Trim())
            .With(AuditPlaces.Context(await AuditPlaces.ForAsync(_data, null, actor.UserId, ct), null, null, null, null, request.Reason)));
        // The audit entry is persisted only by this save.
        await _uow.SaveChangesAsync(ct);
    }

    public async Task<SaleDto> GetSaleAsync(Guid id, CancellationToken ct = default)
    {
        var sale = await _data.FirstOrDefaultAsync(_data.Query<Sale>().Where(s => s.Id == id), ct)
            ?? throw AppException.NotFound("sale.not_found", "Documento no encontrado.");
        return await ToDtoAsync(sale, ct);
    }

    public async Task<SaleDto> GetSaleByNumberAsync(string number, CancellationToken ct = default)
    {
        // Numbers are matched trimmed and upper-cased, so stored numbers are expected in upper
        // case.
        var normalized = number.Trim().ToUpperInvariant();
        var sale = await _data.FirstOrDefaultAsync(_data.Query<Sale>().Where(s => s.Number == normalized), ct)
            ?? throw AppException.NotFound("sale.not_found", $"No existe el documento {normalized}.");
        return await ToDtoAsync(sale, ct);
    }

    // Encuentra el turno abierto de la caja.
    internal async Task<CashSession> OpenSessionForRegisterAsync(Guid registerId, CancellationToken ct)
    {
        // Throws Conflict rather than NotFound, because a missing open session is a state problem,
        // not a missing record.
        return await _data.FirstOrDefaultAsync(
            _data.Query<CashSession>().Where(s => s.RegisterId == registerId && s.Status == CashSessionStatus.Open), ct)
            ?? throw AppException.Conflict("cash.no_session", "La caja no tiene un turno abierto. Ábrala para vender.");
    }

    internal async Task<Domain.Sales.SaleDraft> RequireDraftAsync(Actor actor, Guid draftId, CancellationToken ct)
    {
        // The permission check comes first, and then only the draft's own user may use it; any
        // other user gets Forbidden even when the draft exists.
        actor.Require("sales.create");
        var draft = await _data.FirstOrDefaultAsync(_data.Query<Domain.Sales.SaleDraft>().Where(d => d.Id == draftId), ct);
        if (draft is null)
        {
            throw AppException.NotFound("sale.draft_not_found", "La venta ya no existe.");
        }
        if (draft.UserId != actor.UserId)
        {
            throw AppException.Forbidden("sale.draft_other_user", "Esta venta la está atendiendo otro usuario.");
        }
        return draft;
    }

    private async Task<Product> RequireProductAsync(Guid id, CancellationToken ct) =>
        await _data.FirstOrDefaultAsync(_data.Query<Product>().Where(p => p.Id == id), ct)
            ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");

    private async Task<decimal> LineDiscountPercentAsync(Domain.Sales.SaleDraft draft, Guid lineId, Discount discount, CancellationToken ct)
    {
        var line = draft.Line(lineId);
        var country = await _reference.CountryAsync(ct);
        // Gross is quantity × unit price, rounded with the country profile. For example, a gross
        // of 200 with a discount amount of 15 yields 7.5 percent, rounded to two decimals; a zero
        // gross yields 0.
        var gross = country.Profile.Rounding.Round(line.Quantity * line.UnitPrice);
        return gross == 0 ? 0 : Math.Round(discount.AmountOver(gross, country.Profile.Rounding) * 100 / gross, 2);
    }

    private async Task<Guid?> AuthorizerAsync(Domain.Sales.SaleDraft draft, CancellationToken ct)
    {
        // La autorización va en el registro del detalle; uno sin punto de
        // aprobación no se pregunta por su Id.
        var ids = draft.Lines.Select(l => l.DiscountAuthorizationId).Concat(draft.Lines.Select(l => l.PriceAuthorizationId)).Append(draft.TotalDiscountAuthorizationId)
            .OfType<Guid>().ToList();
        if (ids.Count == 0) return null;
        // Only the first matching audit entry is used, with no ordering, so when several approvals
        // exist, which authorizer is returned is not determined.
        var entry = await _data.FirstOrDefaultAsync(_data.Query<AuditEntry>().Where(a => ids.Contains(a.Id)), ct);
        return entry?.AuthorizedById;
    }

    /// <summary>
    /// Carga las líneas del borrador en orden, con sus productos e impuestos.
    /// </summary>
    internal async Task<(List<Domain.Sales.SaleDraftLine> Lines, Dictionary<Guid, Product> Products, Dictionary<Guid, TaxRate> Taxes)> LoadLinesAsync(Domain.Sales.SaleDraft draft, CancellationToken ct)
    {
        // Lines come back in Position order. Products and taxes are keyed by Id, and a product or
        // tax missing from the database is simply absent from its dictionary.
        var lines = draft.Lines.OrderBy(l => l.Position).ToList();
        var ids = lines.Select(l => l.ProductId).Distinct().ToList();
        var products = (await _data.ListAsync(_data.Query<Product>().Where(p => ids.Contains(p.Id)), ct))
            .ToDictionary(p => p.Id);
        var taxIds = products.Values.Select(p => p.TaxRateId).Distinct().ToList();
        var taxes = (await _data.ListAsync(_data.Query<TaxRate>().Where(t => taxIds.Contains(t.Id)), ct))
            .ToDictionary(t => t.Id);
        return (lines, products, taxes);
    }
}
