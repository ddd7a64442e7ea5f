/*
 * Builds the deletion plan for one customer, which is kept in a soft-deleted state if it has any
 * history and removed outright otherwise. It loads the customer, gathers human-readable blocker
 * messages in Spanish from the business settings and related records, and checks eight record
 * types for any reference to the customer. The returned Plan carries the customer's name, the
 * blockers, the keep flag and a delete action. Every check runs when the plan is built, so later
 * changes to the data are not seen by the action.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class MasterDeletionService
{
    private async Task<Plan> PlanCustomerAsync(Guid id, Actor actor, CancellationToken ct)
    {
        // Only customers not yet soft-deleted match, so asking again for a customer already marked
        // deleted gives the not-found error.
        var customer = await dataStore.FirstOrDefaultAsync(
                           dataStore.Query<Customer>().Where(c => c.Id == id && c.DeletedUtc == null), ct)
                       ?? throw AppException.NotFound("customer.not_found", "Cliente no encontrado.");

        // Blockers are gathered independently, so one customer can collect several messages at
        // once.
        var blockers = new List<string>();
        if (customer.IsFinalConsumer) blockers.Add("el consumidor final lo usa el sistema en todas las ventas sin cliente");
        if ((await business.BusinessAsync(ct)).DefaultCustomerId == id)
            blockers.Add("es el cliente con el que empieza cada venta; cámbielo primero en Configuración › Ventas y tiquete");

        // The balance is the sum of the signed ledger entries. For example, entries of +50000 and
        // -20000 give 30000, which reports money owed with no decimals. A total of exactly zero
        // adds no blocker, but the entries still force a soft delete below.
        var balance = (await dataStore.ListAsync(dataStore.Query<AccountEntry>().Where(e => e.CustomerId == id), ct)).Sum(e => e.Signed);
        if (balance > 0) blockers.Add($"tiene {balance:N0} de cartera por cobrar");
        if (balance < 0) blockers.Add($"tiene un saldo a favor de {-balance:N0}");
        if (await dataStore.AnyAsync(dataStore.Query<Layaway>().Where(l => l.CustomerId == id && l.Status == LayawayStatus.Open), ct))
            blockers.Add("tiene un apartado vigente");
        if (await dataStore.AnyAsync(dataStore.Query<Quote>().Where(q => q.CustomerId == id && q.Status == QuoteStatus.Open), ct))
            blockers.Add("tiene una cotización o un pedido abierto");
        if (await dataStore.AnyAsync(dataStore.Query<SaleDraft>().Where(d => d.CustomerId == id), ct))
            blockers.Add("está en una venta en curso o en espera");
        if (await dataStore.AnyAsync(dataStore.Query<GiftCard>().Where(g => g.CustomerId == id && g.IsActive && g.Balance > 0), ct))
            blockers.Add("tiene una tarjeta regalo con saldo");

        // A customer with any history is kept as a soft delete, so past records still name it.
        var keeps = await dataStore.AnyAsync(dataStore.Query<Sale>().Where(s => s.CustomerId == id), ct)
                    || await dataStore.AnyAsync(dataStore.Query<AccountEntry>().Where(e => e.CustomerId == id), ct)
                    || await dataStore.AnyAsync(dataStore.Query<Quote>().Where(q => q.CustomerId == id), ct)
                    || await dataStore.AnyAsync(dataStore.Query<Layaway>().Where(l => l.CustomerId == id), ct)
                    || await dataStore.AnyAsync(dataStore.Query<GiftCard>().Where(g => g.CustomerId == id), ct)
                    || await dataStore.AnyAsync(dataStore.Query<LoyaltyMovement>().Where(m => m.CustomerId == id), ct)
                    || await dataStore.AnyAsync(dataStore.Query<CouponRedemption>().Where(r => r.CustomerId == id), ct)
                    || await dataStore.AnyAsync(dataStore.Query<SerialItem>().Where(s => s.CustomerId == id), ct);

        // The delete action uses the `keeps` value computed here, at planning time.
        return new Plan(customer.Name, blockers, keeps, () =>
        {
            // Both branches act on the customer object loaded above, not on a fresh read.
            if (keeps) customer.MarkDeleted(actor.UserId, clock.UtcNow);
            else dataStore.Remove(customer);
            return Task.CompletedTask;
        });
    }
}
