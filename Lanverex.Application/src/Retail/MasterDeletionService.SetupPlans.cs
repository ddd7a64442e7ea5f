/*
 * Builds deletion plans for several kinds of master records, such as retention concepts, payment
 * methods, numbering ranges, ledger accounts, payroll entities, terminals, sellers, waiters, cash
 * concepts and ads. Each plan method first loads the record and throws NotFound if it is missing.
 * It then runs its dependency queries, turning each hit into a Spanish blocker message, and works
 * out a keep flag that says the record must be soft-deleted with MarkDeleted rather than removed.
 * The result is a Plan carrying a display name, the blockers, that flag and a deferred action. All
 * checks run when the plan is built, and the action only reuses the entities and flags captured
 * then.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Integrations;
using Lanverex.Application.Accounting;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Application.Retail;

/// <summary>
/// Eliminación de los registros maestros: avisa si algo depende del registro y, si tiene
/// historial, lo desactiva en vez de borrarlo.
/// </summary>
public sealed partial class MasterDeletionService
{

    /// <summary>
    /// The only plan with a fifth Plan argument, which here is the number of suppliers whose
    /// retention list will be edited. Its action strips this id from each of those suppliers and
    /// then removes the concept.
    /// </summary>
    private async Task<Plan> RetentionPlanAsync(Guid id, CancellationToken ct)
    {
        var concept = await _data.FirstOrDefaultAsync(_data.Query<RetentionConcept>()
            .Where(r => r.Id == id), ct) ?? throw AppException.NotFound("retention.not_found", "La retención no existe.");
        var blockers = new List<string>();
        // A blocker is raised when no other retention concept exists, so the last remaining one
        // cannot be deleted.
        if (!await _data.AnyAsync(_data.Query<RetentionConcept>().Where(r => r.Id != id), ct))
            blockers.Add("es la única retención; desactívela si no la usa");
        // Suppliers are matched by the id's text form against RetentionIds, not by Guid.
        var key = id.ToString();
        var suppliers = await _data.ListAsync(_data.Query<Supplier>()
            .Where(s => s.RetentionIds != null && s.RetentionIds.Contains(key)), ct);
        return new Plan(concept.Name, blockers, false, () =>
        {
            // Works on the supplier list loaded while the plan was built, not a fresh query.
            foreach (var supplier in suppliers)
                supplier.SetRetentions(supplier.Retentions.Where(r => r != id));
            _data.Remove(concept);
            return Task.CompletedTask;
        }, suppliers.Count);
    }

    /// <summary>Los medios de fábrica se desactivan; los creados por el negocio se borran.</summary>
    private async Task<Plan> PaymentMethodPlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // Because of the DeletedUtc filter, a method that is already soft-deleted is reported as
        // not found.
        var method = await _data.FirstOrDefaultAsync(_data.Query<PaymentMethodConfig>()
            .Where(m => m.Id == id && m.DeletedUtc == null), ct) ?? throw AppException.NotFound("payment_method.not_found", "El medio de pago no existe.");
        var blockers = new List<string>();
        if (method.IsSystem)
            blockers.Add("es un medio de pago del sistema; desactívelo si no lo usa");
        // Whether the method is kept depends on the reference service's factory check by name, not
        // on IsSystem. A system method is blocked by the check above, and keeps only decides
        // between marking and removing.
        var keeps = await _reference.IsFactoryPaymentMethodAsync(method.Name, ct);
        return new Plan(method.Name, blockers, keeps, () =>
        {
            if (keeps) method.MarkDeleted(actor.UserId, _clock.UtcNow);
            else _data.Remove(method);
            return Task.CompletedTask;
        });
    }

    /// <summary>La numeración con documentos en la DIAN solo se desactiva.</summary>
    private async Task<Plan> RangePlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var range = await _data.FirstOrDefaultAsync(_data.Query<NumberingRange>()
            .Where(r => r.Id == id && r.DeletedUtc == null), ct) ?? throw AppException.NotFound("range.not_found", "La numeración no existe.");
        var blockers = new List<string>();
        // Only documents in Pending, Sent or Rejected status block deletion, while any other
        // status lets it proceed.
        if (await _data.AnyAsync(_data.Query<ElectronicDocument>()
            .Where(d => d.RangeId == id && (d.Status == ElectronicStatus.Pending || d.Status == ElectronicStatus.Sent || d.Status == ElectronicStatus.Rejected)), ct))
            blockers.Add("tiene documentos sin validar por la DIAN; envíelos o corríjalos primero");
        // Any document at all on the range, including validated ones, turns the deletion into a
        // soft delete.
        var keeps = await _data.AnyAsync(_data.Query<ElectronicDocument>().Where(d => d.RangeId == id), ct);
        // With prefix FE and numbers 1 to 1000 the name reads "la numeración FE 1-1000".
        return new Plan($"la numeración {range.Prefix} {range.FromNumber}-{range.ToNumber}", blockers, keeps, () =>
        {
            if (keeps) range.MarkDeleted(actor.UserId, _clock.UtcNow);
            else _data.Remove(range);
            return Task.CompletedTask;
        });
    }

    /// <summary>Una cuenta del PUC no se borra; una cuenta propia se bloquea si algo depende de ella.</summary>
    private async Task<Plan> LedgerAccountPlanAsync(Guid id, CancellationToken ct)
    {
        var account = await _data.FirstOrDefaultAsync(_data.Query<LedgerAccount>()
            .Where(a => a.Id == id), ct) ?? throw AppException.NotFound("account.not_found", "La cuenta no existe.");
        var code = account.Code;
        var blockers = new List<string>();
        if (account.IsSystem)
            blockers.Add("es una cuenta del PUC; desactívela si no la usa");
        // Subaccounts are found by code prefix: for code 1105, any other account whose code starts
        // with 1105, such as 110505, is a blocker.
        if (await _data.AnyAsync(_data.Query<LedgerAccount>().Where(a => a.Id != id && a.Code.StartsWith(code)), ct))
            blockers.Add("tiene subcuentas; elimínelas primero");
        // Journal lines point to accounts by code text, so the match is on the code rather than
        // the Guid.
        if (await _data.AnyAsync(_data.Query<JournalLine>().Where(l => l.Account == code), ct))
            blockers.Add("tiene movimientos contables; desactívela en su lugar");
        var profile = await _data.FirstOrDefaultAsync(_data.Query<BusinessProfile>(), ct);
        // Posting rules are serialized to JSON and searched for the code as a complete quoted
        // string. So "1105" matches a rule value "1105" but not "110505".
        var rules = PostingRules.Accounts(profile?.AccountingAccounts);
        var json = JsonSerializer.Serialize(rules);
        if (json.Contains("\"" + code + "\""))
            blockers.Add("la usa una regla de contabilización (Ajustes de contabilidad); cámbiela primero");
        // Soft-deleted cash concepts do not block, even if they still point to this account.
        if (await _data.AnyAsync(_data.Query<CashConcept>().Where(c => c.Account == code && c.DeletedUtc == null), ct))
            blockers.Add("la usa un concepto de entradas o salidas de caja; cámbiele la cuenta primero");
        // The keep flag is always false here, so an account is either blocked or removed outright.
        return new Plan($"{code} {account.Name}", blockers, false, () =>
        {
            _data.Remove(account);
            return Task.CompletedTask;
        });
    }

    /// <summary>La EPS y los fondos de pensión, cesantías, ARL y caja de compensación.</summary>
    private async Task<Plan> SocialEntityPlanAsync(Guid id, CancellationToken ct)
    {
        var entity = await _data.FirstOrDefaultAsync(_data.Query<SocialSecurityEntity>()
            .Where(e => e.Id == id), ct) ?? throw AppException.NotFound("social_entity.not_found", "La entidad no existe.");
        var blockers = new List<string>();
        // Employees are counted with no status filter, so retired ones also block. The count
        // covers use as EPS, pension fund or severance fund.
        var employees = await _data.CountAsync(_data.Query<Employee>()
            .Where(e => e.EpsId == id || e.PensionFundId == id || e.SeveranceFundId == id), ct);
        if (employees > 0)
            blockers.Add($"la tienen {employees} empleado(s), activos o retirados; cámbiesela primero");
        // The ARL and the family compensation fund are not stored on employees but in the payroll
        // settings, so they are checked there.
        if (await _data.AnyAsync(_data.Query<PayrollSettings>()
            .Where(s => s.ArlId == id || s.FamilyFundId == id), ct))
            blockers.Add("es la ARL o la caja de compensación de los ajustes de nómina");
        return new Plan(entity.Name, blockers, false, () =>
        {
            _data.Remove(entity);
            return Task.CompletedTask;
        });
    }

    /// <summary>Un préstamo no se borra si ya se le descontó a un trabajador.</summary>
    private async Task<Plan> RecurringItemPlanAsync(Guid id, CancellationToken ct)
    {
        var item = await _data.FirstOrDefaultAsync(_data.Query<EmployeeRecurringItem>()
            .Where(i => i.Id == id), ct) ?? throw AppException.NotFound("recurring.not_found", "El concepto no existe.");
        var blockers = new List<string>();
        // An inactive item, or one with a balance of zero or less, passes this check.
        if (item.IsActive && item.Balance > 0)
            blockers.Add("es un préstamo con saldo");
        // Any payroll concept line sourced from this item means it was already deducted, and that
        // blocks deletion.
        if (await _data.AnyAsync(_data.Query<PayrollConceptLine>()
            .Where(l => l.SourceId == id), ct))
            blockers.Add("ya se descontó en una nómina; desactívelo en su lugar");
        return new Plan(item.Description, blockers, false, () =>
        {
            _data.Remove(item);
            return Task.CompletedTask;
        });
    }

    /// <summary>Una integración se borra siempre.</summary>
    private async Task<Plan> IntegrationPlanAsync(Guid id, CancellationToken ct)
    {
        var integration = await _data.FirstOrDefaultAsync(_data.Query<Integration>()
            .Where(i => i.Id == id), ct) ?? throw AppException.NotFound("integration.not_found", "La integración no existe.");
        // The blocker list is empty and the keep flag false, so an integration is always removed.
        return new Plan(integration.Name, new List<string>(), false, () =>
        {
            _data.Remove(integration);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Blocks deleting the terminal the current actor is using. It also blocks a revoked terminal,
    /// because removing that record drops its revoked status.
    /// </summary>
    private async Task<Plan> TerminalPlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var terminal = await _data.FirstOrDefaultAsync(_data.Query<RegisteredTerminal>()
            .Where(t => t.Id == id), ct) ?? throw AppException.NotFound("terminal.not_found", "El equipo no existe.");
        var blockers = new List<string>();
        if (terminal.Id == actor.TerminalId)
            blockers.Add("es el equipo que está usando");
        if (terminal.Status == TerminalStatus.Revoked)
            blockers.Add("está bloqueado; si se elimina podría volver a pedir acceso");
        return new Plan(terminal.Name, blockers, false, () =>
        {
            _data.Remove(terminal);
            return Task.CompletedTask;
        });
    }

    /// <summary>Un vendedor con ventas a su cargo solo se desactiva.</summary>
    private async Task<Plan> SellerPlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var seller = await _data.FirstOrDefaultAsync(_data.Query<Seller>()
            .Where(s => s.Id == id && s.DeletedUtc == null), ct) ?? throw AppException.NotFound("seller.not_found", "El vendedor no existe.");
        // A single sale tied to the seller is enough to make the action a soft delete.
        var keeps = await _data.AnyAsync(_data.Query<Sale>().Where(s => s.SellerId == id), ct);
        return new Plan($"el vendedor {seller.Name}", new List<string>(), keeps, async () =>
        {
            if (keeps)
            {
                seller.MarkDeleted(actor.UserId, _clock.UtcNow);
                return;
            }
            // Seller goals are removed only on a hard delete. A soft-deleted seller keeps its
            // goals.
            foreach (var goal in await _data.ListAsync(_data.Query<SellerGoal>()
                .Where(g => g.SellerId == id), ct)) _data.Remove(goal);
            _data.Remove(seller);
        });
    }

    private async Task<Plan> WaiterPlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var waiter = await _data.FirstOrDefaultAsync(_data.Query<Waiter>()
            .Where(w => w.Id == id && w.DeletedUtc == null), ct) ?? throw AppException.NotFound("waiter.not_found", "El mesero no existe.");
        var blockers = new List<string>();
        // Open and bill-requested orders both count. The message pluralizes from the count, so 1
        // gives "1 cuenta abierta" and 3 gives "3 cuentas abiertas".
        var open = await _data.CountAsync(_data.Query<DiningOrder>()
            .Where(o => o.WaiterId == id && (o.Status == DiningOrderStatus.Open || o.Status == DiningOrderStatus.BillRequested)), ct);
        if (open > 0)
            blockers.Add($"tiene {open} cuenta{(open == 1 ? "" : "s")} abierta{(open == 1 ? "" : "s")}: traspáselas a otro mesero desde el plano de mesas");
        // The three checks are joined with ||, so querying stops at the first kind of history
        // found: dining orders, then sales, then tip payouts.
        var keeps = await _data.AnyAsync(_data.Query<DiningOrder>().Where(o => o.WaiterId == id), ct)
                    || await _data.AnyAsync(_data.Query<Sale>().Where(s => s.WaiterId == id), ct)
                    || await _data.AnyAsync(_data.Query<TipPayout>().Where(p => p.WaiterId == id), ct);
        return new Plan($"el mesero {waiter.Name}", blockers, keeps, async () =>
        {
            // Tables assigned to this waiter are unassigned in both branches, before either the
            // soft or the hard delete.
            foreach (var table in await _data.ListAsync(_data.Query<DiningTable>()
                .Where(t => t.WaiterId == id), ct)) table.AssignWaiter(null);
            if (keeps)
            {
                waiter.MarkDeleted(actor.UserId, _clock.UtcNow);
                return;
            }
            _data.Remove(waiter);
        });
    }

    /// <summary>Un concepto usado en la caja no se borra: solo se desactiva.</summary>
    private async Task<Plan> CashConceptPlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var concept = await _data.FirstOrDefaultAsync(_data.Query<CashConcept>()
            .Where(c => c.Id == id && c.DeletedUtc == null), ct) ?? throw AppException.NotFound("cash_concept.not_found", "El concepto no existe.");
        // Any cash movement that uses the concept makes the action a soft delete instead of a
        // removal.
        var keeps = await _data.AnyAsync(_data.Query<CashMovement>().Where(m => m.ConceptId == id), ct);
        return new Plan($"el concepto {concept.Name}", new List<string>(), keeps, () =>
        {
            if (keeps)
            {
                concept.MarkDeleted(actor.UserId, _clock.UtcNow);
                return Task.CompletedTask;
            }
            _data.Remove(concept);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// There are no checks here: the campaign is always removed.
    /// </summary>
    private async Task<Plan> CampaignPlanAsync(Guid id, CancellationToken ct)
    {
        var campaign = await _data.FirstOrDefaultAsync(_data.Query<Campaign>()
            .Where(c => c.Id == id), ct) ?? throw AppException.NotFound("campaign.not_found", "La campaña no existe.");
        return new Plan(campaign.Name, new List<string>(), false, () =>
        {
            _data.Remove(campaign);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Besides removing the ad, the plan passes an AfterSave callback that deletes the ad's file
    /// from the "displayads" store.
    /// </summary>
    private async Task<Plan> DisplayAdPlanAsync(Guid id, CancellationToken ct)
    {
        var ad = await _data.FirstOrDefaultAsync(_data.Query<DisplayAd>()
            .Where(a => a.Id == id), ct) ?? throw AppException.NotFound("displayad.not_found", "La publicidad no existe.");
        return new Plan($"la publicidad {ad.Title}", new List<string>(), false, () =>
        {
            _data.Remove(ad);
            return Task.CompletedTask;
        }, AfterSave: () => _files.Delete("displayads", ad.FileName));
    }
}
