/*
 * Tests the supply side with InventoryOpsService, InventoryVoucherService and LedgerService, using
 * the Store, Stocked, Level and Clerk set up in the other part of StockTests. Each test first
 * records stock through an InventoryService and then hands that same instance to the service under
 * test. Stock is then moved by transfers, counts, vouchers or purchase orders. Where the books
 * matter, the test posts by hand: StockBatchAsync collects the movements staged under a document
 * id and PostAsync turns them into journal entries. The assertions then read stock levels and
 * journal lines straight from the Store.
 */
using Lanverex.Application.Accounting;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Tests;

/// <summary>The supply side (InventoryOpsService): transfers, counts, purchase orders.</summary>
public sealed partial class StockTests
{
    /// <summary>
    /// Takes the caller's InventoryService, so transfers, counts and orders move stock through the
    /// same instance that recorded the opening stock.
    /// </summary>
    private InventoryOpsService Ops(InventoryService inventory) => new(_store, _store, _store, new Numbers(), _store, _store,
        new ReferenceData(_store, _store, null!, new CountryRegistry([])), inventory, null!, new AuthorizationGuard(_store, _store), new SiteScope(_store));

    /// <summary>
    /// Copies Clerk with the with expression and replaces only its permission set with the four
    /// supply permissions.
    /// </summary>
    private static readonly Actor Keeper = Clerk with { Permissions = new HashSet<string> { "inventory.transfers", "inventory.counts", "purchases.orders", "purchases.receive" } };

    [Fact]
    public async Task A_transfer_takes_the_stock_out_of_the_origin_and_into_the_destination_on_receipt()
    {
        var (product, from) = Stocked();
        var to = new Warehouse("SUCURSAL", Guid.NewGuid(), true);
        _store.Add(to);
        var inventory = Inventory();
        await inventory.RecordAsync(product, from, MovementType.Purchase, 10m, 100m, "C-1", null, null, Clerk.UserId, default);
        var ops = Ops(inventory);

        // Sending 4 of the 10 units takes them out of the origin at once, leaving 6, while the
        // transfer stays in transit.
        var sent = await ops.SendTransferAsync(Keeper, new TransferRequest(from, to.Id, "reponer", [new TransferLineInput(product.Id, 4m)]));
        Assert.Equal((6m, TransferState.InTransit), (Level(product.Id, from), sent.Status));

        var received = await ops.ReceiveTransferAsync(Keeper, sent.Id);
        // Receipt adds the 4 units to the destination; the origin stays at 6, so it is not charged
        // a second time.
        Assert.Equal((6m, 4m, TransferState.Received), (Level(product.Id, from), Level(product.Id, to.Id), received.Status));
        // The received line keeps the unit cost of 100 that the origin stock was bought at.
        Assert.Equal(100m, Assert.Single(received.Lines).UnitCost);
    }

    [Fact]
    public async Task A_count_applied_sets_the_stock_to_the_counted_figure()
    {
        var (product, warehouseId) = Stocked();
        var inventory = Inventory();
        await inventory.RecordAsync(product, warehouseId, MovementType.Purchase, 10m, 100m, "C-1", null, null, Clerk.UserId, default);
        var ops = Ops(inventory);

        var count = await ops.OpenCountAsync(Keeper, new OpenCountRequest(warehouseId, null, [product.Id], false));
        // The expected figure comes from the stock when counted: 7 counted − 10 expected = −3.
        var line = await ops.ScanCountAsync(Keeper, count.Id, new CountScanRequest("", product.Id, 7m));
        Assert.Equal((10m, -3m), (line.Expected, line.Difference));

        // Applying the count sets the stock to the counted 7 and records the −3 as a single
        // InventoryAdjustment.
        var applied = await ops.ApplyCountAsync(Keeper, count.Id);
        Assert.Equal(7m, Level(product.Id, warehouseId));
        Assert.Equal(CountState.Applied, applied.Status);
        Assert.Equal(-3m, Assert.Single(_store.Query<InventoryAdjustment>()).Lines.Single().QuantityDelta);
    }

