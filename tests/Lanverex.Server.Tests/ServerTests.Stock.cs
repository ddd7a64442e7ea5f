/*
 * Runs the stock features against the server and database that ServerFixture shares among all
 * tests. Each test makes its own product with a distinct code through ProductAsync, so searches
 * and stock figures are not disturbed by products other tests leave behind. Tests that need a
 * warehouse take the first one the server lists.
 */
using Lanverex.Client;
using Lanverex.Contracts;

namespace Lanverex.Server.Tests;

/// <summary>The stock side through the client's routes: catalog search, lots, adjustments, vouchers, deletion.</summary>
public sealed partial class ServerTests
{
    /// <summary>
    /// Each call makes a new category named after the code and uses the first tax the server lists;
    /// the 2000 is the unit value behind the count test's 400000 (200 × 2000).
    /// </summary>
    private static async Task<ProductDto> ProductAsync(LanverexApiClient client, string code, bool lots = false) =>
        await client.SaveProductAsync(null, new SaveProductRequest(code, "Leche entera " + code,
            (await client.SaveCategoryAsync(null, new SaveCategoryRequest("Lácteos " + code, 1, true))).Id, "UND", SellBy.Unit,
            (await client.GetTaxesAsync())[0].Id, 5000, 2000, true, true, false, [], TracksLots: lots));

    [Fact]
    public async Task A_product_is_found_by_a_lowercase_search_and_by_its_kind()
    {
        var client = server.Client();
        var saved = await ProductAsync(client, "BUS1");

        // The search text is lowercase while the saved name is capitalised, and the code suffix
        // makes the match unique in the shared database.
        var found = await client.GetProductsAsync(new ProductQuery(Search: "leche entera bus1"));
        var standard = await client.GetProductsAsync(new ProductQuery(Kind: ProductType.Standard, SellBy: SellBy.Unit));

        Assert.Equal(saved.Id, Assert.Single(found.Items).Id);
        Assert.Contains(standard.Items, p => p.Id == saved.Id);
    }

    [Fact]
    public async Task The_till_finds_a_product_by_its_name_typed_without_accents()
    {
        var client = server.Client();
        var saved = await client.SaveProductAsync(null, new SaveProductRequest("AZU1", "Azúcar morena",
            (await client.SaveCategoryAsync(null, new SaveCategoryRequest("Dulces", 1, true))).Id, "UND", SellBy.Unit,
            (await client.GetTaxesAsync())[0].Id, 5000, 2000, true, true, false, []));

        // Typed in lowercase and without the accent, yet it must resolve to the saved product.
        var found = await client.GetAvailabilityAsync("azucar morena", null);

        Assert.Equal(saved.Id, found.ProductId);
    }

    [Fact]
    public async Task A_purchase_of_a_lot_product_raises_the_lot_and_an_adjustment_and_a_voucher_are_listed()
    {
        var client = server.Client();
        var product = await ProductAsync(client, "LOT1", lots: true);
        var warehouse = (await client.GetWarehousesAsync())[0].Id;
        // Six units go into lot L-7, expiring 20 days from today, in the first warehouse.
        await client.RegisterFullPurchaseAsync(new FullPurchaseRequest(null, "Lácteos SA", "900555", "F-1", null, warehouse, null,
            [new FullPurchaseLineInput(product.Id, 6, 2000, "L-7", DateOnly.FromDateTime(DateTime.Today.AddDays(20)))]));

        var adjustment = await client.RegisterFullAdjustmentAsync(new FullAdjustmentRequest(AdjustmentCause.Damage, "roto", warehouse,
            [new FullAdjustmentLineInput(product.Id, -1)]));
        await client.RegisterVoucherAsync(new VoucherRequest(VoucherDirection.In, VoucherConcept.Donation, warehouse, null,
            [new VoucherLineInput(product.Id, 1, 2000, "L-7")]));
        // After the purchase of 6, the removal of 1 as damage and the voucher of 1 into L-7, the
        // single lot is expected to hold 6.
        var lot = Assert.Single(await client.GetLotsAsync(product.Id, false));
        var vouchers = await client.GetVouchersAsync(new VoucherQuery(VoucherDirection.In));

        Assert.Equal(("L-7", 6m), (lot.Number, lot.Quantity));
        Assert.Equal(-1, Assert.Single(adjustment.Lines).QuantityDelta);
        Assert.Contains(vouchers.Items, v => v.Lines.Any(l => l.ProductId == product.Id));
    }

