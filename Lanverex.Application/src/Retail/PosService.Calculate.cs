using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Scales;

namespace Lanverex.Application.Retail;

public sealed partial class PosService
{

    /// <summary>
    /// Una línea a la medida del motor: la cantidad y el precio tal como entraron, el descuento (con la
    /// promoción, si la hay), la tarifa del IVA que indica el producto y, si se factura, el impuesto al
    /// licor por unidad del empaque.
    /// </summary>
    internal static CalcLine ToCalcLine(SaleDraftLine l, Product p,
        IReadOnlyDictionary<Guid, TaxRate> taxes, decimal promotion = 0m, RoundingPolicy? policy = null,
        bool invoiceLiquorTax = true)
    {
        var discount = l.Discount;
        // Without a rounding policy the promotion is ignored and the line keeps only its own
        // discount.
        if (promotion > 0 && policy is not null)
        {
            // The promotion and the line's own discount become one amount. The own discount is
            // taken over what is left of the rounded gross after the promotion, never below zero.
            // The sum is capped at the gross. For example, a 12,000 promotion on a 10,000 gross
            // gives a 10,000 discount.
            var gross = policy.Round(l.Quantity * l.UnitPrice);
            var extra = l.Discount.AmountOver(Math.Max(0, gross - promotion), policy);
            discount = new Discount(DiscountKind.Amount, Math.Min(gross, promotion + extra));
        }
        // The product's tax rate must be in the dictionary or this throws. The liquor tax is per
        // unit of the package, so it is multiplied by the line factor.
        return new CalcLine(l.Quantity, l.UnitPrice, discount,
            taxes[p.TaxRateId].Percent,
            invoiceLiquorTax && p.HasLiquorTax ? p.LiquorTaxPerUnit * l.Factor : 0);
    }

    /// <summary>La venta tal como se emitió sin red, con sus descuentos e impuestos.</summary>
    private static PricedDraft AsCharged(IReadOnlyList<SaleDraftLine> lines, OfflineIssue offline,
        RoundingPolicy rounding)
    {
        var calc = SaleCalculator.Calculate(lines.Select((l, i) =>
        {
            // Offline lines are matched by position, so both lists must have the same count and
            // order.
            var o = offline.Lines[i];
            return new CalcLine(l.Quantity, l.UnitPrice,
                o.Discount > 0 ? new Discount(DiscountKind.Amount, o.Discount) : Discount.None,
                o.TaxPercent, o.LiquorTaxPerUnit * l.Factor);
        }).ToList(), Discount.None, rounding);
        // Discounts were already fixed when the sale was issued offline. Every line gets a zero
        // promotion result, one per line, so the counts stay aligned.
        return new PricedDraft(calc, new Lanverex.Domain.Sales.PromoResult(lines.Select(_ =>
            new Lanverex.Domain.Sales.PromoLineResult(0, 0, null)).ToList(), 0, null), null);
    }

    /// <summary>Calcula una venta en curso con todas sus promociones; puede llamarse antes de crearla o cobrarla.</summary>
    internal async Task<CalcResult> CalculateAsync(SaleDraft draft, CancellationToken ct,
        Discount? totalOverride = null)
    {
        var (lines, products, taxes) = await LoadLinesAsync(draft, ct);
        return (await PriceAsync(draft, lines, products, taxes, ct, totalOverride)).Calc;
    }

    /// <summary>
    /// Coloca (o retira) el cupón en la venta. El código se comprueba aquí.
    /// </summary>
    public async Task<DraftDto> SetCouponAsync(Actor actor, Guid draftId, string? code,
        CancellationToken ct = default)
    {
        var draft = await RequireDraftAsync(actor, draftId, ct);

        Guid? couponId = null;
        if (!string.IsNullOrWhiteSpace(code))
        {
            // Codes are matched trimmed and in upper case. A null or blank code removes the
            // coupon.
            var clean = code.Trim().ToUpperInvariant();
            var coupon = await _data.FirstOrDefaultAsync(_data.Query<Coupon>().Where(c =>
                    c.Code == clean && c.DeletedUtc == null), ct)
                ?? throw AppException.NotFound("coupon.not_found", $"No existe el cupón {clean}.");
            couponId = coupon.Id;
        }

        draft.SetCoupon(couponId, _clock.UtcNow);
        await _uow.SaveChangesAsync(ct);
        return await ToDtoAsync(draft, ct);
    }