    [Fact]
    public async Task A_count_posts_its_shortage_and_a_transfer_between_warehouses_posts_no_loss()
    {
        var (product, from) = Stocked();
        var to = new Warehouse("SUCURSAL", Guid.NewGuid(), true);
        _store.Add(to);
        var inventory = Inventory();
        await inventory.RecordAsync(product, from, MovementType.Initial, 10m, 100m, "INICIAL", null, null, Clerk.UserId, default);
        var ops = Ops(inventory);
        // Shares the same Store as the stock services, so it reads the movements they staged and
        // writes its entries where the test can query them.
        var ledger = new LedgerService(_store, _store, new ReferenceData(_store, _store, null!, new CountryRegistry([])), _store, _store);
        // As the commit of each operation does: the movements of the document it staged, posted.
        async Task Post(Guid key) => await ledger.PostAsync(await ledger.StockBatchAsync([key], default), default);

        // Posting after both the send and the receipt lets the single-entry assertion below prove
        // that neither leg of the transfer produced a journal entry.
        var sent = await ops.SendTransferAsync(Keeper, new TransferRequest(from, to.Id, "reponer", [new TransferLineInput(product.Id, 4m)]));
        await Post(sent.Id);
        await ops.ReceiveTransferAsync(Keeper, sent.Id);
        await Post(sent.Id);
        var count = await ops.OpenCountAsync(Keeper, new OpenCountRequest(from, null, [product.Id], false));
        // After sending 4 of 10 the origin holds 6, so counting 5 leaves one unit short.
        await ops.ScanCountAsync(Keeper, count.Id, new CountScanRequest("", product.Id, 5m));
        await ops.ApplyCountAsync(Keeper, count.Id);
        // Applying the count created exactly one adjustment, and its Id is the key its movements
        // were staged under.
        var adjustment = Assert.Single(_store.Query<InventoryAdjustment>());
        await Post(adjustment.Id);

        // One unit short at 100: D Mermas / C Inventario; the transfer left nothing in the books.
        var entry = Assert.Single(_store.Query<JournalEntry>());
        // Account codes are read from a newly built AccountingAccountsDto, so the assertions
        // compare against its default values.
        var accounts = new AccountingAccountsDto();
        // The entry is traced back to the adjustment by SourceId, and its description carries that
        // adjustment's number.
        Assert.Equal((adjustment.Id, $"Conteo físico {adjustment.Number}"), (entry.SourceId, entry.Description));
        Assert.Equal(100m, entry.Lines.Single(l => l.Account == accounts.InventoryLoss).Debit);
        Assert.Equal(100m, entry.Lines.Single(l => l.Account == accounts.Inventory).Credit);
    }

    [Fact]
    public async Task An_inventory_voucher_posts_its_exit_against_its_concept()
    {
        var (product, warehouseId) = Stocked();
        var inventory = Inventory();
        await inventory.RecordAsync(product, warehouseId, MovementType.Purchase, 10m, 100m, "C-1", null, null, Clerk.UserId, default);
        var vouchers = new InventoryVoucherService(_store, _store, _store, new Numbers(), _store, _store,
            new ReferenceData(_store, _store, null!, new CountryRegistry([])), inventory, new SiteScope(_store));
        var ledger = new LedgerService(_store, _store, new ReferenceData(_store, _store, null!, new CountryRegistry([])), _store, _store);

        // The registering actor holds only inventory.manage, which is enough for this voucher
        // service.
        var voucher = await vouchers.RegisterAsync(Clerk with { Permissions = new HashSet<string> { "inventory.manage" } },
            new VoucherRequest(Lanverex.Contracts.VoucherDirection.Out, Lanverex.Contracts.VoucherConcept.InternalConsumption, warehouseId, null, [new VoucherLineInput(product.Id, 2m)]));
        // The voucher's movements are staged under its Id, so they are posted the same way as a
        // transfer or a count.
        await ledger.PostAsync(await ledger.StockBatchAsync([voucher.Id], default), default);

        // Two units at 100 used in the house: D Consumo interno / C Inventario.
        var entry = Assert.Single(_store.Query<JournalEntry>());
        var accounts = new AccountingAccountsDto();
        Assert.Equal(200m, entry.Lines.Single(l => l.Account == accounts.InternalUse).Debit);
        Assert.Equal(200m, entry.Lines.Single(l => l.Account == accounts.Inventory).Credit);
    }