    [Fact]
    public async Task A_product_deleted_with_history_is_listed_in_the_bin_and_restored()
    {
        var client = server.Client();
        var product = await ProductAsync(client, "BIN1");
        var warehouse = (await client.GetWarehousesAsync())[0].Id;
        // Stock goes up by 2 and back down to 0, which leaves the product with movement history
        // but nothing on hand.
        await client.RegisterFullAdjustmentAsync(new FullAdjustmentRequest(AdjustmentCause.Other, "alta", warehouse, [new FullAdjustmentLineInput(product.Id, 2)]));
        await client.RegisterFullAdjustmentAsync(new FullAdjustmentRequest(AdjustmentCause.Other, "baja", warehouse, [new FullAdjustmentLineInput(product.Id, -2)]));

        var deleted = await client.DeleteMasterAsync(MasterKind.Product, product.Id);
        var bin = await client.GetDeletedAsync(MasterKind.Product);
        await client.RestoreMasterAsync(MasterKind.Product, product.Id);

        // With history, the product is hidden rather than removed, so it appears in the bin until
        // it is restored.
        Assert.True(deleted.Hidden);
        Assert.Contains(bin, r => r.Id == product.Id);
        Assert.DoesNotContain(await client.GetDeletedAsync(MasterKind.Product), r => r.Id == product.Id);
    }
    [Fact]
    public async Task A_count_with_a_large_difference_is_valued_at_cost_asks_for_approval_and_sets_the_stock()
    {
        var client = server.Client();
        var product = await ProductAsync(client, "CNT1");
        var warehouse = (await client.GetWarehousesAsync())[0].Id;
        // Opens a count on the first warehouse for this product alone; the product has had no
        // movements, so its stock is 0 before the scan.
        var count = await client.OpenCountAsync(new OpenCountRequest(warehouse, null, [product.Id], false));
        await client.ScanCountAsync(count.Id, new CountScanRequest("CNT1", null, 200));

        var counted = await client.GetCountAsync(count.Id);
        var applied = await client.ApplyCountAsync(count.Id, new ApplyCountRequest());
        var stock = (await client.GetStockByWarehouseAsync(product.Id)).Single(s => s.WarehouseId == warehouse);

        // The difference of 200 units at 2000 each is 400000, large enough to need authorization,
        // and applying the count then sets the stock to the counted 200.
        Assert.Equal((true, 400000m), (counted.NeedsAuthorization, counted.DifferenceValue));
        Assert.Equal((CountState.Applied, 200m), (applied.Status, stock.Quantity));
    }
    [Fact]
    public async Task A_supplier_and_its_purchase_are_found_by_a_lowercase_search()
    {
        var client = server.Client();
        var product = await ProductAsync(client, "SUP1");
        var supplier = await client.SaveSupplierAsync(null, new SaveSupplierRequest("Granja del Valle", "900777", null, "3001234567", null, null, true));
        await client.RegisterFullPurchaseAsync(new FullPurchaseRequest(supplier.Id, null, null, "FV-9", null, null, null,
            [new FullPurchaseLineInput(product.Id, 3, 2000)]));

        // The supplier page and the purchase list both take the lowercase text, and each must find
        // only the entries made here.
        var suppliers = await client.GetSuppliersPageAsync("granja del", 0, 10);
        var purchases = await client.GetPurchasesAsync(50, search: "granja del");

        Assert.Equal(supplier.Id, Assert.Single(suppliers.Items).Id);
        Assert.Equal("FV-9", Assert.Single(purchases).InvoiceReference);
    }
}