    private async Task<(CurrencyInfoDto Currency, decimal Amount, decimal Rate, bool Stale)?>
        ReferenceTotalAsync(SaleDraft draft, decimal legalTotal, CancellationToken ct)
    {
        PriceConversion conversion;
        // If the conversion cannot be read, the reference total is left out instead of failing the
        // checkout.
        try { conversion = await _reference.PriceConversionAsync(draft.PriceListId, ct); }
        catch (AppException) { return null; }
        if (!conversion.Converts) { return null; }
        var code = conversion.ReferenceCurrency;
        var currency = await _data.FirstOrDefaultAsync(_data.Query<Currency>().Where(c =>
            c.Code == code && c.DeletedUtc == null), ct);
        // An unknown currency code still shows, using the code as name and symbol, with 2
        // decimals.
        var info = currency is null
            ? new CurrencyInfoDto(code, code, code, 2)
            : new CurrencyInfoDto(currency.Code, currency.Name, currency.Symbol, currency.Decimals);
        return (info, CurrencyMath.FromLegal(legalTotal, conversion.Rate, info.Decimals),
            conversion.Rate, conversion.IsStale);
    }

    private async Task SetSellerAsync(Sale sale, Guid? sellerId, BusinessProfile business, bool offline,
        CancellationToken ct)
    {
        if (sellerId is not null)
        {
            var seller = await _data.FirstOrDefaultAsync(_data.Query<Seller>().Where(s => s.Id == sellerId && s.DeletedUtc == null), ct);
            if (seller is null || !seller.IsActive)
                throw new AppException(AppErrorKind.Validation, "sale.seller_inactive",
                    "Ese vendedor ya no está activo. Elija otro.");
            // Un vendedor sin sedes atiende en todas; con sedes, solo en las suyas.
            if (seller.BranchIds is not null && !seller.WorksAt(sale.BranchId))
                throw new AppException(AppErrorKind.Validation, "sale.seller_branch",
                    $"{seller.Name} no atiende en la sede de esta caja. Elija otro vendedor.");
            sale.SetSeller(seller.Id, seller.Name);
        }
        else if (business.SellerMode == SellerMode.Required && !offline)
        {
            // Las ventas de una cuenta del comedor quedan exentas.
            if (sale.DiningOrderId is null)
                throw new AppException(AppErrorKind.Validation, "sale.seller_required",
                    "Elija el vendedor que atendió al cliente.");
        }
    }

    /// <summary>
    /// El rótulo de la cuenta del comedor: la mesa o, sin mesa, barra, para llevar o domicilio, con
    /// el número de la cuenta.
    /// </summary>
    internal async Task<string?> DiningLabelAsync(Guid? orderId, CancellationToken ct)
    {
        if (orderId is not { } id) { return null; }
        var order = await _data.FirstOrDefaultAsync(_data.Query<DiningOrder>().Where(o => o.Id == id), ct);
        if (order is null) { return null; }
        if (order.MainTableId is not { } tableId)
        {
            // Any kind other than takeaway or delivery is labelled as the bar.
            var place = order.Kind switch { DiningOrderKind.Takeout => "LLEVAR", DiningOrderKind.Delivery => "DOMICILIO", _ => "BARRA" };
            return $"{place} {order.TabName} · CUENTA {order.DailyNumber}";
        }
        var table = await _data.FirstOrDefaultAsync(_data.Query<DiningTable>()
            .Where(t => t.Id == tableId).Select(t => t.Name), ct);
        return $"MESA {table} · CUENTA {order.DailyNumber}";
    }

    // ------------------------------------------------------------------ Helpers

    private static string Describe(Discount d)
        => d.Kind == DiscountKind.Percent ? $"{d.Value:0.##} %" : $"{d.Value:N0}";


    // ------------------------------------------------------------------ Tiquete de la balanza

