using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Customers;

namespace Lanverex.Application.Retail;

// Deletes master records the way a merchant means it.
//
// A category, brand, unit, customer or supplier is a *reference*: a product,
// a sale, a debt points at it. So each master carries a plan instead of a
// plain delete: move what depends on it, or say plainly what still stands in
// the way. A record that past documents still point at becomes a tombstone
// rather than being removed.
public sealed partial class MasterDeletionService
{
    // True when any record refers to one of these products.
    private async Task<bool> ProductHasHistoryAsync(List<Guid> ids, CancellationToken ct)
        => await _data.AnyAsync(
               _data.Query<StockMovement>().Where(m => ids.Contains(m.ProductId)), ct) ||
           await _data.AnyAsync(
               _data.Query<SaleLine>().Where(l => ids.Contains(l.ProductId)), ct) ||
           await _data.AnyAsync(
               _data.Query<PurchaseEntryLine>().Where(l => ids.Contains(l.ProductId)), ct) ||
           await _data.AnyAsync(
               _data.Query<InventoryAdjustmentLine>().Where(l => ids.Contains(l.ProductId)), ct) ||
           await _data.AnyAsync(
               _data.Query<InventoryVoucherLine>().Where(l => ids.Contains(l.ProductId)), ct) ||
           await _data.AnyAsync(
               _data.Query<StockTransferLine>().Where(l => ids.Contains(l.ProductId)), ct) ||
           await _data.AnyAsync(
               _data.Query<PhysicalCountLine>().Where(l => ids.Contains(l.ProductId)), ct) ||
           await _data.AnyAsync(
               _data.Query<PurchaseOrderLine>().Where(l => ids.Contains(l.ProductId)), ct) ||
           await _data.AnyAsync(
               _data.Query<Quote>().Where(q => q.Lines.Any(l => ids.Contains(l.ProductId))), ct) ||
           await _data.AnyAsync(
               _data.Query<Layaway>().Where(q => q.Lines.Any(l => ids.Contains(l.ProductId))), ct) ||
           await _data.AnyAsync(
               _data.Query<DiningOrderItem>().Where(i => ids.Contains(i.ProductId)), ct) ||
           await _data.AnyAsync(
               _data.Query<ProductionBatch>().Where(b => ids.Contains(b.ProductId)), ct) ||
           await _data.AnyAsync(
               _data.Query<ProductionLine>().Where(l => ids.Contains(l.ComponentId)), ct) ||
           await _data.AnyAsync(
               _data.Query<SerialItem>().Where(s => ids.Contains(s.ProductId)), ct) ||
           await _data.AnyAsync(
               _data.Query<Lot>().Where(l => ids.Contains(l.ProductId)), ct);

    // Drops the product's stock levels, cost layers, prices, stock policies,
    // kitchen info and product price rules, then removes the product itself.
    private async Task RemoveProductAsync(Product product, CancellationToken ct)
    {
        // Rows that refer to the product by id are removed before the product itself.
        foreach (var level in await _data.ListAsync(
                     _data.Query<StockLevel>().Where(s => s.ProductId == product.Id), ct))
            _data.Remove(level);
        foreach (var layer in await _data.ListAsync(
                     _data.Query<CostLayer>().Where(l => l.ProductId == product.Id), ct))
            _data.Remove(layer);
        foreach (var price in await _data.ListAsync(
                     _data.Query<ProductPrice>().Where(p => p.ProductId == product.Id), ct))
            _data.Remove(price);
        foreach (var policy in await _data.ListAsync(
                     _data.Query<StockPolicy>().Where(s => s.ProductId == product.Id), ct))
            _data.Remove(policy);
        foreach (var kitchen in await _data.ListAsync(
                     _data.Query<ProductKitchenInfo>().Where(k => k.ProductId == product.Id), ct))
            _data.Remove(kitchen);
        // Only product-scoped rules aimed at this product are removed; category and brand rules
        // are left alone.
        foreach (var rule in await _data.ListAsync(
                     _data.Query<PriceRule>().Where(
                         r => r.Scope == PriceRuleScope.Product && r.TargetId == product.Id), ct))
            _data.Remove(rule);
        _data.Remove(product);
    }

    // ---- categories -------------------------------------------------

