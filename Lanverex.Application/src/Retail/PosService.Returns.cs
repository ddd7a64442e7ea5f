using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Fiscal;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Ventas y devoluciones a escala de negocio real: varios medios de pago a la
/// vez, varias divisas en un mismo cobro con su autoconversión, desglose de IGTF, facturación total
/// desde una nota de entrega, series por dispositivo, almacenes y anulaciones con motivo.
/// </summary>
public sealed partial class PosService
{
    /// <summary>
    /// Registra en inventario lo que signifique para un producto la línea que descuenta: una unidad
    /// suelta, o una preparación o combo que se descompone en su estructura, cada parte en su unidad.
    /// Con números en <paramref name="serials"/> se declaran las unidades seriadas que salen. En una
    /// devolución, <paramref name="returnUnitCost"/> fija el costo con que vuelve la unidad. Se razona
    /// en base: baja si <paramref name="signedBaseQuantity"/> es negativa, sube si es positiva.
    /// Devuelve el costo unitario registrado.
    /// </summary>
    internal async Task<decimal> RecordSaleStockAsync(
        Product product, Guid warehouseId, decimal signedBaseQuantity, string number, Guid documentId,
        Guid userId, IReadOnlyList<string> serials, SerialSaleInfo? saleInfo, MovementType type,
        CancellationToken ct, decimal? returnUnitCost = null, int depth = 0,
        DateTime? occurredUtc = null)
    {
        // Preparación o combo: descompone en la estructura, cada parte en su unidad, a su costo
        // actual.
        if (product.Kind == ProductKind.Kit && !product.ProducedInBatches)
        {
            // Depth counts kits nested below the first one, so a sixth level throws. A recipe that
            // contains itself also ends here instead of recursing forever.
            if (depth > 5)
            {
                throw AppException.Conflict("recipe.depth",
                    $"La receta de {product.Name} anida más de 5 preparaciones.");
            }
            decimal total = 0m;
            foreach (var component in product.Components)
            {
                var part = await RequireProductAsync(component.ComponentId, ct);
                // Each part's base quantity scales with the kit's quantity: 2 kits with 3 per unit
                // move 6. The sign carries through, so a return puts parts back.
                decimal partSignedBase = signedBaseQuantity * product.PerUnit(component);
                if (part.Kind == ProductKind.Kit && !part.ProducedInBatches)
                {
                    // Una parte que es a su vez preparación se descompone igual, en su unidad.
                    var partCost = await RecordSaleStockAsync(part, warehouseId, partSignedBase, number,
                        documentId, userId, [], null, type, ct, depth: depth + 1, occurredUtc: occurredUtc);
                    // A kit's unit cost is the sum of each part's unit cost times its quantity per
                    // kit.
                    total += partCost * product.PerUnit(component);
                }
                else
                {
                    var partResult = await _inventory.RecordAsync(
                        part, warehouseId, type, partSignedBase, null, number, documentId,
                        (product.IsPreparation ? "Preparación" : "Combo") + " " + product.Code,
                        userId, ct,
                        new StockOptions(
                            OccurredUtc: occurredUtc,
                            LayerCost: signedBaseQuantity > 0 ? part.Cost : null));
                    total += partResult.UnitCost * product.PerUnit(component);
                }
            }
            return total;
        }

        var options = new StockOptions(
            Serials: serials.Count > 0 ? serials : null,
            LayerCost: returnUnitCost,
            Sale: saleInfo,
            OccurredUtc: occurredUtc);

        return (await _inventory.RecordAsync(
            product, warehouseId, type, signedBaseQuantity, null, number, documentId, null,
            userId, ct, options)).UnitCost;
    }

