/*
 * Tests selling offline: a till-side snapshot of what can be sold, and an upload that turns each
 * offline sale into a real sale or holds it on the server. The constructor seeds one shared store
 * with a business profile, the final consumer, a branch with its warehouse and register, a 19 %
 * tax, one product and a cash session. Service() builds a fresh OfflineSalesService over that
 * store, with the POS, cash, inventory and print services it depends on. Each test calls Service()
 * and checks the results of its calls against the store.
 */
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
using Lanverex.Application.Reporting.Documents;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanverex.Application.Tests;

/// <summary>
/// Selling offline: the snapshot the till sells from, and the upload, where what the till sold becomes a
/// sale through the POS checkout, once, and what cannot become one is held on the server.
/// </summary>
public sealed class OfflineSalesTests
{
    /// <summary>
    /// One store instance stands in for every repository and clock argument below, so what one
    /// service writes, the others and the assertions read back.
    /// </summary>
    private readonly Store _store = new();

    private readonly CashRegister _register;
    private readonly Product _product;
    private readonly CashSession _session;
    /// <summary>
    /// The actor holds only sales.create, so the upload has to work with that permission alone.
    /// </summary>
    private readonly Actor _actor = new(Guid.NewGuid(), "ANA", new HashSet<string> { "sales.create" }, "CAJA 1", 0);

    public OfflineSalesTests()
    {
        _store.Add(new BusinessProfile("MI TIENDA", "900123456", "CO", "America/Bogota"));
        _store.Add(Customer.CreateFinalConsumer());
        var branch = new Branch("01", "Principal", true);
        var warehouse = new Warehouse("PRINCIPAL", branch.Id, true);
        _register = new CashRegister("C1", "Caja 1", branch.Id);
        var tax = new TaxRate("01", "IVA 19", TaxKind.Vat, 19m);
        _product = new Product("P1", "ARROZ", null, "UND", SaleMode.Unit, tax.Id, 1_000m, 600m, false);
        // The session opened two hours before the store's clock, so the offline sale stamped one
        // hour ago falls inside it; the first test expects the sale to carry this session's id.
        _session = new CashSession(_register.Id, branch.Id, warehouse.Id, Guid.NewGuid(), "ANA", 0, _store.UtcNow.AddHours(-2));
        _store.Add(branch); _store.Add(warehouse); _store.Add(_register); _store.Add(tax); _store.Add(_product); _store.Add(_session);
    }

    private OfflineSalesService Service()
    {
        var numbers = new Numbers();
        // The null! arguments are dependencies these tests never reach; a path that used one would
        // fail.
        var reference = new ReferenceData(_store, _store, null!, new CountryRegistry([new Lanverex.Countries.Colombia.ColombiaPack()]));
        var guard = new AuthorizationGuard(_store, _store);
        var inventory = new InventoryService(_store, _store, _store, numbers, _store, _store, reference, new SiteScope(_store));
        var catalog = new CatalogService(_store, _store, _store, _store, null!, inventory, reference, null!, null!, null!, _store, new SiteScope(_store));
        var cash = new CashService(_store, _store, _store, numbers, _store, _store, guard, reference, new NoModules());
        var keys = new OperationKeys(_store, _store, _store, _store);
        var pos = new PosService(_store, _store, _store, numbers, _store, _store, guard, reference, catalog, inventory, cash,
            new FiscalIssuer(_store, _store, new NoModules(), reference), keys, new FiscalDeviceService(_store, _store, _store));
        var print = new PrintService(reference, new Brand(), _store, pos, cash, _store, null!,
            new DesignedDocuments(_store, null!, reference, null!, _store, NullLogger<DesignedDocuments>.Instance), null!);
        // Print and the operation keys are handed in alongside POS, so the upload uses the same
        // checkout and keys as an ordinary sale.
        return new OfflineSalesService(_store, _store, _store, numbers, _store, _store, reference, pos, print, keys);
    }

    [Fact]
    public async Task An_uploaded_offline_sale_becomes_a_sale_once_and_one_that_cannot_is_held()
    {
        // Two units at 1,000 make 2,000, paid in cash with exactly 2,000 tendered, which matches
        // the stated total of 2,000.
        var sold = new OfflineSaleDto(Guid.NewGuid(), _register.Id, "SC-1", _store.UtcNow.AddHours(-1), "ANA",
            [new OfflineSaleLineDto(_product.Id, "P1", "ARROZ", 2m, 1_000m)],
            [new OfflinePaymentDto(PayMethod.Cash, 2_000m, 2_000m, null, "Efectivo", "")], 2_000m);
        // A copy of the first sale with its own id and number, whose only line names a product id
        // the store does not have, so it cannot become a sale.
        var unknown = sold with { Id = Guid.NewGuid(), Number = "SC-2", Lines = [new OfflineSaleLineDto(Guid.NewGuid(), "X9", "BORRADO", 1m, 500m)] };
        var offline = Service();

        var first = await offline.UploadAsync(_actor, new OfflineUploadRequest([sold, unknown]));
        // The second upload sends the already accepted sale again, to show that a repeat is
        // reported as a duplicate and not sold twice.
        var second = await offline.UploadAsync(_actor, new OfflineUploadRequest([sold]));

        Assert.Equal(["SC-1"], first.Accepted);
        // Stored lists every uploaded id the server now keeps, whether it became a sale or was
        // held.
        Assert.Equal([sold.Id, unknown.Id], first.Stored!);
        Assert.True(Assert.Single(first.Rejected).Held);
        Assert.Equal(["SC-1"], second.Duplicates);
        // A duplicate is still listed in Stored, so the till can tell that the server has it.
        Assert.Equal([sold.Id], second.Stored!);
        var sale = Assert.Single(_store.Query<Sale>());
        Assert.Equal(("SC-1", sold.Id, _session.Id, 2_000m), (sale.Number, sale.OfflineSourceId, sale.CashSessionId, sale.Total));
        // The checkout goes through a draft, and no draft is left behind once the sale exists.
        Assert.Empty(_store.Query<SaleDraft>());
        var held = Assert.Single(_store.Query<OfflineHeldSale>());
        Assert.Equal(("SC-2", OfflineHeldStatus.Pending), (held.Number, held.Status));
    }

    [Fact]
    public async Task The_snapshot_carries_what_sells_the_final_consumer_and_a_new_block_of_numbers()
    {
        // The flour is priced at 0 and is marked as an ingredient, and the snapshot is expected to
        // leave it out and carry only P1.
        var flour = new Product("I1", "HARINA", null, "KG", SaleMode.Unit, _product.TaxRateId, 0m, 0m, true);
        flour.SetIngredient(true);
        _store.Add(flour);

        var snapshot = await Service().SnapshotAsync(_actor, _register.Id, newBlock: true);

        Assert.Equal(["P1"], snapshot.Products.Select(p => p.Code));
        Assert.Equal(19m, snapshot.Products[0].TaxPercent);
        Assert.Equal(_store.Query<Customer>().Single().Id, snapshot.FinalConsumerId);
        // The expected block of numbers keeps the SC- prefix, starts at 2001 and ends BlockSize
        // numbers later, counting both ends.
        Assert.Equal(new OfflineBlockDto("SC-", 2001, 2000 + OfflineSalesService.BlockSize), snapshot.Block);
    }
}
