/*
 * Builds the shared pieces that business reports rely on: option lists for the filter selectors, a
 * per-query period context, readable filter notes for a report table, and id-keyed lookup
 * dictionaries. FiltersAsync checks the "reports.view" permission and limits branches, warehouses,
 * registers and sellers to the actor's site scope. ContextAsync turns the query's local business
 * dates into UTC bounds and packs them into a Ctx with the query and site filter. NotesAsync later
 * reads the query back from that Ctx. Name resolves an optional id against one of the name
 * dictionaries, with a fallback.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    /// <summary>The option sets every selector draws from.</summary>
    public async Task<ReportFilterOptionsDto> FiltersAsync( Actor actor, CancellationToken ct = default )
    {
        // The permission check runs before any data is read.
        actor.Require("reports.view");
        // Only branches, warehouses and registers are narrowed through scope.Of. Categories,
        // brands, users, suppliers and accounts are listed in full.
        var scope = await sites.ForAsync(actor, ct);
        var branches = ( await data.ListAsync(scope.Of(data.Query<Branch>()), ct) )
            .OrderBy(b => b.Name)
            .Select(b => new NamedOption(b.Id, b.Name))
            .ToList();
        var warehouses = ( await data.ListAsync(scope.Of(data.Query<Warehouse>()), ct) )
            .OrderBy(w => w.Name)
            .Select(w => new NamedOption(w.Id, w.Name))
            .ToList();
        // Soft-deleted categories, users and suppliers are left out here. Brands have no such
        // filter, so every brand is offered.
        var categories = ( await data.ListAsync(data.Query<Category>().Where(c => c.DeletedUtc == null), ct) )
            .OrderBy(c => c.Name)
            .Select(c => new NamedOption(c.Id, c.Name))
            .ToList();
        var brands = ( await data.ListAsync(data.Query<Brand>(), ct) )
            .OrderBy(b => b.Name)
            .Select(b => new NamedOption(b.Id, b.Name))
            .ToList();
        var users = ( await data.ListAsync(data.Query<User>().Where(u => u.DeletedUtc == null), ct) )
            .OrderBy(u => u.DisplayName)
            .Select(u => new NamedOption(u.Id, u.DisplayName))
            .ToList();
        var suppliers = ( await data.ListAsync(data.Query<Supplier>().Where(s => s.DeletedUtc == null), ct) )
            .OrderBy(s => s.Name)
            .Select(s => new NamedOption(s.Id, s.Name, s.TaxId))
            .ToList();
        // Only active accounts are offered, sorted by code. The option is keyed by the account
        // code rather than by an id.
        var accounts = ( await data.ListAsync(data.Query<LedgerAccount>().Where(a => a.IsActive), ct) )
            .OrderBy(a => a.Code)
            .Select(a => new AccountOption(a.Code, a.Name))
            .ToList();
        // Built from the scoped branch list only. GetValueOrDefault therefore yields null for a
        // register whose branch is not in it.
        var branchNames = branches.ToDictionary(b => b.Id, b => b.Name);
        var registers = ( await data.ListAsync(scope.Of(data.Query<CashRegister>()), ct) )
            .OrderBy(r => r.Name)
            .Select(r => new NamedOption(r.Id, r.Name, branches.Count > 1 ? branchNames.GetValueOrDefault(r.BranchId) : null))
            .ToList();
        var sellers = ( await data.ListAsync(data.Query<Seller>().Where(s => s.DeletedUtc == null), ct) )
            .Where(s => scope.IsAll || s.BranchIds == null || s.AllowedBranches.Any(scope.AllowsBranch))
            .OrderBy(s => s.Name)
            .Select(s => new NamedOption(s.Id, s.Name))
            .ToList();
        return new ReportFilterOptionsDto(branches, warehouses, categories, brands, users, suppliers, accounts, registers,
            sellers);
    }

    /// <summary>The period of one query: inclusive days, plus the same local days turned into UTC starts for querying.</summary>
    private async Task<Ctx> ContextAsync( ReportQuery q, SiteFilter site, CancellationToken ct )
    {
        // Day boundaries follow the business time zone, not the server's.
        var tz = ( await reference.BusinessAsync(ct) ).TimeZoneId;
        // Today is the local date in that zone, so near midnight it can differ from the UTC date.
        var today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, tz));
        // Missing bounds default to month-to-date. For example, a today on the 15th gives From on
        // the 1st of the same month and To on the 15th.
        var from = q.From ?? new DateOnly(today.Year, today.Month, 1);
        var to = q.To ?? today;
        // Reversed bounds are swapped instead of rejected.
        if (to < from)
        {
            (from, to) = ( to, from );
        }

        // The span is measured as a DayNumber difference. A 3701-day difference fails with a
        // validation error; 3700 passes.
        if (to.DayNumber - from.DayNumber > 3700)
        {
            throw new AppException(AppErrorKind.Validation, "report.range", "El periodo no puede pasar de diez años.");
        }

        // The cutoff defaults to today on its own, regardless of the period chosen.
        var cutoff = q.Cutoff ?? today;
        // The end bounds are the start of the day after To and after Cutoff. A query using start
        // <= t < end therefore covers the whole last local day. For To = day D, the end is the UTC
        // instant of local midnight that begins D+1.
        return new Ctx(q, site, tz, today, from, to, StartOf(from, tz), StartOf(to.AddDays(1), tz), cutoff,
            StartOf(cutoff.AddDays(1), tz));
    }

    /// <summary>
    /// Local midnight of the day is converted to UTC through the clock, using the given zone.
    /// </summary>
    private DateTime StartOf( DateOnly day, string tz ) => clock.LocalToUtc(day.ToDateTime(TimeOnly.MinValue), tz);

    private DateTime Local( DateTime utc, Ctx c ) => clock.ToLocal(utc, c.Tz);

    private DateOnly LocalDay( DateTime utc, Ctx c ) => DateOnly.FromDateTime(clock.ToLocal(utc, c.Tz));
    
    /// <summary>
    /// Appends one note per filter. A note is added only when the report definition declares that
    /// filter and the query carries a value for it. Each id is looked up on its own. An unknown id
    /// leaves the label with an empty name, except customer and supplier, which show "—".
    /// </summary>
    private async Task NotesAsync( ReportDefinition def, Ctx c, ReportTable table, CancellationToken ct )
    {
        var notes = new List<string>();
        if (def.Filters.HasFlag(ReportFilters.Period))
        {
            notes.Add($"Periodo: {c.From:dd/MM/yyyy} a {c.To:dd/MM/yyyy}");
        }

        if (def.Filters.HasFlag(ReportFilters.Cutoff))
        {
            notes.Add($"Corte: {c.Cutoff:dd/MM/yyyy}");
        }

        var q = c.Q;
        if (def.Filters.HasFlag(ReportFilters.Branch) && q.BranchId is { } branchId)
        {
            var branch = await data.FirstOrDefaultAsync(data.Query<Branch>().Where(x => x.Id == branchId), ct);
            notes.Add("Sucursal: " + branch?.Name);
        }

        if (def.Filters.HasFlag(ReportFilters.Register) && q.RegisterId is { } registerId)
        {
            var register = await data.FirstOrDefaultAsync(data.Query<CashRegister>().Where(x => x.Id == registerId), ct);
            notes.Add("Caja: " + register?.Name);
        }

        if (def.Filters.HasFlag(ReportFilters.Seller) && q.SellerId is { } sellerId)
        {
            var seller = await data.FirstOrDefaultAsync(data.Query<Seller>().Where(x => x.Id == sellerId), ct);
            notes.Add("Vendedor: " + seller?.Name);
        }

        if (def.Filters.HasFlag(ReportFilters.Warehouse) && q.WarehouseId is { } warehouseId)
        {
            var warehouse = await data.FirstOrDefaultAsync(data.Query<Warehouse>().Where(x => x.Id == warehouseId), ct);
            notes.Add("Bodega: " + warehouse?.Name);
        }

        if (def.Filters.HasFlag(ReportFilters.Category) && q.CategoryId is { } categoryId)
        {
            var category = await data.FirstOrDefaultAsync(data.Query<Category>().Where(x => x.Id == categoryId), ct);
            notes.Add("Categoría: " + category?.Name);
        }

        if (def.Filters.HasFlag(ReportFilters.Brand) && q.BrandId is { } brandId)
        {
            var brand = await data.FirstOrDefaultAsync(data.Query<Brand>().Where(x => x.Id == brandId), ct);
            notes.Add("Marca: " + brand?.Name);
        }

        if (def.Filters.HasFlag(ReportFilters.Customer) && q.CustomerId is { } customerId)
        {
            var customer = await data.FirstOrDefaultAsync(data.Query<Customer>().Where(x => x.Id == customerId), ct);
            notes.Add(customer is null ? "Cliente: —" : "Cliente: " + customer.Name + " · " + customer.DocumentNumber);
        }

        if (def.Filters.HasFlag(ReportFilters.Supplier) && q.SupplierId is { } supplierId)
        {
            var supplier = await data.FirstOrDefaultAsync(data.Query<Supplier>().Where(x => x.Id == supplierId), ct);
            // The tax id suffix is added only when TaxId is non-empty.
            notes.Add("Proveedor: " + ( supplier is null ? "—" : supplier.Name + ( supplier.TaxId is { Length: > 0 } tax ? " · NIT " + tax : "" ) ));
        }

        if (def.Filters.HasFlag(ReportFilters.User) && q.UserId is { } userId)
        {
            var user = await data.FirstOrDefaultAsync(data.Query<User>().Where(x => x.Id == userId), ct);
            notes.Add("Usuario: " + user?.DisplayName);
        }

        if (def.Filters.HasFlag(ReportFilters.Origin) && q.Electronic is { } electronic)
        {
            notes.Add(electronic ? "Solo documentos electrónicos" : "Solo documentos POS");
        }

        if (def.Filters.HasFlag(ReportFilters.Account) && !string.IsNullOrWhiteSpace(q.Account))
        {
            notes.Add("Cuenta: " + q.Account.Trim());
        }

        if (def.Groupings is { Count: > 0 } groups)
        {
            // A grouping value that matches no option adds nothing. The first option is treated as
            // the default and is not noted.
            var chosen = groups.FirstOrDefault(g => g.Value == q.Grouping);
            if (chosen is not null && chosen != groups[0])
            {
                notes.Add(chosen.Label);
            }
        }

        // Notes are collected first and then written in this fixed order.
        foreach (var note in notes)
        {
            table.Note(note);
        }
    }

    private async Task<Dictionary<Guid, Product>> ProductsAsync( IEnumerable<Guid> ids, CancellationToken ct )
    {
        // Duplicates are removed before building the Contains list. Ids with no matching product
        // are simply absent from the result.
        var distinct = ids.Distinct().ToList();
        return ( await data.ListAsync(data.Query<Product>().Where(p => distinct.Contains(p.Id)), ct) )
            .ToDictionary(p => p.Id);
    }

    private async Task<Dictionary<Guid, string>> CategoryNamesAsync( CancellationToken ct )
    {
        // Unlike FiltersAsync, this includes soft-deleted categories, so ids on any stored row
        // still resolve to a name.
        return ( await data.ListAsync(data.Query<Category>(), ct) ).ToDictionary(c => c.Id, c => c.Name);
    }

    private async Task<Dictionary<Guid, string>> BrandNamesAsync( CancellationToken ct )
    {
        return ( await data.ListAsync(data.Query<Brand>(), ct) ).ToDictionary(c => c.Id, c => c.Name);
    }

    private async Task<Dictionary<Guid, string>> WarehouseNamesAsync( CancellationToken ct )
    {
        return ( await data.ListAsync(data.Query<Warehouse>(), ct) ).ToDictionary(c => c.Id, c => c.Name);
    }

    private static string Name( IReadOnlyDictionary<Guid, string> names, Guid? id, string none )
    {
        // Both a null id and an id missing from the dictionary return the fallback.
        return id is { } key && names.TryGetValue(key, out var name) ? name : none;
    }
}
