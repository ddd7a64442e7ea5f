using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

/// <summary>What we owe our suppliers.</summary>
/// <remarks>
/// <para>
/// The figures are computed from the ledger rather than kept on a pair of columns. A column
/// would be a second copy of what the purchase and the payment already say, and two copies drift.
/// </para>
/// </remarks>
public sealed class PayablesService
{
    private readonly IDataStore           _data;
    private readonly IUnitOfWork          _uow;
    private readonly ITransactionRunner   _tx;
    private readonly INumberAllocator     _numbers;
    private readonly IAuditLog            _audit;
    private readonly IClock               _clock;
    private readonly ReferenceData        _reference;
    private readonly CashService          _cash;

    public PayablesService(IDataStore data, IUnitOfWork uow, ITransactionRunner tx, INumberAllocator numbers,
        IAuditLog audit, IClock clock, ReferenceData reference, CashService cash)
    {
        _data = data;
        _uow = uow;
        _tx = tx;
        _numbers = numbers;
        _audit = audit;
        _clock = clock;
        _reference = reference;
        _cash = cash;
    }

    // -------------------------------------------------------------------------
    // Reports
    // -------------------------------------------------------------------------

    /// <summary>
    /// Every supplier with a balance, aged by the due dates of the purchases that still owe —
    /// the accounts-payable aging report.
    /// </summary>
    public async Task<IReadOnlyList<PayableRowDto>> GetPayablesAsync(CancellationToken ct = default)
    {
        // This is only a filter, built as a query so it can run in the database. Invoices and
        // payment reversals add to the balance and every other kind subtracts. Only suppliers who
        // owe have their ledgers loaded on the next line.
        var owing = _data.Query<SupplierAccountEntry>()
            .GroupBy(e => e.SupplierId)
            .Where(g => g.Sum(e => e.Kind == SupplierEntryKind.Invoice || e.Kind == SupplierEntryKind.PaymentReversal
                                       ? e.Amount : -e.Amount) > decimal.Zero)
            .Select(g => g.Key);

        var ledger = await _data.ListAsync(_data.Query<SupplierAccountEntry>().Where(e => owing.Contains(e.SupplierId)), ct);
        var today  = await TodayAsync(ct);

        var ids = ledger.Select(e => e.SupplierId).Distinct().ToList();
        var suppliers = (await _data.ListAsync(_data.Query<Supplier>().Where(s => ids.Contains(s.Id)), ct))
            .ToDictionary(s => s.Id);

        var rows = new List<PayableRowDto>();
        foreach (var group in ledger.GroupBy(e => e.SupplierId))
        {
            var balance = group.Sum(e => e.Signed);
            // The balance is checked again on the loaded rows. A supplier whose record is missing
            // is left out of the report.
            if (balance <= decimal.Zero || !suppliers.TryGetValue(group.Key, out var supplier))
                continue;

            var aging = Age([.. group], balance, today);
            rows.Add(new PayableRowDto(
                supplier.Id, supplier.Name, supplier.TaxId, supplier.Phone, balance,
                aging.Current, aging.Days1To30, aging.Days31To60, aging.Over60, aging.OldestDue,
                group.Where(e => e.Kind == SupplierEntryKind.Payment).Max(e => (DateTime?)e.OccurredUtc)));
        }
        // Suppliers with the most overdue money come first. Ties are broken by the next due date.
        return rows.OrderByDescending(r => r.Over60 + r.Days31To60 + r.Days1To30)
                   .ThenBy(r => r.NextDueOn).ToList();
    }

    /// <summary>One supplier's statement of account, with its aging.</summary>
    public async Task<SupplierAccountDto> GetSupplierAccountAsync(Guid supplierId, CancellationToken ct = default)
    {
        var s = await RequireSupplierAsync(supplierId, ct);

        var entries = await _data.ListAsync(
            _data.Query<SupplierAccountEntry>().Where(e => e.SupplierId == supplierId).OrderBy(e => e.OccurredUtc), ct);

        // Which of them were typed by hand, so the statement can name them truthfully.
        var docIds     = entries.Where(e => e.DocumentId.HasValue).Select(e => e.DocumentId!.Value).ToList();
        var manual     = (await _data.ListAsync(_data.Query<ManualDebt>().Where(d => docIds.Contains(d.Id)).Select(d => d.Id), ct)).ToHashSet();
        var voided     = (await _data.ListAsync(_data.Query<DocumentVoid>().Where(v => docIds.Contains(v.DocumentId)).Select(v => v.DocumentId), ct)).ToHashSet();

        var running = decimal.Zero;
        // Entries are added up in date order, so each row carries the balance after that entry.
        // The list is then reversed so the newest row comes first.
        var dto = entries.Select(e =>
        {
            running += e.Signed;
            var source = e.Kind switch
            {
                SupplierEntryKind.Payment or SupplierEntryKind.PaymentReversal => EntrySource.Payment,
                SupplierEntryKind.Return         => EntrySource.Return,
                SupplierEntryKind.Correction     => EntrySource.Correction,
                _                                => e.DocumentId is { } m && manual.Contains(m) ? EntrySource.ManualDebt : EntrySource.Purchase,
            };
            return new SupplierEntryDto(e.OccurredUtc, (SupplierEntryType)e.Kind, e.Document, e.InvoiceReference, e.Amount,
                running, e.DueOn, source, e.DocumentId,
                Voided: e.DocumentId is { } d && voided.Contains(d));
        }).Reverse().ToList();

        var debt = running;
        var today = await TodayAsync(ct);
        // The final running total is the balance that gets aged. The overdue figure passed to the
        // DTO leaves out Current.
        var aging = Age(entries, running, today);

        return new SupplierAccountDto(s.Id, s.Name, s.TaxId, s.CreditDays, debt,
            aging.Days1To30 + aging.Days31To60 + aging.Over60, dto);
    }

