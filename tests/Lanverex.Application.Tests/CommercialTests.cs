using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Tests;

/// <summary>The commercial side: document voids.</summary>
public sealed class CommercialTests
{
    private readonly Store _store = new();

    private sealed class Numbers : INumberAllocator
    {
        private int _next;
        public Task<string> NextAsync(SeriesKind kind, CancellationToken ct = default) => Task.FromResult($"{kind}-{++_next}");
        public Task<string> NextForBranchAsync(SeriesKind kind, Guid branchId, CancellationToken ct = default) => NextAsync(kind, ct);
        public Task<(string Prefix, long First)> ReserveBlockAsync(SeriesKind kind, int count, CancellationToken ct = default) =>
            throw new NotSupportedException();
    }

    private static readonly Actor Clerk = new(Guid.NewGuid(), "ANA", new HashSet<string> { "inventory.manage" }, "T1", 0);

    private ReferenceData Reference() => new(_store, _store, null!, new CountryRegistry([]));

    private InventoryService Inventory() => new(_store, _store, _store, new Numbers(), _store, _store, Reference(), new SiteScope(_store));

    [Fact]
    public async Task Voiding_an_adjustment_puts_the_stock_back_once()
    {
        var product = new Product("P1", "ARROZ", null, "UND", SaleMode.Unit, Guid.NewGuid(), 500m, 0m, true);
        var warehouse = new Warehouse("PRINCIPAL", Guid.NewGuid(), true);
        _store.Add(product);
        _store.Add(warehouse);
        var inventory = Inventory();
        var voids = new DocumentVoidService(_store, _store, _store, _store, _store, new AuthorizationGuard(_store, _store), inventory);
        await inventory.RecordAsync(product, warehouse.Id, MovementType.Purchase, 10m, 100m, "C-1", null, null, Clerk.UserId, default);
        var adjustment = await inventory.RegisterAdjustmentAsync(Clerk, new AdjustmentRequest3(AdjustmentCause.Damage, "roto", warehouse.Id,
            [new AdjustmentLineInput3(product.Id, -3m)]));

        var request = new VoidDocumentRequest(VoidKind.Adjustment, adjustment.Id, " error ");
        var voided = await voids.VoidAsync(Clerk, request);

        Assert.Equal("error", voided.Reason);
        Assert.Equal(10m, _store.Query<StockLevel>().Single().Quantity);
        Assert.Equal(100m, _store.Query<StockMovement>().Last().UnitCost);
        Assert.Equal("void.already", (await Assert.ThrowsAsync<AppException>(() => voids.VoidAsync(Clerk, request))).Code);
    }
}
