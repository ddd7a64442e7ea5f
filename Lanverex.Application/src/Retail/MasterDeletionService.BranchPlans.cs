using Lanverex.Application.Abstractions;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Integrations;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

/// <summary>
/// Decides whether sedes, cajas, listas, impuestos y mínimos o máximos
/// can go away. Whatever still depends on them is listed first — the message
/// says what keeps them, so an administrator is guided rather than refused.
/// </summary>
public sealed partial class MasterDeletionService
{
    private async Task<Plan> BranchPlanAsync(
        Actor actor, Guid id, CancellationToken ct)
    {
        var branch = (await _data.FirstOrDefaultAsync(
            _data.Query<Branch>().Where(b => b.Id == id && b.DeletedUtc == null), ct))
            ?? throw AppException.NotFound("branch.not_found", "La sucursal no existe.");
        var blockers = new List<string>();

        if (branch.IsDefault)
            blockers.Add("es la sucursal principal; marque otra como principal primero");

        // Active rows below a removed branch would simply stop resolving on
        // screens and receipts, which is what this check exists to prevent.
        var registers = await _data.CountAsync(_data.Query<CashRegister>()
            .Where(r => r.BranchId == id && r.DeletedUtc == null), ct);
        var storage = await _data.CountAsync(_data.Query<Warehouse>()
            .Where(w => w.BranchId == id && w.DeletedUtc == null), ct);
        // Only active tills and warehouses block; stamped ones are handled by the reference check
        // below.
        if (registers > 0 || storage > 0)
            blockers.Add($"tiene {registers} caja(s) y {storage} bodega(s); elimínelas primero");

        // Only quotes still in Active status block; quotes in any other status only decide
        // stamping.
        if (await _data.AnyAsync(_data.Query<Quote>()
            .Where(q => q.BranchId == id && q.Status == QuoteStatus.Open), ct))
            blockers.Add("tiene cotizaciones o pedidos abiertos");

        if (await _data.AnyAsync(_data.Query<NumberingRange>()
            .Where(r => r.BranchId == id && r.DeletedUtc == null), ct))
            blockers.Add("tiene numeración de facturación electrónica asignada; cámbiela de sucursal o elimínela");

        var users = await _data.ListAsync(_data.Query<User>()
            .Where(u => u.BranchIds != null && u.DeletedUtc == null), ct);
        // A user whose allowed list holds only this branch would be left with none once it is
        // stripped below, so that user blocks instead. Take(3) only caps how many names the
        // message shows; one stranded user is enough to block.
        var stranded = users.Where(u => u.AllowedBranches.Count == 1 && u.AllowedBranches[0] == id)
            .Select(u => u.DisplayName).Take(3).ToList();
        if (stranded.Count > 0)
            blockers.Add($"es la única sucursal de {string.Join(", ", stranded)}; asígneles otra");

        var sellers = await _data.ListAsync(_data.Query<Seller>()
            .Where(s => s.BranchIds != null && s.DeletedUtc == null), ct);
        var soleSeller = sellers.Where(s => s.AllowedBranches.Count == 1 && s.AllowedBranches[0] == id)
            .Select(s => s.Name).Take(3).ToList();
        if (soleSeller.Count > 0)
            blockers.Add($"es la única sede de los vendedores {string.Join(", ", soleSeller)}; asígneles otra en Ventas › Vendedores y metas");

        // Promotions and coupons carry their own sede list; dropping this sede
        // out of a list that named only it would leave the promotion running
        // everywhere, so it is said to an administrator instead.
        var rules = (await _data.ListAsync(_data.Query<PriceRule>()
            .Where(r => r.BranchIds != null), ct)).Where(r => r.Branches.Contains(id)).ToList();
        var soleRule = rules.Where(r => r.Branches.Count == 1).Select(r => r.Name).Take(3).ToList();
        if (soleRule.Count > 0)
            blockers.Add($"es la única sede de la promoción {string.Join(", ", soleRule)}; asígnele otra o elimínela en Ventas › Promociones y cupones");

        var coupons = (await _data.ListAsync(_data.Query<Coupon>()
            .Where(c => c.BranchIds != null && c.DeletedUtc == null), ct)).Where(c => c.Branches.Contains(id)).ToList();
        var soleCoupon = coupons.Where(c => c.Branches.Count == 1).Select(c => c.Code).Take(3).ToList();
        if (soleCoupon.Count > 0)
            blockers.Add($"es la única sede del cupón {string.Join(", ", soleCoupon)}; asígnele otra o elimínelo en Ventas › Promociones y cupones");

        var lists = await _data.ListAsync(_data.Query<PriceList>().Where(l => l.BranchId == id)
            .Select(l => l.Name).Take(3), ct);
        if (lists.Count > 0)
            blockers.Add($"la lista de precios {string.Join(", ", lists)} es de esta sede; cámbiela de sede o elimínela");

        // Conserved rows refer to the branch id forever, which is harmless;
        // while any do, the row is stamped rather than removed.
        var referenced = await _data.AnyAsync(_data.Query<Quote>().Where(q => q.BranchId == id), ct)
            || await _data.AnyAsync(_data.Query<CashRegister>().Where(r => r.BranchId == id), ct)
            || await _data.AnyAsync(_data.Query<Warehouse>().Where(w => w.BranchId == id), ct);

        return new Plan(branch.Name, blockers, referenced, () =>
        {
            // These lists were loaded when the plan was built. Each one loses only this id, and a
            // list that named only this branch has already raised a blocker above.
            foreach (var user in users.Where(u => u.AllowedBranches.Contains(id)))
                user.SetBranches(user.AllowedBranches.Where(b => b != id));
            foreach (var seller in sellers.Where(s => s.AllowedBranches.Contains(id)))
                seller.SetBranches(seller.AllowedBranches.Where(b => b != id));
            foreach (var rule in rules)
                rule.SetBranches(rule.Branches.Where(b => b != id));
            foreach (var coupon in coupons)
                coupon.SetBranches(coupon.Branches.Where(b => b != id));

            if (referenced)
                branch.MarkDeleted(actor.UserId, _clock.UtcNow);
            else
                _data.Remove(branch);
            return Task.CompletedTask;
        }, 0, null);
    }

