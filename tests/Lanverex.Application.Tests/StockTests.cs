/*
 * Tests the stock side of InventoryService: purchases, exits past the stock on hand, adjustments
 * and deleting a stocked product. This part of StockTests holds the shared fixtures used by both
 * parts: one Store per test, the service factory, a clerk with no permissions, a seeded product
 * and warehouse, and a level reader. Every service gets _store for all of its stores, so the tests
 * check results by querying the Store directly.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Modules;

namespace Lanverex.Application.Tests;

/// <summary>The stock side: movements, average cost, shortages, adjustments.</summary>
public sealed partial class StockTests
{
    /// <summary>
    /// xUnit creates a new StockTests for each test, so this Store is never shared between tests.
    /// </summary>
    private readonly Store _store = new();

    private InventoryService Inventory() => new(_store, _store, _store, new Numbers(), _store, _store,
        new ReferenceData(_store, _store, null!, new CountryRegistry([])), new SiteScope(_store));

    /// <summary>
    /// The actor has no permissions; tests that need one copy it with a permission set of their
    /// own.
    /// </summary>
    private static readonly Actor Clerk = new(Guid.NewGuid(), "ANA", new HashSet<string>(), "T1", 0);

    /// <summary>
    /// Stores a new product and warehouse and returns the product with the warehouse's Id.
    /// </summary>
    private (Product Product, Guid WarehouseId) Stocked()
    {
        var product = new Product("P1", "ARROZ", null, "UND", SaleMode.Unit, Guid.NewGuid(), 500m, 0m, true);
        var warehouse = new Warehouse("PRINCIPAL", Guid.NewGuid(), true);
        _store.Add(product);
        _store.Add(warehouse);
        return (product, warehouse.Id);
    }

    /// <summary>
    /// Single throws when no stock level, or more than one, exists for the pair, so this also
    /// checks that exactly one row is kept.
    /// </summary>
    private decimal Level(Guid productId, Guid warehouseId) =>
        _store.Query<StockLevel>().Single(l => l.ProductId == productId && l.WarehouseId == warehouseId).Quantity;

    [Fact]
    public async Task Purchases_raise_stock_and_average_the_cost()
    {
        var (product, warehouseId) = Stocked();
        var inventory = Inventory();
        var buyer = Clerk with { Permissions = new HashSet<string> { "purchases.receive" } };

        // Two purchases of 10 units, at 100 and at 200, give an average of (10×100 + 10×200) / 20
        // = 150.
        foreach (var cost in new[] { 100m, 200m })
            await inventory.RegisterPurchaseAsync(buyer, new FullPurchaseRequest(null, "DISTRIBUIDORA", null, null, null,
                warehouseId, null, [new FullPurchaseLineInput(product.Id, 10m, cost)]));

        Assert.Equal(20m, Level(product.Id, warehouseId));
        Assert.Equal(150m, product.Cost);
        // Each movement keeps the running balance after it: 10 after the first purchase, 20 after
        // the second.
        Assert.Equal([10m, 20m], _store.Query<StockMovement>().Select(m => m.BalanceQuantity));
        // The last purchase is payable in full: 10 × 200 = 2,000.
        Assert.Equal(2000m, _store.Query<PurchaseEntry>().Last().Payable);
    }

    [Fact]
    public async Task An_exit_beyond_the_stock_goes_negative_and_records_the_shortage()
    {
        var (product, warehouseId) = Stocked();
        var inventory = Inventory();
        await inventory.RecordAsync(product, warehouseId, MovementType.Purchase, 2m, 100m, "C-1", null, null, Clerk.UserId, default);

        // Selling 5 against 2 on hand is allowed, takes the stock to −3 and costs the exit at the
        // 100 average.
        var result = await inventory.RecordAsync(product, warehouseId, MovementType.Sale, -5m, null, "V-1", null, null, Clerk.UserId, default);

        Assert.Equal(-3m, Level(product.Id, warehouseId));
        Assert.Equal(100m, result.UnitCost);
        // Only the 3 units sold beyond the stock are recorded as a shortage.
        Assert.Equal(3m, Assert.Single(_store.Query<StockShortage>()).Quantity);
    }

    [Fact]
    public async Task An_adjustment_moves_the_stock_and_keeps_its_document()
    {
        var (product, warehouseId) = Stocked();
        var inventory = Inventory();
        await inventory.RecordAsync(product, warehouseId, MovementType.Purchase, 10m, 100m, "C-1", null, null, Clerk.UserId, default);

        // A damage adjustment of −3 takes the stock from 10 to 7.
        var dto = await inventory.RegisterAdjustmentAsync(Clerk, new FullAdjustmentRequest(AdjustmentCause.Damage, "roto", warehouseId,
            [new FullAdjustmentLineInput(product.Id, -3m)]));

        Assert.Equal(7m, Level(product.Id, warehouseId));
        Assert.Equal("Adjustment-1", dto.Number);
        Assert.Equal(-3m, Assert.Single(dto.Lines).QuantityDelta);
        // The movement's reason joins the cause's label and the typed note.
        Assert.Equal("Daño: roto", _store.Query<StockMovement>().Last().Reason);
    }

    [Fact]
    public async Task A_product_with_stock_cannot_be_deleted_and_one_with_movements_is_only_hidden()
    {
        var (product, warehouseId) = Stocked();
        var inventory = Inventory();
        var deletion = new MasterDeletionService(_store, _store, _store, _store, _store, _store, new NoModules(), null!,
            new NullLabelScaleGateway(), new ReferenceData(_store, _store, null!, new CountryRegistry([])));
        var admin = Clerk with { Permissions = new HashSet<string> { "catalog.manage" } };
        await inventory.RecordAsync(product, warehouseId, MovementType.Purchase, 5m, 100m, "C-1", null, null, Clerk.UserId, default);

        // Deletion is refused while the product still has 5 in stock.
        var refused = await Assert.ThrowsAsync<AppException>(() => deletion.DeleteAsync(admin, MasterKind.Product, product.Id, null));
        Assert.Equal("delete.blocked", refused.Code);

        // Selling the 5 units leaves zero stock, but the product's movements remain.
        await inventory.RecordAsync(product, warehouseId, MovementType.Sale, -5m, null, "V-1", null, null, Clerk.UserId, default);
        await deletion.DeleteAsync(admin, MasterKind.Product, product.Id, null);
        // The product is kept and only marked deleted, so its movements stay tied to it.
        Assert.NotNull(Assert.Single(_store.Query<Product>()).DeletedUtc);
    }
}