    // -------------------------------------------------------------------------
    // Money coming out
    // -------------------------------------------------------------------------

    /// <summary>
    /// Pays a supplier on account, FIFO-agnostic: the payment reduces the total due, which is the
    /// way a supplier statement is normally settled when the invoices are not itemised.
    /// </summary>
    public async Task<SupplierPaymentDto> PaySupplierAsync(Actor actor, Guid supplierId,
        PaySupplierRequest r, CancellationToken ct = default)
    {
        actor.Require("purchases.manage");
        // These checks need no data, so they run before the transaction opens.
        if (r.Amount <= decimal.Zero)
            throw new AppException(AppErrorKind.Validation, "payable.amount", "El valor del pago debe ser mayor que cero.");
        if (r.Method is not (PayMethod.Cash or PayMethod.Card or PayMethod.Transfer or PayMethod.Other))
            throw new AppException(AppErrorKind.Validation, "payable.method", "Pague en efectivo, transferencia, tarjeta u otro medio.");
        if (r.Method is not PayMethod.Cash && string.IsNullOrWhiteSpace(r.Reference))
            throw new AppException(AppErrorKind.Validation, "payable.reference", "Digite la referencia del pago (número de transferencia o comprobante).");

        var id = await _tx.RunAsync(async () =>
        {
            // The supplier row is locked before the balance is read. Two payments at the same time
            // cannot both pass the overpayment check against the same balance.
            await _data.LockIdAsync<Supplier>(supplierId, ct, false);
            var supplier = await RequireSupplierAsync(supplierId, ct);

            var due = (await _data.ListAsync(_data.Query<SupplierAccountEntry>().Where(e => e.SupplierId == supplierId), ct))
                .Sum(e => e.Signed);
            if (due <= decimal.Zero)
                throw AppException.Conflict("payable.no_debt", $"No hay saldo pendiente con {supplier.Name}.");
            // A payment equal to the balance is allowed and settles it to zero. Only a larger
            // amount is rejected.
            if (r.Amount > due)
                throw new AppException(AppErrorKind.Validation, "payable.overpaid", $"El pago supera lo que se debe ({due:N0}).");

            // Cash leaves the till, in the register it is paid from — which must be open, exactly as
            // for any other cash withdrawal. A transfer needs no till at all.
            Guid? register = null;
            if (r.Method is PayMethod.Cash)
            {
                if (r.RegisterId is not { } registerId)
                    throw new AppException(AppErrorKind.Validation, "payable.register", "Indique de qué caja sale el efectivo.");

                var session = await _data.FirstOrDefaultAsync(
                    _data.Query<CashSession>().Where(s => s.RegisterId == registerId && s.Status == CashSessionStatus.Open), ct)
                    ?? throw AppException.Conflict("cash.no_session", "Esa caja no tiene un turno abierto. Pague por transferencia o abra el turno.");

                // Cash must be available in the session before a payment number is taken.
                await _cash.EnsureCashAvailableAsync(actor, session, r.Amount, ct);
                // This holds the session's id, not the register's. The cash movement below is
                // recorded against it.
                register = session.Id;
            }

            // The number is allocated inside the transaction, next to the rows that use it.
            var number = await _numbers.NextAsync(SeriesKind.SupplierPayment, ct);

            // A method name given by the caller takes the place of the default label.
            var label = string.IsNullOrWhiteSpace(r.MethodName) ? MethodLabel(r.Method) : r.MethodName.Trim();
            var payment = new SupplierPayment(number, _clock.UtcNow, supplier.Id, r.Amount, (PaymentMethod)r.Method, label,
                                              r.Reference, r.Notes, register, actor.UserId);
            _data.Add(payment);

            _data.Add(new SupplierAccountEntry(supplier.Id, _clock.UtcNow, SupplierEntryKind.Payment, r.Amount,
                                             number, payment.Id, null, null, actor.UserId));

            // Cash reconciliation after payables and petty cash.
            if (register is { } registerId2)
                _data.Add(new CashMovement(registerId2, CashMovementType.Out, r.Amount,
                                         $"Pago a proveedor {supplier.Name} ({number})", actor.UserId, actor.DisplayName, _clock.UtcNow, true));

            _audit.Add(new AuditEntry(_clock.UtcNow, "purchases.payment", actor.UserId, null, actor.Terminal,
                $"{number} {supplier.Name}: {r.Amount:N0} {label}", null));

            await _uow.SaveChangesAsync(ct);
            return payment.Id;
        }, ct);

        // The payment is read back after commit through the same projection as the list, so
        // callers get names resolved.
        return (await PaymentsAsync(_data.Query<SupplierPayment>().Where(p => p.Id == id), ct))[0];
    }