    private async Task<Plan> RegisterPlanAsync(
        Actor actor, Guid id, CancellationToken ct)
    {
        var register = (await _data.FirstOrDefaultAsync(
            _data.Query<CashRegister>().Where(r => r.Id == id && r.DeletedUtc == null), ct))
            ?? throw AppException.NotFound("register.not_found", "La caja no existe.");
        var blockers = new List<string>();

        // Every sale needs a register, so the last one cannot go and the point
        // of sale could never be opened.
        if (!await _data.AnyAsync(_data.Query<CashRegister>()
            .Where(r => r.Id != id && r.DeletedUtc == null), ct))
            blockers.Add("es la única caja; el negocio necesita al menos una");

        var open = await _data.AnyAsync(_data.Query<CashSession>()
            .Where(s => s.RegisterId == id && s.Status == CashSessionStatus.Open), ct);
        if (open) blockers.Add("tiene un turno abierto; ciérrelo primero");

        var held = await _data.AnyAsync(_data.Query<SaleDraft>()
            .Where(d => d.RegisterId == id), ct);
        if (held) blockers.Add("tiene una venta en curso o en espera");

        if (await _data.AnyAsync(_data.Query<NumberingRange>()
            .Where(r => r.RegisterId == id && r.DeletedUtc == null), ct))
            blockers.Add("tiene numeración de facturación electrónica asignada; cámbiela de caja o elimínela");

        // Sessions and sales point at the till that worked them, so the row is
        // stamped rather than removed.
        var keeps = await _data.AnyAsync(_data.Query<CashSession>()
            .Where(s => s.RegisterId == id), ct)
            || await _data.AnyAsync(_data.Query<Sale>()
            .Where(s => s.RegisterId == id), ct);

        // Terminals are queried when the action runs, not when the plan is built, so a device
        // assigned after the check is still released.
        return new Plan(register.Code + " " + register.Name, blockers, keeps, async () =>
        {
            // A device registered to the till is released rather than dangling.
            foreach (var terminal in await _data.ListAsync(_data.Query<RegisteredTerminal>()
                .Where(t => t.RegisterId == id), ct))
                terminal.AssignRegister(null);

            if (keeps)
                register.MarkDeleted(actor.UserId, _clock.UtcNow);
            else
                _data.Remove(register);
        }, 0, null);
    }