    private async Task<Plan> CategoryPlanAsync(
        Actor actor, Guid id, Guid? moveTo, CancellationToken ct)
    {
        // Tombstoned categories are excluded, so asking to delete one again gives not found.
        var category = await _data.FirstOrDefaultAsync(
                           _data.Query<Category>().Where(c => c.Id == id && c.DeletedUtc == null), ct)
                       ?? throw AppException.NotFound("category.not_found", "Categoría no encontrada.");
        var products = await _data.ListAsync(
            _data.Query<Product>().Where(p => p.CategoryId == id && p.DeletedUtc == null), ct);
        var blockers = new List<string>();
        Category? target = null;
        if (moveTo is { } to)
        {
            // The target must be live and must differ from the category being deleted. An invalid
            // target throws before any blocker is gathered.
            target = await _data.FirstOrDefaultAsync(
                         _data.Query<Category>().Where(
                             c => c.Id == to && c.Id != id && c.DeletedUtc == null), ct)
                     ?? throw new AppException(
                         AppErrorKind.Validation, "category.move_target",
                         "Elija otra categoría para pasar los productos.");
        }
        else if (products.Count > 0)
            blockers.Add($"tiene {products.Count} producto(s); elija a qué categoría pasan");

        // Sale lines keep their category for as long as the sale lives, so a
        // category a sale was ever made under survives as a tombstone.
        var keeps = await _data.AnyAsync(
            _data.Query<SaleLine>().Where(l => l.CategoryId == id), ct) ||
                    await _data.AnyAsync(
            _data.Query<Product>().Where(p => p.CategoryId == id && p.DeletedUtc != null), ct);
        // The action runs later on the products and the keeps flag captured here. The last
        // argument is how many products move.
        return new Plan(category.Name, blockers, keeps, async () =>
        {
            // The target is null only when no moveTo was given, and then any product adds a
            // blocker. With no products the loop never dereferences it.
            foreach (var product in products)
                product.MoveToCategory(target!.Id);
            foreach (var kitchen in await _data.ListAsync(
                         _data.Query<CategoryKitchenInfo>().Where(k => k.CategoryId == id), ct))
                _data.Remove(kitchen);
            foreach (var rule in await _data.ListAsync(
                         _data.Query<PriceRule>().Where(
                             r => r.Scope == PriceRuleScope.Category && r.TargetId == id), ct))
                _data.Remove(rule);
            // A category some sale line or tombstoned product names becomes a tombstone; one that
            // neither names is removed outright.
            if (keeps) category.MarkDeleted(actor.UserId, _clock.UtcNow);
            else _data.Remove(category);
        }, products.Count);
    }

    // ---- brands -----------------------------------------------------

    private async Task<Plan> BrandPlanAsync(
        Guid id, Guid? moveTo, CancellationToken ct)
    {
        // Brands are never tombstoned; keeps is always false below, so the brand row is always
        // removed.
        var brand = await _data.FirstOrDefaultAsync(
                        _data.Query<Brand>().Where(b => b.Id == id), ct)
                    ?? throw AppException.NotFound("brand.not_found", "Marca no encontrada.");
        // Tombstoned products are loaded too, so none is left pointing at the removed brand. Only
        // live ones count as blockers or as moved.
        var products = await _data.ListAsync(
            _data.Query<Product>().Where(p => p.BrandId == id), ct);
        var live = products.Where(p => p.DeletedUtc is null).ToList();
        var blockers = new List<string>();
        if (moveTo is { } to)
        {
            // A target equal to the brand itself, or one that does not exist, is a validation
            // error.
            if (to == id || !await _data.AnyAsync(
                    _data.Query<Brand>().Where(b => b.Id == to), ct))
                throw new AppException(
                    AppErrorKind.Validation, "brand.move_target",
                    "Elija otra marca para pasar los productos.");
        }
        else if (live.Count > 0)
            blockers.Add($"tiene {live.Count} producto(s); elija a qué marca pasan");

        return new Plan(brand.Name, blockers, false, async () =>
        {
            // Tombstoned products lose the brand; live ones move to the new one.
            foreach (var product in products)
                product.SetBrand(product.DeletedUtc is null ? moveTo : null);
            // Brand-scoped rules are filtered in memory by their brand list. RemoveBrand runs only
            // for rules listing this brand, and the rule is removed when it returns true.
            foreach (var rule in await _data.ListAsync(
                         _data.Query<PriceRule>().Where(r => r.Scope == PriceRuleScope.Brand), ct))
                if (rule.Brands.Contains(id) && rule.RemoveBrand(id))
                    _data.Remove(rule);
            _data.Remove(brand);
        }, live.Count);
    }

