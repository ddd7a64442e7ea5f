using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Application.Fiscal;
using Lanverex.Countries;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class PosService
{
    private async Task ValidatePaymentsAsync(Sale sale, Actor actor, bool asCharged, decimal total, Customer customer,
        BusinessProfile business, IReadOnlyList<PaymentInput> payments,
        (Sale Original, Guid? OriginalPriceTypeId)? exchange, CancellationToken ct)
    {
        var methods = await _data.ListAsync(_data.Query<PaymentMethodConfig>(), ct);

        // The method the cashier picked, or the system one of that kind.
        PaymentMethodConfig? ConfigFor(PaymentInput p) => p.MethodId is { } id
            ? methods.FirstOrDefault(m => m.Id == id)
            : methods.FirstOrDefault(m => m.Kind == (PaymentMethod)p.Method && m.IsSystem)
              ?? methods.FirstOrDefault(m => m.Kind == (PaymentMethod)p.Method);
        // A tender in another currency: a method set up in that currency, handed over in it.
        bool IsForeign(PaymentInput p) => p.ForeignTendered > 0 && ConfigFor(p)?.Currency is not null;

        decimal remaining = total; // se descuenta con los pagos válidos
        // The customer is locked before any debt, advance or points are read, so concurrent sales
        // can't both pass the same limit or spend the same balance.
        if (!customer.IsFinalConsumer && (business.LoyaltyEnabled || payments.Any(p =>
                p.Amount > 0 && p.Method is PayMethod.CustomerCredit or PayMethod.Points or PayMethod.Advance)))
        {
            // cliente seleccionado → se bloquea contra cambios concurrentes.
            await _data.LockAsync(customer, ct);
        }

        if (exchange is { } ex)
        {
            // Cambio por devolución o cambio por producto distinto: la devolución
            // descuenta al total nuevo como un pago aparte (la venta original ya
            // sale sellada); si el valor nuevo lo supera, el saldo se cobra.
            var original = ex.Original;
            // The returned sale's full line total counts as credit. For example, a return of 100
            // against a new total of 70 applies 70 and leaves 30 in cash on the returned sale. A
            // return of 50 against 80 applies 50 and leaves 30 to be paid.
            decimal forReturn = original.Lines.Sum(l => l.Total);
            decimal applied = Math.Min(forReturn, total);
            // Aplicado a esta venta como medio aparte (al total la descuenta).
            if (applied > 0)
            {
                sale.AddOtherPayment(PaymentMethod.Warranty, applied, "Cambio de producto", original.Number,
                    original.Id);
                remaining -= applied;
            }
            // The returned sale records the same applied amount, pointing back to this sale, so
            // both documents agree.
            original.AddOtherPayment(PaymentMethod.Warranty, applied, "Aplicado a venta", sale.Number, sale.Id);
            if (forReturn > applied) // devolución mayor al total: el resto es efectivo real
                original.AddCashPayment(forReturn - applied, forReturn - applied);
            if (original.OriginalSaleId is { } origFiscalId)
                await _fiscal.IssueNoteForReturnAsync(original, origFiscalId, ct, _reservedNotes.GetValueOrDefault(original.Id));
            // Sealing comes after the exchange and cash payments are added to the returned sale.
            original.Seal(ex.OriginalPriceTypeId);
            _data.Add(original);
            await _fiscalDevice.QueueAsync(original, ct);
        }

        // Payments are required only while something is still owed. An exchange that covers the
        // whole total can go through with none.
        if (remaining > 0 && payments.Count == 0)
            throw new AppException(AppErrorKind.Validation, "payment.required", "Indique cómo paga el cliente.");

        // Cajero: hoy en la fecha local de la empresa (saldo de las tarjetas).
        var today = DateOnly.FromDateTime(_clock.ToLocal(_clock.UtcNow, business.TimeZoneId));

        // El efectivo del sistema también puede estar desactivado.
        if (!asCharged && payments.Any(p => p.Method == PayMethod.Cash && !IsForeign(p) && p.Amount > 0))
        {
            var cashCfg = methods.FirstOrDefault(m => m.Kind == PaymentMethod.Cash && m.IsSystem);
            if (cashCfg is { IsActive: false })
                throw AppException.Conflict("paymethod.inactive", $"El medio {cashCfg.Name} está desactivado.");
        }

        // Cash and foreign tenders are left for last because cash takes whatever remains after the
        // other methods.
        foreach (var p in payments.Where(p => p.Method != PayMethod.Cash && !IsForeign(p)))
        {
            // Zero or negative amounts are skipped without any check.
            if (p.Amount <= 0) continue;
            // Un medio desactivado deja de recibir cobros, salvo en una venta ya cargada.
            var cfg = ConfigFor(p);
            var label = cfg?.Name ?? p.Method.ToString();
            // A sale already charged keeps methods that have since been deactivated.
            if (cfg is { IsActive: false } && !asCharged)
                throw AppException.Conflict("paymethod.inactive", $"El medio {label} está desactivado.");
            switch (p.Method)
            {
                case PayMethod.Card:
                    if (cfg?.RequiresReference == true && !asCharged &&
                        p.TerminalTransactionId == null && string.IsNullOrWhiteSpace(p.ApprovalCode))
                        throw new AppException(AppErrorKind.Validation, "payment.approval_required",
                            $"Digite el número de aprobación de {label}.");
                    sale.AddCardPayment(p.Amount, p.CardBrand, p.CardLast4, p.ApprovalCode, p.TerminalTransactionId);
                    break;
                case PayMethod.Transfer:
                case PayMethod.Other:
                    if (cfg?.RequiresReference == true && !asCharged && string.IsNullOrWhiteSpace(p.Reference))
                        throw new AppException(AppErrorKind.Validation, "payment.reference_required",
                            $"Digite la referencia de {label}.");
                    sale.AddOtherPayment((PaymentMethod)p.Method, p.Amount, label, p.Reference);
                    break;
                case PayMethod.GiftCard:
                case PayMethod.Voucher:
                case PayMethod.StoreCredit:
                    // The code is trimmed and upper-cased, so lookup ignores case and surrounding
                    // spaces. The «Bono» tile types the bono's code as its reference.
                    var code = (p.GiftCardCode ?? p.Reference ?? string.Empty).Trim().ToUpperInvariant();
                    var card = await _data.FirstOrDefaultAsync(_data.Query<GiftCard>().Where(g => g.Code == code), ct)
                               ?? throw AppException.NotFound("giftcard.not_found", $"No existe la tarjeta o bono «{code}».");
                    card.Redeem(p.Amount, today);
                    // su propia bitácora, y el número en el recibo
                    _data.Add(new GiftCardMovement(card.Id, _clock.UtcNow, -p.Amount, card.Balance,
                        sale.Number, actor.UserId));
                    sale.AddOtherPayment((PaymentMethod)p.Method, p.Amount, label, card.Code, card.Id);
                    break;
                case PayMethod.CustomerCredit:
                    actor.Require("sales.credit");
                    if (customer.IsFinalConsumer)
                        throw AppException.Conflict("credit.final_consumer", "Para vender a crédito asigne un cliente (F3).");
                    // El cupo pesa por el saldo de todo el libro, no solo por la
                    // antigüedad: hay clientes que cobran a 60 días, que estarían
                    // siempre en 30+ y jamás podrían volver a comprar a crédito.
                    var debt = await CustomerBalanceAsync(customer.Id, ct);
                    if (!customer.CanOwe(debt, p.Amount))
                        throw AppException.Conflict("credit.limit",
                            $"Supera el cupo de crédito de {customer.Name}: cupo {customer.CreditLimit:N0}, debe {debt:N0}, disponible {Math.Max(0, customer.CreditLimit - debt):N0}.");
                    sale.AddOtherPayment(PaymentMethod.CustomerCredit, p.Amount, label, null);
                    // The charge falls due CreditDays after the business-local date.
                    _data.Add(new AccountEntry(customer.Id, _clock.UtcNow, AccountEntryKind.Charge, p.Amount,
                        sale.Number, sale.Id, today.AddDays(CreditDays), actor.UserId));
                    break;
                case PayMethod.Advance:
                    if (customer.IsFinalConsumer)
                        throw AppException.Conflict("advance.final_consumer", "Para pagar con un anticipo asigne el cliente que lo dejó (F3).");
                    var taken = await AdvanceService.TakeAsync(_data, AdvanceParty.Customer, customer.Id, p.Amount, ct);
                    foreach (var (adv, given) in taken)
                        _data.Add(new AdvanceApplication(adv, _clock.UtcNow, given,
                            AdvanceUse.Sale, sale.Id, sale.Number, actor.UserId));
                    sale.AddOtherPayment(PaymentMethod.Advance, p.Amount, label, null);
                    break;
                case PayMethod.Points:
                    if (!business.LoyaltyEnabled) throw AppException.Conflict("points.disabled", "El programa de puntos no está activo.");
                    // The amount is converted to points first. Redemption then enforces the
                    // business minimum.
                    var pts = business.PointsToPay(p.Amount);
                    customer.RedeemPoints(pts, business.LoyaltyMinRedeem);
                    sale.AddOtherPayment(PaymentMethod.Points, p.Amount, label,
                        $"{pts} puntos");
                    // This stores the points balance after redemption.
                    _data.Add(new Domain.Customers.LoyaltyMovement(customer.Id, LoyaltyMovementKind.Redeem,
                        -pts, customer.LoyaltyPoints, sale.Id, sale.Number, _clock.UtcNow));
                    break;
                default:
                    throw new AppException(AppErrorKind.Validation, "payment.method", "Medio de pago no válido.");
            }
            // The running total can go negative if non-cash methods overpay.
            remaining -= p.Amount;
        }

        remaining = await ApplyForeignPaymentsAsync(sale,
            payments.Where(IsForeign).Select(p => (p, ConfigFor(p)!)).ToList(),
            remaining, business, ct);

        // Cash handed over in the local currency.
        var cash = payments.Where(p => p.Method == PayMethod.Cash && !IsForeign(p)).ToList();
        if (cash.Count > 0)
        {
            // Cash handed over falls back to Amount when Tendered is absent.
            var cashReceived = cash.Sum(p => p.Tendered ?? p.Amount);
            // Cash is refused once other methods have already covered the total.
            if (remaining <= 0)
                throw new AppException(AppErrorKind.Validation, "payment.cash_not_needed",
                    "Los otros medios ya cubren el total.");
            // Only the remaining amount is booked as paid. For example, with 37 left and 50
            // tendered, the change is 13.
            sale.AddCashPayment(remaining, cashReceived); // el cambio sale de la caja
        }
    }
}