    /// <summary>Recent payments to suppliers, optionally for one supplier.</summary>
    public async Task<IReadOnlyList<SupplierPaymentDto>> GetSupplierPaymentsAsync(
        Guid? supplierId, int take, CancellationToken ct = default)
    {
        var query = _data.Query<SupplierPayment>();
        if (supplierId.HasValue)
        {
            var sid = supplierId.Value;
            query = query.Where(p => p.SupplierId == sid);
        }

        // The take value is kept between 1 and 500, so zero or a negative number still returns one
        // payment.
        return await PaymentsAsync(query.OrderByDescending(p => p.OccurredUtc).Take(Math.Clamp(take, 1, 500)), ct);
    }

    /// <summary>A single payment, for the printable proof.</summary>
    internal async Task<SupplierPaymentDto?> GetSupplierPaymentAsync(Guid id, CancellationToken ct)
        => (await PaymentsAsync(_data.Query<SupplierPayment>().Where(p => p.Id == id), ct)).FirstOrDefault();

    private async Task<List<SupplierPaymentDto>> PaymentsAsync(IQueryable<SupplierPayment> query, CancellationToken ct)
    {
        var payments = await _data.ListAsync(query, ct);

        var supplierIds = payments.Select(p => p.SupplierId).Distinct().ToList();
        var userIds     = payments.Select(p => p.UserId).Distinct().ToList();

        var suppliers = (await _data.ListAsync(_data.Query<Supplier>().Where(s => supplierIds.Contains(s.Id)), ct))
            .ToDictionary(s => s.Id, s => s.Name);
        var users = (await _data.ListAsync(_data.Query<User>().Where(u => userIds.Contains(u.Id)), ct))
            .ToDictionary(u => u.Id, u => u.DisplayName);

        return payments.Select(p => new SupplierPaymentDto(
            p.Id, p.Number, p.OccurredUtc, p.SupplierId,
            suppliers.GetValueOrDefault(p.SupplierId, ""), p.Amount, (PayMethod)p.Method, p.MethodName, p.Reference, p.Notes,
            users.GetValueOrDefault(p.UserId, ""))).ToList();
    }

    private static string MethodLabel(PayMethod m) => m switch
    {
        PayMethod.Cash => "Efectivo",
        PayMethod.Transfer => "Transferencia",
        PayMethod.Card => "Tarjeta",
        _ => "Otro",
    };

    private async Task<Supplier> RequireSupplierAsync(Guid id, CancellationToken ct)
        => await _data.FirstOrDefaultAsync(_data.Query<Supplier>().Where(s => s.Id == id), ct)
           ?? throw AppException.NotFound("supplier.not_found", "Proveedor no encontrado.");

    private async Task<DateOnly> TodayAsync(CancellationToken ct)
    {
        var business = await _reference.BusinessAsync(ct);
        // The day is taken in the business time zone, so overdue counts change at local midnight
        // and not at UTC midnight.
        return DateOnly.FromDateTime(_clock.ToLocal(_clock.UtcNow, business.TimeZoneId));
    }

    /// <summary>
    /// Ages a purchase ledger. Payments and adjustments are consumed against the oldest invoices
    /// first, so the bucket of an unpaid invoice grows with time rather than with the last payment.
    /// </summary>
    private static (decimal Current, decimal Days1To30, decimal Days31To60, decimal Over60, DateOnly? OldestDue)
        Age(IReadOnlyList<SupplierAccountEntry> entries, decimal balance, DateOnly today)
    {
        decimal current = 0, d30 = 0, d60 = 0, over = 0;
        DateOnly? oldest = null;

        var overpayment = balance;
        foreach (var charge in entries
                     .Where(e => e.Kind == SupplierEntryKind.Invoice)
                     .OrderByDescending(e => e.OccurredUtc))
        {
            // Once the balance is used up, every older purchase counts as fully paid.
            if (overpayment <= decimal.Zero) break;
            var open = Math.Min(charge.Amount, overpayment);
            overpayment -= open;

            // The oldest due date comes only from purchases that still hold an open amount.
            if (charge.DueOn is { } due && (oldest is null || due < oldest)) oldest = due;

            // A purchase without a due date counts as 0 days overdue, so it lands in Current. If
            // the due date is today, it is also Current. If it was 2 days ago, it goes in
            // Days1To30.
            var overdueDays = charge.DueOn is { } d ? today.DayNumber - d.DayNumber : 0;
            switch (overdueDays)
            {
                case <= 0:      current += open; break;
                case <= 30:     d30     += open; break;
                case <= 60:     d60     += open; break;
                default:        over    += open; break;
            }
        }
        // A balance with no dated charge left is not overdue.
        current += overpayment;
        return (current, d30, d60, over, oldest);
    }
}