    // ---- units ------------------------------------------------------

    private async Task<Plan> UnitPlanAsync(Guid id, CancellationToken ct)
    {
        var unit = await _data.FirstOrDefaultAsync(
                       _data.Query<UnitOfMeasure>().Where(u => u.Id == id), ct)
                   ?? throw AppException.NotFound("unit.not_found", "Unidad no encontrada.");
        var blockers = new List<string>();
        // UND is the unit a product takes when none is given; such a product
        // would be left pointing at a unit that no longer exists.
        if (unit.Code == "UND")
            blockers.Add("UND es la unidad que toma un producto cuando no se indica otra");
        // Products refer to a unit by code, not by id. Only live products count, so tombstoned
        // ones may still carry this code after removal.
        var inUse = await _data.CountAsync(
            _data.Query<Product>().Where(p => p.Unit == unit.Code && p.DeletedUtc == null), ct);
        if (inUse > 0)
            blockers.Add($"la usan {inUse} producto(s); cámbieles la unidad primero");
        return new Plan($"{unit.Code} {unit.Name}", blockers, false,
            () =>
            {
                // Units are never tombstoned and no products move, hence the count of 0.
                _data.Remove(unit);
                return Task.CompletedTask;
            }, 0);
    }

    // ---- customers --------------------------------------------------

    // General is the till's default sale customer and can never go.
    //
    // A customer a sale was ever made for cannot leave the master table
    // either; such a customer becomes a tombstone instead — out of every
    // lookup, kept for whoever still reads it.
    // ---- suppliers --------------------------------------------------

    // A supplier that was bought from, or was given credit, survives as a
    // tombstone. One with no purchases and no account entries is removed
    // outright.
    private async Task<Plan> SupplierPlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var supplier = await _data.FirstOrDefaultAsync(
                           _data.Query<Supplier>().Where(s => s.Id == id && s.DeletedUtc == null), ct)
                       ?? throw AppException.NotFound("supplier.not_found", "Proveedor no encontrado.");
        var blockers = new List<string>();
        // The balance is computed from the supplier's account entries.
        var entries = await _data.ListAsync(
            _data.Query<SupplierAccountEntry>().Where(e => e.SupplierId == id), ct);
        // Signed entries add up to the balance. For example, +500 and -200 give 300, shown as "se
        // le deben 300". Exactly zero adds no blocker. N0 drops decimals, so 0.4 still blocks but
        // shows as 0.
        var balance = entries.Sum(e => e.Signed);
        if (balance > 0m)
            blockers.Add($"se le deben {balance:N0}");
        else if (balance < 0m)
            blockers.Add($"tiene un saldo a favor del negocio de {-balance:N0}");
        // Historical partially received orders count as open, alongside open and partially
        // received ones.
        var hasOpenOrders = await _data.AnyAsync(
            _data.Query<PurchaseOrder>().Where(
                o => o.SupplierId == id &&
                     (o.Status == PurchaseOrderStatus.Draft || o.Status == PurchaseOrderStatus.Sent ||
                      o.Status == PurchaseOrderStatus.PartiallyReceived)), ct);
        if (hasOpenOrders)
            blockers.Add("tiene una orden de compra abierta");
        // Any account entry forces a tombstone, even when the entries sum to zero. The checks
        // short-circuit, so later queries run only if earlier ones find nothing.
        var keeps =
            await _data.AnyAsync(
                _data.Query<PurchaseEntry>().Where(p => p.SupplierId == id), ct) ||
            await _data.AnyAsync(
                _data.Query<SupplierAccountEntry>().Where(e => e.SupplierId == id), ct) ||
            await _data.AnyAsync(
                _data.Query<SupplierPayment>().Where(p => p.SupplierId == id), ct) ||
            await _data.AnyAsync(
                _data.Query<PurchaseOrder>().Where(o => o.SupplierId == id), ct);

        return new Plan(supplier.Name, blockers, keeps, () =>
        {
            if (keeps) supplier.MarkDeleted(actor.UserId, _clock.UtcNow);
            else _data.Remove(supplier);
            return Task.CompletedTask;
        }, 0);
    }
}