    /// <summary>
    /// Aplica los pagos en otra moneda: cada uno arrastra su propia tasa y su tipo para reportarse,
    /// y se convierte a la moneda legal; los medios que cobran IGTF lo desglosan. Devuelve lo que
    /// seguiría debiendo.
    /// </summary>
    private async Task<decimal> ApplyForeignPaymentsAsync(
        Sale sale, IReadOnlyList<(PaymentInput Input, PaymentMethodConfig Config)> payments,
        decimal remaining, BusinessProfile business, CancellationToken ct)
    {
        if (payments.Count == 0)
        {
            return remaining;
        }

        var rounding = (await _reference.CountryAsync(ct)).Profile.Rounding;
        decimal igtfBase = 0, igtfTotal = 0;
        foreach (var (payment, config) in payments)
        {
            var tendered = payment.ForeignTendered ?? 0;
            // A payment with no foreign amount is skipped, not rejected.
            if (tendered <= 0)
            {
                continue;
            }

            if (!config.IsActive)
            {
                throw AppException.Conflict("paymethod.inactive", $"El medio {config.Name} está desactivado.");
            }
            // Anything still tendered after earlier payments brought the balance to zero is
            // rejected, not taken as extra.
            if (remaining <= 0)
            {
                throw new AppException(AppErrorKind.Validation, "payment.not_needed",
                    $"Los otros medios ya cubren el total: quite {config.Name}.");
            }
            // Cash never needs a reference. For other methods a reference or an approval code is
            // enough.
            if (config.RequiresReference && config.Kind != PaymentMethod.Cash &&
                string.IsNullOrWhiteSpace(payment.Reference) && string.IsNullOrWhiteSpace(payment.ApprovalCode))
            {
                throw new AppException(AppErrorKind.Validation, "payment.reference_required",
                    $"Digite la referencia de {config.Name}.");
            }

            var currency = config.Currency;
            var (rateTypeId, rate, decimals) = await _reference.PaymentRateAsync(currency, config.RateTypeId, ct);

            var receivedLegal = CurrencyMath.ToLegal(tendered, rate, rounding);
            // Un medio que cobra IGTF debe cubrir lo que falta más el impuesto sobre ello.
            var taxRate = config.ChargesIgtf ? business.IgtfPercent : 0;
            // A method that charges IGTF must cover what is left plus the tax on it. With 100
            // remaining and 3%, 103 is needed.
            var needed = remaining + rounding.Round(remaining * taxRate / 100m);

            decimal applied, legal;
            if (receivedLegal >= needed)
            {
                // Alcanza para lo que falta y su IGTF.
                applied = remaining;
                legal = needed;
            }
            else
            {
                // No alcanza: lo recibido se reparte entre el principal y el impuesto.
                applied = rounding.Round(receivedLegal / (1 + taxRate / 100m));
                legal = receivedLegal;
            }

            var change = receivedLegal - legal;
            // When there is change, the foreign amount entered is only what was due, converted
            // back and capped at what was tendered.
            var enteredAmount = change == 0 ? tendered
                : Math.Min(tendered, CurrencyMath.DueIn(legal, rate, decimals));

            if (config.Kind == PaymentMethod.Cash)
            {
                // El vuelto se entrega en la moneda legal o en la misma moneda del cobro.
                var changeCurrency = string.IsNullOrWhiteSpace(payment.ChangeCurrency) ? null : payment.ChangeCurrency.Trim().ToUpperInvariant();
                // Asking for change in the legal currency is the same as asking for none in a
                // foreign currency.
                if (changeCurrency == business.LegalCurrency) { changeCurrency = null; }
                if (changeCurrency is not null && changeCurrency != currency)
                {
                    throw new AppException(AppErrorKind.Validation, "payment.change_currency",
                        $"El cambio se entrega en {business.LegalCurrency} o en {currency}.");
                }
                // Change is given in foreign money only when that currency was chosen. Otherwise
                // the foreign change is zero.
                var changeForeign = changeCurrency is null ? 0m : CurrencyMath.FromLegal(change, rate, decimals);

                var foreignTender = new ForeignTender(
                    currency, enteredAmount, tendered, rate, rateTypeId,
                    changeCurrency, changeForeign);
                sale.AddCashPayment(legal, receivedLegal, foreignTender, config.Name);
            }
            else
            {
                // Un medio que no es efectivo no da vuelto: solo se tolera la diferencia de redondeo.
                var dust = CurrencyMath.ToLegal(1m / (decimal)Math.Pow(10, decimals), rate, rounding) + 0.01m;
                if (change > dust)
                {
                    throw new AppException(AppErrorKind.Validation, "payment.foreign_exceeds",
                        $"{config.Name} por {tendered:N2} {currency} supera lo que falta ({CurrencyMath.DueIn(needed, rate, decimals):N2} {currency}).");
                }
                var foreignTender = new ForeignTender(currency, tendered, tendered, rate, rateTypeId);
                if (config.Kind == PaymentMethod.Card)
                {
                    sale.AddCardPayment(legal, payment.CardBrand, payment.CardLast4, payment.ApprovalCode, payment.TerminalTransactionId, foreignTender);
                }
                else
                {
                    sale.AddOtherPayment(config.Kind, legal, config.Name, payment.Reference, foreign: foreignTender);
                }
            }

            // Only methods that charge IGTF add to its base and total. Their tax is the legal
            // amount minus the principal applied.
            if (taxRate > 0)
            {
                igtfBase += applied;
                igtfTotal += legal - applied;
            }
            remaining -= applied;
        }

        // The IGTF breakdown is set on the sale only when some tax was charged.
        if (igtfTotal > 0)
        {
            sale.SetIgtf(igtfBase, igtfTotal);
        }

        return remaining;
    }

    public async Task<decimal> CustomerBalanceAsync(Guid customerId, CancellationToken ct)
    {
        var entries = await _data.ListAsync(
            _data.Query<AccountEntry>().Where(e => e.CustomerId == customerId), ct);
        // The balance is the sum of signed entries, so a customer with no entries has 0.
        return entries.Sum(e => e.Signed);
    }

