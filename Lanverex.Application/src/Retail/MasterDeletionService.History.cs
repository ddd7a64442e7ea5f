/*
 * Lists the soft-deleted master records of one kind for the admin deletion history, and names who
 * deleted each one. The caller's permission for the kind is checked first. Then one query on the
 * class's store projects that entity's deleted rows into a shared Row shape. A second batched
 * query looks up the display names of the deleters. Finally the rows are sorted newest first and
 * turned into DTOs, so the store query order does not matter.
 */
namespace Lanverex.Application.Retail;

using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

/// <summary>
/// Soft-deleted master records visible to admins for the «Eliminados» history. Each row carries when it
/// was deleted and who deleted it, so the list answers the operational "quién y cuándo" without digging
/// through the audit log.
/// </summary>
public sealed partial class MasterDeletionService
{
    /// <summary>Live soft-deleted rows of <paramref name="kind"/>, newest first.</summary>
    public async Task<IReadOnlyList<DeletedRecordDto>> ListAsync(Actor actor, MasterKind kind, CancellationToken ct)
    {
        // This runs before any store query is issued, so a caller without permission for the kind
        // never reaches the data queries below.
        MasterDeletionService.RequirePermission(actor, kind);

        // Each arm keeps only rows whose DeletedUtc is set, which is why DeletedUtc!.Value can be
        // read in the projection. The Code column differs by kind: Code, DocumentNumber, TaxId,
        // Account or Prefix, and it is null for categories, users and report templates. A control
        // number range has no single name, so one is built from its printer and range, for example
        // printer "P1" with 100 to 200 gives "P1 100–200". Kinds without an arm get an empty list,
        // and the method then returns an empty result.
        var rows = kind switch
        {
            MasterKind.Product => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Catalog.Product>().Where(p => p.DeletedUtc != null)
                .Select(p => new Row(p.Id, p.Code, p.Name, p.DeletedUtc!.Value, p.DeletedById)), ct),
            MasterKind.Category => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Catalog.Category>().Where(c => c.DeletedUtc != null)
                .Select(c => new Row(c.Id, null, c.Name, c.DeletedUtc!.Value, c.DeletedById)), ct),
            MasterKind.Customer => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Customers.Customer>().Where(c => c.DeletedUtc != null)
                .Select(c => new Row(c.Id, c.DocumentNumber, c.Name, c.DeletedUtc!.Value, c.DeletedById)), ct),
            MasterKind.Supplier => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Inventory.Supplier>().Where(s => s.DeletedUtc != null)
                .Select(s => new Row(s.Id, s.TaxId, s.Name, s.DeletedUtc!.Value, s.DeletedById)), ct),
            MasterKind.User => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Users.User>().Where(u => u.DeletedUtc != null)
                .Select(u => new Row(u.Id, null, u.DisplayName, u.DeletedUtc!.Value, u.DeletedById)), ct),
            MasterKind.Seller => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Sales.Seller>().Where(s => s.DeletedUtc != null)
                .Select(s => new Row(s.Id, s.Code, s.Name, s.DeletedUtc!.Value, s.DeletedById)), ct),
            MasterKind.Waiter => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Restaurant.Waiter>().Where(w => w.DeletedUtc != null)
                .Select(w => new Row(w.Id, w.Code, w.Name, w.DeletedUtc!.Value, w.DeletedById)), ct),
            MasterKind.CashConcept => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Cash.CashConcept>().Where(c => c.DeletedUtc != null)
                .Select(c => new Row(c.Id, c.Account, c.Name, c.DeletedUtc!.Value, c.DeletedById)), ct),
            MasterKind.Currency => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Currencies.Currency>().Where(c => c.DeletedUtc != null)
                .Select(c => new Row(c.Id, c.Code, c.Name, c.DeletedUtc!.Value, c.DeletedById)), ct),
            MasterKind.ExchangeRateType => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Currencies.ExchangeRateType>().Where(t => t.DeletedUtc != null)
                .Select(t => new Row(t.Id, t.Code, t.Name, t.DeletedUtc!.Value, t.DeletedById)), ct),
            MasterKind.ControlNumberRange => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Fiscal.ControlNumberRange>().Where(r => r.DeletedUtc != null)
                .Select(r => new Row(r.Id, r.Prefix, r.PrinterName + " " + r.FromNumber + "–" + r.ToNumber, r.DeletedUtc!.Value, r.DeletedById)), ct),
            MasterKind.ReportTemplate => await this.store.ListAsync(this.store.Query<Lanverex.Domain.Common.ReportTemplate>().Where(t => t.DeletedUtc != null)
                .Select(t => new Row(t.Id, null, t.Name, t.DeletedUtc!.Value, t.DeletedById)), ct),
            _ => new List<Row>(),
        };

        // Resolve deleter names for rows that carry an id (one query for all of them).
        var userIds = rows.Where(r => r.By.HasValue).Select(r => r.By!.Value).Distinct().ToList();
        // The deleter ids are matched only by id, with no DeletedUtc filter, so a deleter who is
        // soft-deleted too still resolves to a name. When userIds is empty the query still runs,
        // with an empty Contains.
        var users = await this.store.ListAsync(this.store.Query<Lanverex.Domain.Users.User>().Where(u => userIds.Contains(u.Id))
            .Select(u => new { u.Id, u.DisplayName }), ct);
        // Maps each user id to its display name, so each row can be resolved in memory without
        // further queries.
        var names = users.ToDictionary(u => u.Id, u => u.DisplayName);

        // Rows are sorted here in memory by deletion time. The deleter name is null when the row
        // has no DeletedById or when that id matched no user.
        return rows.OrderByDescending(r => r.When)
            .Select(r => new DeletedRecordDto(r.Id, r.Code, r.Name, r.When, r.By is { } b && names.TryGetValue(b, out var n) ? n : null))
            .ToList();
    }
}