    /// <summary>
    /// Mete en la venta los artículos que trae un tiquete de la balanza, al precio de la balanza.
    /// </summary>
    public async Task<DraftDto> LoadScaleTicketAsync(Actor actor, Guid draftId,
        Lanverex.Contracts.LoadScaleTicketRequest r, CancellationToken ct = default)
    {
        // El tiquete puede llegar de la balanza algo después del escaneo: se le espera hasta diez segundos.
        if (r.TicketId is null && LabelScaleService.NormalizeNumber(r.Number) is { } expected)
            for (var attempt = 0; attempt < 20
                && !await _data.AnyAsync(_data.Query<ScaleTicket>().Where(t => t.Number == expected), ct); attempt++)
                await Task.Delay(500, ct);

        await _tx.RunAsync(async () =>
        {
            var draft = await RequireDraftAsync(actor, draftId, ct);
            var ticket = await FindScaleTicketAsync(r, ct);
            // The ticket is locked before its status is read, so two registers loading it at once
            // are handled one after the other.
            await _data.LockAsync(ticket, ct);

            // A ticket held for a sale that no longer exists is released and loaded here.
            if (ticket.Status == ScaleTicketStatus.InCart && ticket.DraftId is { } other)
            {
                if (other == draft.Id)
                    throw AppException.Conflict("scale_ticket.already_here",
                        $"El tiquete {ticket.Number} ya está en esta venta.");
                if (await _data.AnyAsync(_data.Query<SaleDraft>().Where(d => d.Id == other), ct) is var occupied && occupied)
                    throw AppException.Conflict("scale_ticket.in_other_sale",
                        $"El tiquete {ticket.Number} ya está cargado en otra venta (en curso o en espera).");
                ticket.Release(); // la venta a la que estaba reservado ya no existe
            }

            // Products are keyed by numeric PLU, so "00123" and "123" match. With a repeated PLU,
            // the first product listed wins.
            var byPlu = new Dictionary<long, Product>();
            foreach (var p in await _data.ListAsync(_data.Query<Product>().Where(p => p.Plu != null && p.IsActive), ct))
                if (long.TryParse(p.Plu, out var plu)) byPlu.TryAdd(plu, p);

            var lines = ticket.Lines.OrderBy(z => z.Position).ToList();
            // PLU 0 marks a free-price item, not an unknown product.
            var unknown = lines.Where(z => long.TryParse(z.Plu, out var plu) && plu != 0 && !byPlu.ContainsKey(plu))
                .Select(z => z.Plu.TrimStart('0')).Distinct().ToList();
            if (unknown.Count > 0)
                throw AppException.Conflict("scale_ticket.unknown_plu",
                    $"El tiquete {ticket.Number} trae {(unknown.Count == 1 ? "el PLU" : "los PLU")} {string.Join(", ", unknown)}, que no tiene ningún producto activo. Asígnelo en la ficha del producto.");
            // This is checked after the unknown PLUs, so an unknown PLU is reported first.
            if (lines.Count == 0)
                throw AppException.Conflict("scale_ticket.empty", $"El tiquete {ticket.Number} no trae artículos.");

            var now = _clock.UtcNow;
            var differences = new List<string>();
            // The free-price product is looked up once per ticket and reused for every free-price
            // line.
            Product? freeProduct = null;
            foreach (var l in lines)
            {
                var freePrice = long.Parse(l.Plu) == 0;
                var product = freePrice
                    ? freeProduct ??= await ScaleFreePrice.EnsureProductAsync(_data, ct)
                    : byPlu[long.Parse(l.Plu)];
                // Quantity is the weight when there is one. Otherwise it is amount ÷ unit price to
                // 3 decimals (7,500 at 2,500 gives 3). With no unit price it is 1.
                var q = l.WeightKg > 0 ? l.WeightKg : l.UnitPrice > 0 ? Math.Round(l.Amount / l.UnitPrice, 3) : 1;
                // Without a unit price, the line is 1 × the ticket amount.
                var unitPrice = l.UnitPrice > 0 ? l.UnitPrice : l.Amount;
                draft.AddScaleTicketItem(product, q, unitPrice, ticket.Id, now);
                // The scale price is always kept. A catalog mismatch is only written to the audit
                // entry, and free-price lines are not compared.
                if (!freePrice)
                {
                    var expected = await _catalog.SalePriceAsync(product, null, draft.PriceListId, ct,
                        await _catalog.BranchOfRegisterAsync(draft.RegisterId, ct));
                    if (expected != unitPrice) differences.Add($"{product.Code} a {unitPrice:N0} (en el catálogo {expected:N0})");
                }
            }
            // The ticket stays held for this sale until the sale is charged or the ticket is
            // released.
            ticket.LoadInto(draft.Id);
            _audit.Add(new AuditEntry(now, "sales.scale_ticket_loaded", actor.UserId, null, actor.Terminal,
                $"Tiquete {ticket.Number} por {ticket.Total:N0}" + (differences.Count > 0
                    ? "; precio de la balanza distinto: " + string.Join(", ", differences) : "")));
            await _uow.SaveChangesAsync(ct);
            return true;
        }, ct);
        // The sale is read again after the unit of work, so the result shows what was saved.
        return await ToDtoAsync(await RequireDraftAsync(actor, draftId, ct), ct);
    }

