using Lanverex.Application.Abstractions;
using Lanverex.Application.Fiscal;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Tests;

/// <summary>
/// The offline upload: what the till sold without the server becomes a sale through the POS checkout, once;
/// what cannot become one is held on the server.
/// </summary>
public sealed class OfflineSalesTests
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

    private sealed class NoModules : IModuleGate
    {
        public IReadOnlyCollection<ModuleKind> Enabled => [];
        public bool IsEnabled(ModuleKind module) => false;
    }

    private OfflineSalesService Service()
    {
        var numbers = new Numbers();
        var reference = new ReferenceData(_store, _store, null!, new CountryRegistry([new Lanverex.Countries.Colombia.ColombiaPack()]));
        var guard = new AuthorizationGuard(_store, _store);
        var inventory = new InventoryService(_store, _store, _store, numbers, _store, _store, reference, new SiteScope(_store));
        var catalog = new CatalogService(_store, _store, _store, _store, null!, inventory, reference, null!, null!, null!, _store, new SiteScope(_store));
        var cash = new CashService(_store, _store, _store, numbers, _store, _store, guard, reference, new NoModules());
        var keys = new OperationKeys(_store, _store, _store, _store);
        var pos = new PosService(_store, _store, _store, numbers, _store, _store, guard, reference, catalog, inventory, cash,
            new FiscalIssuer(_store, _store, new NoModules(), reference), keys, new FiscalDeviceService(_store, _store, _store));
        return new OfflineSalesService(_store, _store, _store, numbers, _store, _store, reference, pos, null!, keys);
    }

    [Fact]
    public async Task An_uploaded_offline_sale_becomes_a_sale_once_and_one_that_cannot_is_held()
    {
        _store.Add(new BusinessProfile("MI TIENDA", "900123456", "CO", "America/Bogota"));
        _store.Add(Customer.CreateFinalConsumer());
        var branch = new Branch("01", "Principal", true);
        var warehouse = new Warehouse("PRINCIPAL", branch.Id, true);
        var register = new CashRegister("C1", "Caja 1", branch.Id);
        var tax = new TaxRate("01", "IVA 19", TaxKind.Vat, 19m);
        var product = new Product("P1", "ARROZ", null, "UND", SaleMode.Unit, tax.Id, 1_000m, 600m, false);
        var session = new CashSession(register.Id, branch.Id, warehouse.Id, Guid.NewGuid(), "ANA", 0, _store.UtcNow.AddHours(-2));
        _store.Add(branch); _store.Add(warehouse); _store.Add(register); _store.Add(tax); _store.Add(product); _store.Add(session);
        var actor = new Actor(Guid.NewGuid(), "ANA", new HashSet<string> { "sales.create" }, "CAJA 1", 0);
        var sold = new OfflineSaleDto(Guid.NewGuid(), register.Id, "SC-1", _store.UtcNow.AddHours(-1), "ANA",
            [new OfflineSaleLineDto(product.Id, "P1", "ARROZ", 2m, 1_000m)],
            [new OfflinePaymentDto(PayMethod.Cash, 2_000m, 2_000m, null, "Efectivo", "")], 2_000m);
        var unknown = sold with { Id = Guid.NewGuid(), Number = "SC-2", Lines = [new OfflineSaleLineDto(Guid.NewGuid(), "X9", "BORRADO", 1m, 500m)] };
        var offline = Service();

        var first = await offline.UploadAsync(actor, new OfflineUploadRequest([sold, unknown]));
        var second = await offline.UploadAsync(actor, new OfflineUploadRequest([sold]));

        Assert.Equal(["SC-1"], first.Accepted);
        Assert.Equal([sold.Id, unknown.Id], first.Stored!);
        Assert.True(Assert.Single(first.Rejected).Held);
        Assert.Equal(["SC-1"], second.Duplicates);
        Assert.Equal([sold.Id], second.Stored!);
        var sale = Assert.Single(_store.Query<Sale>());
        Assert.Equal(("SC-1", sold.Id, session.Id, 2_000m), (sale.Number, sale.OfflineSourceId, sale.CashSessionId, sale.Total));
        Assert.Empty(_store.Query<SaleDraft>());
        var held = Assert.Single(_store.Query<OfflineHeldSale>());
        Assert.Equal(("SC-2", OfflineHeldStatus.Pending), (held.Number, held.Status));
    }
}
