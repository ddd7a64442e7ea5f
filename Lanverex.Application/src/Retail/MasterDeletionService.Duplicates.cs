namespace Lanverex.Application.Retail;

// Out of the build: other shapes of MasterDeletionService.Plan, moved out of their fragments. Built: the
// one in MasterDeletionService.Plan.cs (Name, Blockers, KeepsHistory, Apply, ProductCount, AfterSave),
// whose names the callers read.
public sealed partial class MasterDeletionService
{
    // From MasterDeletionService.SetupPlans.cs.
    /// <summary>El diagnóstico de borrar y la acción sobre el almacén.</summary>
    private sealed record Plan(string Name, List<string> Blockers, bool Soft, Func<Task> Do, int AlsoRemoved = 0, Action? AfterCommit = null);

    // From MasterDeletionService.ProductPrepare.cs.
    public sealed record Plan(string Summary, IReadOnlyList<string> Blockers,
        bool Keeps, Func<Task> Commit, int Status = 0, Action? OnLifeboat = null);

    // From MasterDeletionService.CatalogPlans.cs; built: PlanCustomerAsync (MasterDeletionService.CustomerPlan.cs), on Domain's
    // IsFinalConsumer and AccountEntry.
    private async Task<Plan> CustomerPlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var customer = await _data.FirstOrDefaultAsync(
                           _data.Query<Customer>().Where(c => c.Id == id && c.DeletedUtc == null), ct)
                       ?? throw AppException.NotFound("customer.not_found", "Cliente no encontrado.");
        var blockers = new List<string>();
        if (customer.IsDefaultConsumer)
            blockers.Add("es el cliente «Consumidor final»");

        // The default consumer starts as kept, so even its action only tombstones it.
        var keeps = customer.IsDefaultConsumer;
        // Any sale for this customer both blocks and forces a tombstone.
        var hasSales = await _data.AnyAsync(
            _data.Query<Sale>().Where(s => s.CustomerId == id), ct);
        if (hasSales)
        {
            keeps = true;
            blockers.Add("aparece en documentos de venta conservables");
        }
        // This counts tax document lines for the customer, not an amount. One line is enough to
        // block.
        var balance = await _data.CountAsync(
                          _data.Query<TaxDocumentLine>()
                              .Where(l => l.EntityKind == TaxDocumentEntityKind.Customer && l.EntityId == id), ct);
        if (balance > 0)
            blockers.Add($"tiene saldo en {balance} documento(s)");

        return new Plan(customer.Name, blockers, keeps, async () =>
        {
            if (keeps) customer.MarkDeleted(actor.UserId, _clock.UtcNow);
            else
            {
                // Contacts are removed only on a hard delete; a tombstoned customer keeps them.
                foreach (var contact in await _data.ListAsync(
                             _data.Query<CustomerContact>().Where(c => c.CustomerId == id), ct))
                    _data.Remove(contact);
                _data.Remove(customer);
            }
        }, 0);
    }
}