    [Fact]
    public async Task A_purchase_order_received_raises_the_stock_and_closes_the_order()
    {
        var (product, warehouseId) = Stocked();
        var supplier = new Supplier("DISTRIBUIDORA", "900");
        _store.Add(supplier);
        var inventory = Inventory();
        var ops = Ops(inventory);
        // The order asks for 5 units at 80 each.
        var order = await ops.SavePurchaseOrderAsync(Keeper, null, new SavePurchaseOrderRequest(supplier.Id, warehouseId, null, null,
            [new PurchaseOrderLineInput(product.Id, 5m, 80m)]));
        // The order is set to Sent before any receipt is made.
        await ops.SetPurchaseOrderStatusAsync(Keeper, order.Id, PurchaseOrderState.Sent);

        // The purchase names the order by its Id and has no warehouse of its own, yet the 5 units
        // land in the order's warehouse and are counted as received on the order line.
        await inventory.RegisterPurchaseAsync(Keeper, new FullPurchaseRequest(null, null, null, null, null, null, order.Id,
            [new FullPurchaseLineInput(product.Id, 5m, 80m)]));

        Assert.Equal(5m, Level(product.Id, warehouseId));
        var received = await ops.GetPurchaseOrderAsync(Keeper, order.Id);
        Assert.Equal((PurchaseOrderState.Received, 5m), (received.Status, received.Lines.Single().Received));
    }

    [Fact]
    public async Task A_purchase_paid_by_transfer_credits_the_bank_and_one_paid_with_an_advance_leaves_nothing_owed_after_its_cross()
    {
        var (product, warehouseId) = Stocked();
        var supplier = new Supplier("DISTRIBUIDORA", "900");
        _store.Add(supplier);
        // Registers a 600 advance to this supplier, itself paid by transfer, which the second
        // purchase then uses.
        _store.Add(new Advance("AN-1", AdvanceParty.Supplier, supplier.Id, supplier.Name, "900", _store.UtcNow, 600m,
            PaymentMethod.Transfer, "Transferencia", null, null, null, null, Clerk.UserId, "ANA"));
        var inventory = Inventory();
        // Each purchase is 10 units at 100, a total of 1,000, split over the payments given.
        Task Buy(params PurchasePaymentDto[] paid) => inventory.RegisterPurchaseAsync(Keeper, new FullPurchaseRequest(supplier.Id, null, null,
            null, null, warehouseId, null, [new FullPurchaseLineInput(product.Id, 10m, 100m)], Payments: paid));
        // 500 by transfer and 500 in cash.
        await Buy(new(PayMethod.Transfer, 500m), new(PayMethod.Cash, 500m));
        // 600 taken from the advance and 400 in cash.
        await Buy(new(PayMethod.Advance, 600m), new(PayMethod.Cash, 400m));

        // The window runs from a day before to a day after now, so every document created by this
        // test is posted.
        await new LedgerService(_store, _store, new ReferenceData(_store, _store, null!, new CountryRegistry([])), _store, _store)
            .PostAsync(_store.UtcNow.AddDays(-1), _store.UtcNow.AddDays(1), default);

        var accounts = new AccountingAccountsDto();
        var lines = _store.Query<JournalEntry>().SelectMany(e => e.Lines).ToList();
        // Nets credit minus debit over every journal line on the account.
        decimal Credit(string account) => lines.Where(l => l.Account == account).Sum(l => l.Credit - l.Debit);
        // Banks at 1,100 is the 500 transfer plus the 600 advance paid by transfer; Cash at 900 is
        // 500 + 400; what is owed to the supplier and the advance both net to zero once the
        // advance has been used.
        Assert.Equal((1100m, 900m, 0m, 0m), (Credit(accounts.Banks), Credit(accounts.Cash), Credit(accounts.Suppliers), Credit(accounts.SupplierAdvances)));
        Assert.Contains(lines, l => l.Account == accounts.Banks && l.Credit == 500m && l.Detail.EndsWith("pago de contado por transferencia"));
    }
}
