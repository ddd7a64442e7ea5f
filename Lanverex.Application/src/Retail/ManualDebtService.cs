using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

/// <summary>
/// Deudas que nacen del negocio, no de la venta (para clientes y para
/// proveedores). Entran al mismo mayor del cliente o del proveedor que crecen con
/// las ventas: el cupo es de todas las mercancías, no de una factura, y lo que no
/// se cobra al contado ni cabe en el cupo no se puede anotar.
/// </summary>
public sealed class ManualDebtService(IDataStore data, IUnitOfWork uow, ITransactionRunner tx,
    INumberAllocator numbers, IAuditLog audit, IClock clock, ReferenceData reference)
{
    public async Task<ManualDebtDto> CreateAsync(Actor actor, ManualDebtKind kind,
        CreateManualDebtRequest r, CancellationToken ct = default)
    {
        actor.Require(kind == ManualDebtKind.Receivable ? "sales.credit" : "purchases.manage");

        if (r.Amount <= 0) throw new AppException(AppErrorKind.Validation, "manual_debt.amount", "El valor de la deuda debe ser mayor que cero.");
        if (r.DueOn is DateOnly due && due < r.Date)
            throw new AppException(AppErrorKind.Validation, "manual_debt.due", "El vencimiento no puede ser anterior a la fecha de la deuda.");

        // Compara en zona del comercio, que es la del reloj del negocio; la deuda
        // se asigna a su fecha a las doce del día (mediodía bien entrado).
        var business = await reference.BusinessAsync(ct);
        // "Today" is taken in the business time zone, not UTC, so a date that is already tomorrow
        // in UTC can still be accepted.
        var today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, business.TimeZoneId));
        if (r.Date > today)
            throw new AppException(AppErrorKind.Validation, "manual_debt.date", "La fecha de la deuda no puede ser posterior a hoy.");
        // Past dates are pinned to local noon before conversion so the entry stays on that
        // calendar date in the business zone, while today's debt keeps the real instant to sort
        // after earlier entries of the day.
        var occurredUtc = r.Date == today ? clock.UtcNow
            : clock.LocalToUtc(r.Date.ToDateTime(new TimeOnly(12, 0)), business.TimeZoneId);
        // With no due date, the debt falls due on its own date.
        var dueOn = r.DueOn ?? r.Date;

        var id = await tx.RunAsync(async () =>
        {
            ManualDebt debt;

            if (kind == ManualDebtKind.Receivable)
            {
                var customer = await data.FirstOrDefaultAsync(data.Query<Customer>().Where(c => c.Id == r.PartyId), ct)
                    ?? throw AppException.NotFound("customer.not_found", "Cliente no encontrado.");
                if (customer.IsFinalConsumer)
                    throw new AppException(AppErrorKind.Validation, "manual_debt.final_consumer",
                        "El consumidor final no puede tener deudas. Elija un cliente identificado.");

                // El saldo del cliente es el mayor: los cargos y abonos que hay en
                // él, cualquiera que sea el documento que los originó.
                var balance = (await data.ListAsync(
                    data.Query<AccountEntry>().Where(e => e.CustomerId == customer.Id), ct)).Sum(e => e.Signed);
                // The limit is checked against the whole ledger balance. With a limit of 500,000
                // and a balance of 620,000, the message shows 0 available rather than −120,000.
                if (!customer.CanOwe(balance, r.Amount))
                    throw AppException.Conflict("credit.limit", $"Supera el cupo de crédito de {customer.Name}: cupo {customer.CreditLimit:N0}, debe {balance:N0}, disponible {Math.Max(0, customer.CreditLimit - balance):N0}. Para registrarla, aumente el cupo en la ficha del cliente.");

                // The number is drawn only after the party and limit checks pass, so a rejected
                // debt never calls the allocator.
                var number = await numbers.NextAsync(SeriesKind.ManualReceivable, ct);
                debt = new ManualDebt(number, ManualDebtSide.Receivable, customer.Id, customer.Name,
                    r.Amount, r.Date, dueOn, r.Reference, r.Notes, clock.UtcNow, actor.UserId);
                data.Add(new AccountEntry(customer.Id, occurredUtc, AccountEntryKind.Charge, r.Amount,
                    number, debt.Id, dueOn, actor.UserId));
            }
            else
            {
                var supplier = await data.FirstOrDefaultAsync(data.Query<Supplier>().Where(s => s.Id == r.PartyId), ct)
                    ?? throw AppException.NotFound("supplier.not_found", "Proveedor no encontrado.");

                // Lo que se le debe al proveedor crece igual aunque corresponda a un
                // pago pendiente: es obligación a su nombre hasta que se salde.
                var number = await numbers.NextAsync(SeriesKind.ManualPayable, ct);
                debt = new ManualDebt(number, ManualDebtSide.Payable, supplier.Id, supplier.Name,
                    r.Amount, r.Date, dueOn, r.Reference, r.Notes, clock.UtcNow, actor.UserId);
                data.Add(new SupplierAccountEntry(supplier.Id, occurredUtc, SupplierEntryKind.Invoice,
                    r.Amount, number, debt.Id, debt.Reference, dueOn, actor.UserId));
            }

            data.Add(debt);
            audit.Add(new AuditEntry(clock.UtcNow,
                kind == ManualDebtKind.Receivable ? "receivables.manual_debt" : "payables.manual_debt",
                actor.UserId, null, actor.Terminal,
                $"{debt.Number} {debt.PartyName}: {debt.Amount:N0} del {debt.Date:dd/MM/yyyy}, vence {dueOn:dd/MM/yyyy}" +
                (debt.Reference is null ? "" : $", ref. {debt.Reference}"), null));
            // Saving inside the runner lets the debt, its ledger entry and the audit record go
            // through together.
            await uow.SaveChangesAsync(ct);
            return debt.Id;
        }, ct);

        // The debt is re-read after the transaction so the result carries the current document
        // number and the user's display name.
        return await GetAsync(id, ct);
    }

    public async Task<ManualDebtDto> GetAsync(Guid id, CancellationToken ct = default)
    {
        var d = await data.FirstOrDefaultAsync(data.Query<ManualDebt>().Where(x => x.Id == id), ct)
            ?? throw AppException.NotFound("manual_debt.not_found", "Deuda no encontrada.");

        // El documento y el usuario se añaden aparte: el documento no se desnormaliza
        // (puede cambiar en la ficha).
        var documentNumber = d.Side == ManualDebtSide.Receivable
            ? (await data.FirstOrDefaultAsync(data.Query<Customer>().Where(c => c.Id == d.PartyId), ct))?.DocumentNumber
            : (await data.FirstOrDefaultAsync(data.Query<Supplier>().Where(s => s.Id == d.PartyId), ct))?.TaxId;
        // A missing user gives an empty name, and a missing party gives a null document, rather
        // than an error.
        var user = await data.FirstOrDefaultAsync(data.Query<User>().Where(u => u.Id == d.UserId), ct);
        return new ManualDebtDto(d.Id, d.Number, (ManualDebtKind)d.Side, d.PartyId, d.PartyName, documentNumber,
            d.Amount, d.Date, d.DueOn, d.Reference, d.Notes, d.CreatedUtc, user?.DisplayName ?? "");
    }

    public async Task<ManualDebtDto> GetByNumberAsync(string number, CancellationToken ct = default)
    {
        // Lookup trims and upper-cases the input, so it matches only numbers stored in upper case.
        var n = number.Trim().ToUpperInvariant();
        var d = await data.FirstOrDefaultAsync(data.Query<ManualDebt>().Where(x => x.Number == n), ct)
            ?? throw AppException.NotFound("manual_debt.not_found", $"No existe la deuda {n}.");
        return await GetAsync(d.Id, ct);
    }
}