    /// <summary>
    /// Retira al cliente los puntos que ganó con lo devuelto, a prorrata del reembolso, sin pasar de
    /// lo que aún no se le haya retirado por otras devoluciones del mismo ticket.
    /// </summary>
    private async Task ReversePointsAsync(Sale original, Sale ret, decimal refund, CancellationToken ct)
    {
        var earned = await _data.ListAsync(_data.Query<LoyaltyMovement>().Where(m =>
            m.SaleId == original.Id && m.Kind == LoyaltyMovementKind.Earn).Select(m => m.Points), ct);
        var earnedTotal = earned.Sum();
        // Stops when nothing was earned or the original total is not positive, which also keeps
        // the division below from dividing by zero.
        if (earnedTotal <= 0 || original.Total <= 0) { return; }

        var returnIds = await _data.ListAsync(_data.Query<Sale>().Where(s => s.OriginalSaleId == original.Id).Select(s => s.Id), ct);
        // Adjustments are stored as negative points, so the sum is negated to get a positive count
        // of points already reversed.
        var alreadySaid = -(await _data.ListAsync(_data.Query<LoyaltyMovement>().Where(m =>
            returnIds.Contains(m.SaleId) && m.Kind == LoyaltyMovementKind.Reverse).Select(m => m.Points), ct)).Sum();
        // Points are prorated by refund over the original total and rounded up. Earning 10 points
        // and refunding 25 of 100 gives ceil(2.5) = 3. The result is capped at what earlier
        // returns of the same ticket have not already taken back.
        var toSay = Math.Min(earnedTotal - alreadySaid, (int)Math.Ceiling(earnedTotal * refund / original.Total));
        if (toSay <= 0) { return; }

        var customer = await _data.FirstOrDefaultAsync(_data.Query<Customer>().Where(c => c.Id == original.CustomerId), ct);
        if (customer is null) { return; }
        // The movement records what ReversePoints actually withdrew, which can differ from what
        // was asked.
        var toReceipt = customer.ReversePoints(toSay);
        if (toReceipt > 0)
        {
            _data.Add(new LoyaltyMovement(customer.Id, LoyaltyMovementKind.Reverse, -toReceipt,
                customer.LoyaltyPoints, ret.Id, ret.Number, _clock.UtcNow));
        }
    }

    /// <summary>
    /// Registra una devolución sobre una venta: reembolsa por el medio pedido, emite la nota fiscal,
    /// retira los puntos ganados y deja constancia del motivo.
    /// </summary>
    public async Task<SaleDto> ReturnAsync(Actor actor, ReturnRequest request, CancellationToken ct = default)
    {
        var id = await _tx.RunAsync(async () =>
        {
            // La sesión abierta de la caja indicada o, si no se indica, la que el usuario tiene abierta.
            var session = request.RegisterId is { } registerId
                ? await OpenSessionForRegisterAsync(registerId, ct)
                : await _data.FirstOrDefaultAsync(
                    _data.Query<CashSession>().Where(s => s.OpenedById == actor.UserId && s.Status == CashSessionStatus.Open), ct)
                    ?? throw AppException.Conflict("cash.no_session", "Abra la caja para registrar la devolución.");

            var (ret, authorizedBy) = await BuildReturnAsync(actor, request, session, ct);
            // The refund is the sum of the return's line totals.
            var refund = ret.Lines.Sum(l => l.Total);
            var original = await _data.FirstOrDefaultAsync(
                _data.Query<Sale>().Where(s => s.Id == request.OriginalSaleId), ct);
            switch (request.RefundMethod)
            {
                case PayMethod.Card:
                    ret.AddCardPayment(refund, null, null, string.Empty, null, null);
                    break;
                case PayMethod.Transfer:
                    ret.AddOtherPayment(PaymentMethod.Transfer, refund, "Transferencia", "Devolución");
                    break;
                case PayMethod.CustomerCredit:
                    ret.AddOtherPayment(PaymentMethod.CustomerCredit, refund, "Crédito cliente", null);
                    // A refund to the customer's account also writes an account entry, which
                    // counts toward that customer's balance.
                    _data.Add(new AccountEntry(original.CustomerId, _clock.UtcNow, AccountEntryKind.Refund, refund,
                        ret.Number, ret.Id, null, actor.UserId));
                    break;
                // Any refund method not listed above is paid in cash.
                default:
                    ret.AddCashPayment(refund, refund, null, "Efectivo");
                    break;
            }
            await _fiscal.IssueNoteForReturnAsync(ret, request.OriginalSaleId, ct, _reservedNotes.GetValueOrDefault(ret.Id));
            await ReversePointsAsync(original, ret, refund, ct);
            // The return is sealed only after the fiscal note is issued and points are reversed.
            ret.Seal(authorizedBy);
            _data.Add(ret);
            await _fiscalDevice.QueueAsync(ret, ct);
            _audit.Add(new AuditEntry(_clock.UtcNow, "sales.return", actor.UserId, authorizedBy, actor.Terminal,
                $"{ret.Number} sobre {original.Number} por {refund:N0}: {request.Reason.Trim()}"));
            // Everything added above is saved by this one call at the end of the block.
            await _uow.SaveChangesAsync(ct);
            return ret.Id;
        }, ct);
        return await GetSaleAsync(id, ct);
    }
}