    /// <summary>
    /// El tiquete a cargar: por su id o por su número. Entre los últimos con ese número manda el abierto
    /// o el reservado; si solo los hay cerrados, se dice por qué no se puede cargar.
    /// </summary>
    private async Task<ScaleTicket> FindScaleTicketAsync(Lanverex.Contracts.LoadScaleTicketRequest r, CancellationToken ct)
    {
        if (r.TicketId is { } id)
            return await _data.FirstOrDefaultAsync(_data.Query<ScaleTicket>().Where(t => t.Id == id), ct)
                ?? throw AppException.NotFound("scale_ticket.not_found", "El tiquete de la balanza no existe.");
        var number = LabelScaleService.NormalizeNumber(r.Number)
            ?? throw new AppException(AppErrorKind.Validation, "scale_ticket.number", "Escanee o digite el número del tiquete de la balanza.");
        var candidates = await _data.ListAsync(_data.Query<ScaleTicket>()
            .Where(t => t.Number == number).OrderByDescending(t => t.SaleUtc).Take(5), ct);
        // An open or held ticket wins over a newer closed one.
        var pending = candidates.FirstOrDefault(t => t.Status is ScaleTicketStatus.Pending or ScaleTicketStatus.InCart);
        if (pending is not null) return pending;
        var closed = candidates.FirstOrDefault();
        if (closed is null)
            throw AppException.NotFound("scale_ticket.not_found",
                $"No ha llegado ningún tiquete {number} de la balanza. Revise que la balanza esté conectada.");
        // Only closed tickets were found: the newest one explains why it cannot be loaded.
        throw AppException.Conflict("scale_ticket.closed", closed.Status == ScaleTicketStatus.Charged
            ? $"El tiquete {closed.Number} ya se cobró en la venta {closed.SaleNumber}."
            : $"El tiquete {closed.Number} está anulado.");
    }

    /// <summary>
    /// Suelta los tiquetes que una venta tiene reservados, o solo el indicado.
    /// </summary>
    private async Task ReleaseScaleTicketsAsync(Guid draftId, Guid? ticketId, CancellationToken ct)
    {
        var q = _data.Query<ScaleTicket>().Where(t => t.DraftId == draftId);
        // With a ticket id, only that ticket is released, and only if it is held for this sale.
        if (ticketId is { } only) q = q.Where(t => t.Id == only);
        foreach (var ticket in await _data.ListAsync(q, ct))
            ticket.Release();
    }

    /// <summary>
    /// Cierra los tiquetes de una venta cobrada: los que van en sus líneas quedan cobrados; los demás
    /// reservados a ella se sueltan.
    /// </summary>
    private async Task CloseScaleTicketsAsync(SaleDraft draft, Guid saleId, string saleNumber, CancellationToken ct)
    {
        // A ticket counts as charged only if some line still points to it. A ticket whose lines
        // were all removed is released.
        var inSale = draft.Lines.Where(l => l.ScaleTicketId is not null).Select(l => l.ScaleTicketId!.Value).ToHashSet();
        foreach (var ticket in await _data.ListAsync(_data.Query<ScaleTicket>().Where(t => t.DraftId == draft.Id), ct))
        {
            if (inSale.Contains(ticket.Id)) ticket.MarkCharged(saleId, saleNumber, _clock.UtcNow);
            else ticket.Release();
        }
    }

    public static readonly TimeSpan FirstPrintWindow = TimeSpan.FromMinutes(5);
}
