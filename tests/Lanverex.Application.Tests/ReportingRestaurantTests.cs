/*
 * Tests the reporting and restaurant services against one in-memory Store that each test fills
 * with the sales, stock, documents and tables it needs. The Store is passed for most of each
 * service's dependencies, so a service reads what the test added and the test reads back what the
 * service wrote. Sale records sealed one-line sales of a single product, which makes every report
 * figure traceable per unit. RestaurantServices wires inventory, catalog, cash, point of sale and
 * restaurant services in that order, each taking the ones before it. The restaurant tests drive an
 * order through open, add, send, pre-bill, bill and checkout (or hold and march) and then check
 * tickets, order status and table state.
 */
using System.Text;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Reporting.Business;
using Lanverex.Application.Reporting.Documents;
using Lanverex.Application.Reporting;
using Lanverex.Application.Restaurant;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using Lanverex.Hardware;
using Lanverex.Reporting;

namespace Lanverex.Application.Tests;

/// <summary>Reporting and restaurant: business reports, aging, designed documents, table service.</summary>
public sealed class ReportingRestaurantTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test starts with an empty
    /// store.
    /// </summary>
    private readonly Store _store = new();
    /// <summary>
    /// Holds only the reports.view permission, which is enough for the report services; its user id
    /// is also recorded on every sale the helper makes.
    /// </summary>
    private readonly Actor _owner = new(Guid.NewGuid(), "DUEÑA", new HashSet<string> { "reports.view" }, "CAJA 1", 0);

    /// <summary>
    /// Price 119,000 includes 19 % tax: 100,000 net plus 19,000 tax per unit, against a cost of
    /// 60,000.
    /// </summary>
    private readonly Product _product = new("P1", "ARROZ", null, "UND", SaleMode.Unit, Guid.NewGuid(), 119000, 60000, true);

    /// <summary>
    /// Records a sale or return of quantity units at 119,000, fully paid in cash and sealed, and
    /// adds it to the store; for example, 2 units give a total of 238,000, 200,000 net and 38,000
    /// tax.
    /// </summary>
    private Sale Sale(SaleKind kind, DateTime issuedUtc, int quantity)
    {
        var total = 119000m * quantity;
        var sale = new Sale(kind, "F-1", issuedUtc, Guid.NewGuid(), Guid.NewGuid(), _owner.UserId, "ANA",
            Guid.NewGuid(), "CLIENTE", "900123", kind == SaleKind.Return ? Guid.NewGuid() : null, "AVERIADO");
        // The line figures scale with quantity: the total, then 100,000 net and 19,000 tax per
        // unit; unitCost 60,000 is what profit and margin are taken against.
        sale.AddLine(_product, new TaxRate("01", "IVA 19", TaxKind.Vat, 19), quantity, 119000,
            new CalcLineResult(total, 0, 0, total, 100000m * quantity, 19000m * quantity), unitCost: 60000);
        sale.AddCashPayment(total, total);
        sale.SetSite(Guid.NewGuid(), null);
        // Sealed only after its line, payment and site are set, then stored.
        sale.Seal(null);
        _store.Add(sale);
        return sale;
    }

    [Fact]
    public async Task Sales_analysis_nets_the_period_sales_and_returns_against_the_previous_period()
    {
        // The period is this single day, so the December 9 sale falls in the previous period.
        var day = new DateOnly(2026, 12, 10);
        Sale(SaleKind.Sale, new DateTime(2026, 12, 10, 10, 0, 0, DateTimeKind.Utc), 2);
        Sale(SaleKind.Return, new DateTime(2026, 12, 10, 11, 0, 0, DateTimeKind.Utc), 1);
        Sale(SaleKind.Sale, new DateTime(2026, 12, 9, 10, 0, 0, DateTimeKind.Utc), 1);
        var analysis = new BusinessAnalysisService(_store, _store,
            new ReferenceData(_store, _store, null!, new CountryRegistry([])), new SiteScope(_store));

        var result = await analysis.SalesAnalysisAsync(_owner, null, null, day, day, null, null, default);

        var kpi = result.Kpis.ToDictionary(k => k.Label);
        // Current net: 2 units sold (238,000) less 1 returned (119,000) is 119,000; the previous
        // period has the single unit sold on December 9.
        Assert.Equal((119000m, 119000m), (kpi["Venta neta"].Current, kpi["Venta neta"].Previous));
        // The return is not counted as a sale, so each period has one.
        Assert.Equal((1m, 1m), (kpi["Ventas"].Current, kpi["Ventas"].Previous));
        Assert.Equal(119000m, kpi["Devoluciones"].Current);
        // Profit: 100,000 net of tax minus 60,000 cost per unit, one unit left after the return.
        Assert.Equal(40000m, kpi["Utilidad bruta"].Current);
    }

    [Fact]
    public void Aging_keeps_the_balance_on_the_newest_charges_by_due_date()
    {
        // The debt is aged as of this cutoff date.
        var cutoff = new DateOnly(2026, 6, 30);
        // 150 owed over two charges of 100: the newest (not due) keeps 100, the older one, 45 days
        // past due, keeps the other 50.
        var aging = DebtAging.Of(
        [
            (new DateTime(2026, 4, 1), 100m, (DateOnly?)cutoff.AddDays(-45)),
            (new DateTime(2026, 6, 20), 100m, (DateOnly?)cutoff.AddDays(10)),
        ], 150m, cutoff);

        // The 150 balance fills the newest charge first: 100 on the June 20 charge, which is not
        // yet due, then 50 on the April charge, 45 days past due, which lands in D60 and also
        // counts as overdue.
        Assert.Equal((100m, 0m, 50m, 50m), (aging.NotDue, aging.D30, aging.D60, aging.Overdue));
        // The next due date is that of the June charge, ten days after the cutoff.
        Assert.Equal(cutoff.AddDays(10), aging.NextDue);
    }

    [Fact]
    public async Task Layaway_source_fills_its_factory_ticket_with_the_lines_and_the_balance()
    {
        // A layaway with one line: 2 units at 50,000, for 100,000 with tax at 19.
        var layaway = new Layaway("A-7", _store.UtcNow, Guid.NewGuid(), "ANA PÉREZ", "52123", null, Guid.NewGuid(), _owner.UserId);
        layaway.SetLines([new DocumentLine(layaway.Id, 1, Guid.NewGuid(), "P1", "ARROZ", "UND", null, 1, 2, 50000,
            DiscountKind.None, 0, 19, new CalcLineResult(100000, 0, 0, 100000, 84034, 15966))]);
        // After a payment of 30,000, 70,000 is left to pay.
        layaway.AddPayment(30000);
        _store.Add(layaway);
        // The frame service supplies the business header, which prints before the document itself.
        IDocumentSource source = new LayawayDocumentSource(_store, new DocumentFrameService(
            new ReferenceData(_store, _store, null!, new CountryRegistry([])), new Brand(), new NoSoftwareMaker(), _store, _store));

        var data = await source.LoadAsync(layaway.Id, new DocumentLoadOptions());
        // The source also publishes its built-in designs; the first one is used.
        var design = ((IFactoryDesignProvider)source).FactoryDesigns().First();
        // The printed items are flattened into their values, in page order, so the test can
        // compare positions.
        var printed = ReportEngine.Build(design.Layout, data!, new ReportRunInfo("TIENDA", null, design.Name, null, null, _store.UtcNow))
            .Pages.SelectMany(p => p.Items).Select(i => i.Value).ToList();

        // The business header comes first, then the document, its lines and what is left to pay.
        Assert.True(printed.IndexOf("Mi negocio") < printed.IndexOf("APARTADO"));
        // A line prints as its name, then quantity, unit and price, then its amount, with a dot as
        // the thousands separator.
        Assert.Equal(["ARROZ", "2 UND x $ 50.000", "$ 100.000"], printed.SkipWhile(v => v != "ARROZ").Take(3));
        // The value right after the SALDO label is the balance: 100,000 − 30,000.
        Assert.Equal("$ 70.000", printed[printed.IndexOf("SALDO") + 1]);
    }

    [Fact]
    public async Task Sales_by_product_nets_returns_and_costs_over_the_period()
    {
        // In the December 1–15 period: 3 sold and 1 returned. The November 30 sale of 5 falls
        // outside the period and must not count.
        Sale(SaleKind.Sale, new DateTime(2026, 12, 10, 10, 0, 0, DateTimeKind.Utc), 3);
        Sale(SaleKind.Return, new DateTime(2026, 12, 11, 10, 0, 0, DateTimeKind.Utc), 1);
        Sale(SaleKind.Sale, new DateTime(2026, 11, 30, 10, 0, 0, DateTimeKind.Utc), 5);
        var reports = new BusinessReportService(_store, _store,
            new ReferenceData(_store, _store, null!, new CountryRegistry([])), new SiteScope(_store));

        // ventas-producto is the sales-by-product report key in ReportCatalog.
        var table = await reports.RunAsync(_owner, "ventas-producto",
            new ReportQuery(new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 15)));

        // Two units left: 200,000 net of tax against 120,000 of cost, a 40 % margin.
        var row = Assert.Single(table.Rows);
        // Columns picked by index: code, name, units 3 − 1 = 2, net 2 × 100,000, cost 2 × 60,000,
        // profit 80,000, and margin 80,000 / 200,000 = 40.
        Assert.Equal(["P1", "ARROZ", "2", "200000", "120000", "80000", "40"],
            new[] { 0, 1, 4, 7, 10, 11, 12 }.Select(i => row[i]));
    }

    [Fact]
    public async Task Stale_stock_of_one_warehouse_unwinds_only_that_warehouse_s_later_movements()
    {
        // Two stock levels of the same product, in two different warehouses.
        var main = new StockLevel(_product.Id, Guid.NewGuid());
        var other = new StockLevel(_product.Id, Guid.NewGuid());
        // Entries of 10 units on December 5 in main, and of 5 on the 5th and 4 on the 20th in the
        // other warehouse; the 20th is after the period ends.
        foreach (var (level, quantity, day) in new[] { (main, 10m, 5), (other, 5m, 5), (other, 4m, 20) })
            _store.Add(StockMovement.Record(_product, level, MovementType.AdjustmentIn, quantity, null,
                new DateTime(2026, 12, day, 10, 0, 0, DateTimeKind.Utc), "AJ-1", null, null, _owner.UserId));
        _store.Add(_product);
        _store.Add(main);
        _store.Add(other);
        var reports = new BusinessReportService(_store, _store,
            new ReferenceData(_store, _store, null!, new CountryRegistry([])), new SiteScope(_store));

        // The report is limited to the main warehouse.
        var table = await reports.RunAsync(_owner, "inventario-sin-movimiento",
            new ReportQuery(new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 15), WarehouseId: main.WarehouseId));

        // The other warehouse's entry after the period is not taken off this one's ten units.
        var row = Assert.Single(table.Rows);
        // Ten units at a cost of 60,000 each are worth 600,000.
        Assert.Equal(["P1", "10", "600000"], new[] { 0, 3, 4 }.Select(i => row[i]));
    }

    [Fact]
    public async Task A_factory_list_design_prints_its_totals_row_after_the_rows()
    {
        Sale(SaleKind.Sale, new DateTime(2026, 12, 10, 10, 0, 0, DateTimeKind.Utc), 3);
        var reports = new BusinessReportService(_store, _store,
            new ReferenceData(_store, _store, null!, new CountryRegistry([])), new SiteScope(_store));
        // The key is in the catalog, so the null-forgiving lookup holds.
        var def = ReportCatalog.Find("ventas-producto")!;
        var table = await reports.RunAsync(_owner, def.Key, new ReportQuery(new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 15)));

        // The design went through Normalize, which drops group bands that have no group.
        var printed = ReportEngine.Build(BusinessReportDesigns.Layout(def), BusinessReportSource.ToDataSet(def, table),
            new ReportRunInfo("TIENDA", null, def.Title, null, null, _store.UtcNow)).Pages.SelectMany(p => p.Items).Select(i => i.Value).ToList();

        // A Total row appears after the product row.
        Assert.Contains("Total", printed.SkipWhile(v => v != "ARROZ"));
    }

    /// <summary>
    /// A single object serves both as the module gate, with only Restaurant enabled, and as the
    /// event sink, which drops each change.
    /// </summary>
    private sealed class RestaurantModule : IModuleGate, IRestaurantEvents
    {
        public IReadOnlyCollection<ModuleKind> Enabled => [ModuleKind.Restaurant];
        public bool IsEnabled(ModuleKind module) => module == ModuleKind.Restaurant;
        public Task PublishAsync(RestaurantChange change, CancellationToken ct = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Builds the service chain: inventory feeds catalog, cash takes the guard and modules, and pos
    /// takes all of them plus a fiscal issuer; restaurant takes catalog, pos and a waiter service.
    /// </summary>
    private (RestaurantService Restaurant, CatalogService Catalog, CashService Cash, PosService Pos) RestaurantServices()
    {
        var modules = new RestaurantModule();
        // The Colombia pack is installed to match the business profile's country code "CO" that
        // the restaurant tests store.
        var reference = new ReferenceData(_store, _store, null!, new CountryRegistry([new Lanverex.Countries.Colombia.ColombiaPack()]));
        var inventory = new InventoryService(_store, _store, _store, new Numbers(), _store, _store, reference, new SiteScope(_store));
        var catalog = new CatalogService(_store, _store, _store, _store, null!, inventory, reference, null!, null!,
            new NullLabelScaleGateway(), _store, new SiteScope(_store));
        var guard = new AuthorizationGuard(_store, _store);
        var cash = new CashService(_store, _store, _store, new Numbers(), _store, _store, guard, reference, modules);
        var pos = new PosService(_store, _store, _store, new Numbers(), _store, _store, guard, reference, catalog, inventory, cash,
            new Lanverex.Application.Fiscal.FiscalIssuer(_store, _store, modules, reference),
            new OperationKeys(_store, _store, _store, _store), new FiscalDeviceService(_store, _store, _store));
        // modules is passed twice, once as the gate and once as the event sink.
        var restaurant = new RestaurantService(_store, _store, _store, _store, _store, modules, guard, reference, catalog, pos,
            modules, null!, new Brand(), new WaiterService(_store, _store, _store, _store, _store, modules, _store,
                new Lanverex.Application.Auth.LoginAttemptThrottle(), guard, modules),
            new DesignedDocuments(_store, null!, reference, null!, _store, Microsoft.Extensions.Logging.Abstractions.NullLogger<DesignedDocuments>.Instance));
        return (restaurant, catalog, cash, pos);
    }

    [Fact]
    public async Task A_table_order_sent_to_the_kitchen_pre_billed_and_billed_at_the_till_closes_into_a_sale()
    {
        // Permissions for each step the flow takes: table service, checkout, saving the product
        // through the catalog, and cash.
        var waiter = new Actor(Guid.NewGuid(), "LUIS", new HashSet<string> { "tables.operate", "sales.create", "products.create", "cash.close" }, "T1", 0);
        var (restaurant, catalog, cash, pos) = RestaurantServices();
        var tax = new TaxRate("IVA19", "IVA 19%", TaxKind.Iva, 19m);
        var category = new Category("PLATOS");
        _store.Add(tax);
        _store.Add(category);
        _store.Add(new UnitOfMeasure("UND", "Unidad", false, 0));
        // Saved through the catalog service so the product carries tax, category and unit from the
        // store; the price is 30,000.
        var product = await catalog.SaveProductAsync(new SaveProductRequest("B1", "Bandeja", category.Id, "UND", SellBy.Unit, tax.Id,
            30000m, 12000m, false, true, false, []), waiter, null);
        var station = new KitchenStation("COCINA", 1);
        var kitchen = new ProductKitchenInfo(product.Id);
        // Routes the product to the COCINA station as a main course.
        kitchen.Update(station.Id, Course.Main, []);
        var branch = new Branch("01", "Principal", true);
        var register = new CashRegister("C1", "Caja 1", branch.Id);
        var table = new DiningTable(Guid.NewGuid(), "M1", 4, TableShape.Square, 0, 0);
        _store.Add(station);
        _store.Add(kitchen);
        _store.Add(branch);
        _store.Add(register);
        _store.Add(new Warehouse("PRINCIPAL", branch.Id, true));
        _store.Add(table);
        _store.Add(Customer.CreateFinalConsumer());
        _store.Add(new BusinessProfile("EL FOGÓN", "900123456", "CO", "America/Bogota"));
        // A cash session is opened on the register, with a zero float, before the order is billed
        // to that register.
        await cash.OpenAsync(waiter, new OpenSessionRequest(register.Id, 0));

        var menu = await restaurant.GetMenuAsync(waiter);
        var order = await restaurant.OpenAsync(waiter, new OpenOrderRequest(table.Id, "", 2));
        await restaurant.AddItemAsync(waiter, order.Id, new AddOrderItemRequest(product.Id, 2));
        // Sending puts the plates on a kitchen ticket for their station.
        var sent = await restaurant.SendAsync(waiter, order.Id);
        // The pre-bill is rendered to ESC/POS bytes and read as Latin-1 text, so the amounts can
        // be searched as strings.
        var preBill = Encoding.Latin1.GetString(EscPos.Render(await restaurant.PreBillAsync(waiter, order.Id), new DeviceSettings(), false));
        var draft = await restaurant.BillAsync(waiter, order.Id, new BillOrderRequest(register.Id));
        // Exactly 2 × 30,000, paid in cash.
        var sale = await pos.CheckoutAsync(waiter, draft.Id, new CheckoutRequest([new PaymentInput(PayMethod.Cash, 60000m, 60000m)]));

        Assert.Equal((30000m, station.Id), (Assert.Single(menu.Products).Price, menu.Products[0].StationId));
        // The plates went to the kitchen on one ticket; the till charged them and the table waits for cleaning.
        Assert.Equal((ItemState.Sent, 60000m), (Assert.Single(sent.Items).Status, sent.Total));
        // The ticket title joins the station and the table.
        Assert.Equal("COCINA · MESA M1", Assert.Single(_store.Query<KitchenTicket>()).Title);
        // The pre-bill's ESC/POS bytes hold the plates and their amount.
        Assert.Contains("2 " + product.Name, preBill);
        Assert.Contains(CountryFormat.Money(60000m), preBill);
        Assert.Equal(60000m, sale.Total);
        Assert.Equal(DiningOrderStatus.Closed, _store.Query<DiningOrder>().Single().Status);
        Assert.True(table.NeedsCleaning);
    }

    [Fact]
    public async Task A_main_added_to_an_order_sent_by_courses_after_its_starters_is_held_and_marched()
    {
        // Only tables.operate: this flow never bills or checks out.
        var waiter = new Actor(Guid.NewGuid(), "LUIS", new HashSet<string> { "tables.operate" }, "T1", 0);
        var (restaurant, _, _, _) = RestaurantServices();
        var station = new KitchenStation("COCINA", 1);
        var table = new DiningTable(Guid.NewGuid(), "M1", 4, TableShape.Square, 0, 0);
        var starter = new Product("E1", "EMPANADA", null, "UND", SaleMode.Unit, Guid.NewGuid(), 5000, 2000, false);
        var main = new Product("F1", "BANDEJA", null, "UND", SaleMode.Unit, Guid.NewGuid(), 30000, 12000, false);
        foreach (var (product, course) in new[] { (starter, Course.Starter), (main, Course.Main) })
        {
            var kitchen = new ProductKitchenInfo(product.Id);
            kitchen.Update(station.Id, course, []);
            _store.Add(product);
            _store.Add(kitchen);
        }
        _store.Add(station);
        _store.Add(table);
        _store.Add(Customer.CreateFinalConsumer());
        _store.Add(new BusinessProfile("EL FOGÓN", "900123456", "CO", "America/Bogota"));

        var order = await restaurant.OpenAsync(waiter, new OpenOrderRequest(table.Id, "", 2));
        // The flag in UpdateOrderRequest turns on sending by courses.
        await restaurant.UpdateAsync(waiter, order.Id, new UpdateOrderRequest(2, null, true));
        await restaurant.AddItemAsync(waiter, order.Id, new AddOrderItemRequest(starter.Id, 1));
        // The starter goes out on the first ticket.
        await restaurant.SendAsync(waiter, order.Id);
        await restaurant.AddItemAsync(waiter, order.Id, new AddOrderItemRequest(main.Id, 1));
        // The main's course waits on the starters already sent, so this send holds it.
        var held = await restaurant.SendAsync(waiter, order.Id);
        // Marching releases the held main on a second ticket.
        var marched = await restaurant.MarchAsync(waiter, order.Id);

        // The main waits for its course without a ticket; marching sends it on a ticket of its own.
        Assert.Equal(ItemState.Held, held.Items.Single(i => i.ProductId == main.Id).Status);
        Assert.All(marched.Items, i => Assert.Equal(ItemState.Sent, i.Status));
        Assert.Equal(2, _store.Query<KitchenTicket>().Count());
    }

    [Fact]
    public async Task A_table_with_an_open_order_cannot_be_deactivated()
    {
        var manager = new Actor(Guid.NewGuid(), "ANA", new HashSet<string> { "settings.manage" }, "T1", 0);
        var zone = new DiningZone("SALÓN", 1);
        var table = new DiningTable(zone.Id, "M1", 4, TableShape.Square, 0, 0);
        _store.Add(zone);
        _store.Add(table);
        // An order on the table, put straight into the store.
        _store.Add(new DiningOrder(DiningOrderKind.Table, 1, table.Id, null, 2, manager.UserId, "ANA", _store.UtcNow));
        var admin = new RestaurantAdminService(_store, _store, _store,
            new ReferenceData(_store, _store, null!, new CountryRegistry([])), new RestaurantModule(), null!);

        // The request's last argument asks for the table to be deactivated.
        var refused = await Assert.ThrowsAsync<AppException>(() =>
            admin.SaveTableAsync(new SaveTableRequest(zone.Id, "M1", 4, TableShapeKind.Square, false), table.Id, manager, default));

        Assert.Equal("table.busy", refused.Code);
        // The refusal leaves the table active.
        Assert.True(table.IsActive);
    }
}
