using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Tests;

/// <summary>The catalog as the till reaches it, and the till's charge.</summary>
public sealed class CatalogPosTests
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

    private readonly ReferenceData _reference;
    private readonly CatalogService _catalog;

    public CatalogPosTests()
    {
        _reference = new ReferenceData(_store, _store, null!, new CountryRegistry([new Lanverex.Countries.Colombia.ColombiaPack()]));
        var inventory = new InventoryService(_store, _store, _store, new Numbers(), _store, _store, _reference, new SiteScope(_store));
        _catalog = new CatalogService(_store, _store, _store, _store, null!, inventory, _reference, null!, null!,
            new NullLabelScaleGateway(), _store, new SiteScope(_store));
    }

    private static readonly Actor Admin = new(Guid.NewGuid(), "ANA", new HashSet<string> { "products.create", "catalog.manage" }, "T1", 0);

    private async Task<ProductDto> RiceAsync()
    {
        var tax = new TaxRate("IVA19", "IVA 19%", TaxKind.Iva, 19m);
        var category = new Category("GRANOS");
        _store.Add(tax);
        _store.Add(category);
        _store.Add(new UnitOfMeasure("UND", "Unidad", false, 0));
        return await _catalog.SaveProductAsync(new SaveProductRequest("p1", "Arroz", category.Id, "UND", SellBy.Unit, tax.Id,
            2500m, 1000m, true, true, false, ["7701234"]), Admin, null);
    }

    [Fact]
    public async Task A_saved_product_is_found_by_its_barcode_with_its_price_and_its_list_price()
    {
        var dto = await RiceAsync();
        var list = new PriceList("Mayorista");
        _store.Add(list);
        _store.Add(new ProductPrice(list.Id, dto.Id, 2200m));

        var found = Assert.Single(await _catalog.FindPosProductByCodeAsync("p1"));
        var match = await _catalog.ResolveCodeAsync("7701234", default);

        Assert.Equal((dto.Id, "P1", 2500m, 19m), (found.Id, found.Code, found.Price, dto.TaxPercent));
        Assert.Equal(2200m, await _catalog.SalePriceAsync(match!.Product, null, list.Id, default));
    }
}