    private async Task<Plan> PriceListPlanAsync(
        Guid id, CancellationToken ct)
    {
        // Looked up without a DeletedUtc filter, so the row is found even if it was stamped
        // earlier.
        var list = (await _data.FirstOrDefaultAsync(_data.Query<PriceList>().Where(l => l.Id == id), ct))
            ?? throw AppException.NotFound("price_list.not_found", "La lista de precios no existe.");
        var blockers = new List<string>();

        if (await _data.AnyAsync(_data.Query<SaleDraft>().Where(d => d.PriceListId == id), ct))
            blockers.Add("hay una venta en curso o en espera con esta lista");

        // Customers only carry the pointer, so detaching it is enough; the
        // prices in the list itself go too.
        var customers = await _data.ListAsync(_data.Query<Customer>()
            .Where(c => c.PriceListId == id), ct);

        // Never stamped, so every pointer to the list is cleared or removed inside the action
        // before the list itself goes. The count covers only customers not in the trash: five
        // customers on the list with two deleted gives 3, though all five lose the pointer.
        return new Plan(list.Name, blockers, false, async () =>
        {
            foreach (var price in await _data.ListAsync(_data.Query<ProductPrice>()
                .Where(p => p.PriceListId == id), ct))
                _data.Remove(price);

            foreach (var customer in customers)
                customer.ClearPriceList();

            foreach (var branch in await _data.ListAsync(_data.Query<Branch>()
                .Where(b => b.PriceListId == id), ct))
                branch.ClearPriceList();

            foreach (var integration in await _data.ListAsync(_data.Query<Integration>()
                .Where(i => i.PriceListId == id), ct))
                integration.ClearPriceList();

            // A presentation can carry a price of its own per list; a price
            // that leads nowhere would linger on the product forever, so it
            // goes with the list.
            foreach (var price in await _data.ListAsync(_data.Query<PresentationPrice>()
                .Where(p => p.PriceListId == id), ct))
                _data.Remove(price);

            _data.Remove(list);
        }, customers.Count(c => !c.DeletedUtc.HasValue), null);
    }

    private async Task<Plan> StockPolicyPlanAsync(
        Guid id, CancellationToken ct)
    {
        var policy = (await _data.FirstOrDefaultAsync(
            _data.Query<StockPolicy>().Where(p => p.Id == id), ct))
            ?? throw AppException.NotFound("stock_policy.not_found", "Ese mínimo y máximo ya no existe.");
        // A missing product or warehouse row falls back to a generic phrase, so the description
        // still reads as a sentence.
        var product = await _data.FirstOrDefaultAsync(
            _data.Query<Lanverex.Domain.Catalog.Product>().Where(p => p.Id == policy.ProductId).Select(p => p.Name), ct) ?? "el producto";
        var warehouse = await _data.FirstOrDefaultAsync(
            _data.Query<Warehouse>().Where(w => w.Id == policy.WarehouseId).Select(w => w.Name), ct) ?? "la bodega";

        return new Plan($"el mínimo y máximo de {product} en {warehouse}", new List<string>(), false,
            () =>
            {
                // Nothing conserved points at a policy, so it simply goes.
                _data.Remove(policy);
                return Task.CompletedTask;
            }, 0, null);
    }

    private async Task<Plan> TaxRatePlanAsync(
        Guid id, CancellationToken ct)
    {
        var rate = (await _data.FirstOrDefaultAsync(_data.Query<TaxRate>().Where(t => t.Id == id), ct))
            ?? throw AppException.NotFound("tax.not_found", "El impuesto no existe.");
        var blockers = new List<string>();

        // The general tax is what the system offers a business whose regime
        // taxes sales — removing it would leave that business offering nothing.
        if (rate.Code == "IVA19")
            blockers.Add("el IVA 19 % es la tarifa general que el sistema propone; desactívelo si no lo usa");

        // A product that still names the row would show a blank tax on its
        // screen, including the ones in the trash.
        var products = await _data.CountAsync(_data.Query<Lanverex.Domain.Catalog.Product>()
            .Where(p => p.TaxRateId == id), ct);
        if (products > 0)
            blockers.Add($"la tienen {products} producto(s), incluidos los eliminados; cámbieles el impuesto primero");

        return new Plan(rate.Name ?? "", blockers, false,
            async () =>
            {
                // The settings pointer would otherwise dangle.
                foreach (var profile in await _data.ListAsync(_data.Query<BusinessProfile>(), ct))
                    profile.ForgetTaxRate(id);

                _data.Remove(rate);
            }, 0, null);
    }
}
