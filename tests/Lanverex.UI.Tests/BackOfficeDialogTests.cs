/*
 * Drives the back office's Blazor dialogs and screens under bUnit through their rendered markup,
 * and checks what reaches the client interfaces behind them. BackOfficeDialogTests registers one
 * NSubstitute substitute per client plus the MudBlazor services. Each of its tests opens a dialog
 * inside a MudDialogProvider with OpenAsync, fills inputs by label or position, clicks buttons by
 * their trimmed text, and asserts on the calls the substitutes received. BackOfficeScreenTests
 * registers the whole UI through AddLanverexUi and overlays the Fakes recorder: answers are
 * scripted in its On table by method name, and recorded calls are read back from Calls. Every
 * screen test starts with a session signed in under a fixed permission list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Services;
using NSubstitute;
using Lanverex.Contracts;
using Lanverex.UI;
using Lanverex.UI.Pages.Admin;
using Lanverex.UI.Pages.Catalog;
using Lanverex.UI.Pages.Customers;
using Lanverex.UI.Pages.Inventory;
using Lanverex.UI.Pages.Payroll;
using Lanverex.UI.Pages.Restaurant;
using Lanverex.UI.Pages.Sales;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Tests;

/// <summary>The back office's record dialogs save through the client interfaces.</summary>
public class BackOfficeDialogTests : BunitContext, IAsyncLifetime
{
    /// <summary>
    /// Each substitute lives in a field so a test can script its answers and check its received
    /// calls, and the constructor registers that same instance, so components resolve exactly this
    /// object.
    /// </summary>
    private readonly ICatalogClient _catalog = Substitute.For<ICatalogClient>();
    private readonly ICatalogMasterClient _master = Substitute.For<ICatalogMasterClient>();
    private readonly IAdminClient _admin = Substitute.For<IAdminClient>();
    private readonly IInventoryAdvancedClient _inventory = Substitute.For<IInventoryAdvancedClient>();
    private readonly IRestaurantClient _restaurant = Substitute.For<IRestaurantClient>();
    private readonly ITaxSettingsClient _taxes = Substitute.For<ITaxSettingsClient>();
    private readonly IPayrollClient _payroll = Substitute.For<IPayrollClient>();
    private readonly ICatalogAdvancedClient _advanced = Substitute.For<ICatalogAdvancedClient>();
    private readonly ICustomerClient _customers = Substitute.For<ICustomerClient>();

    /// <summary>
    /// Every registration happens here, before any test resolves a service, so each rendered dialog
    /// finds all the clients it injects.
    /// </summary>
    public BackOfficeDialogTests()
    {
        // In loose mode an unconfigured JavaScript call returns a default value instead of
        // throwing, so only the photo test needs to set up a module call.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        // The offline-sale test signs a session into this same singleton before it opens its
        // dialog.
        Services.AddSingleton(new ClientSession([]));
        Services.AddSingleton(_catalog);
        Services.AddSingleton(_master);
        Services.AddSingleton(_admin);
        Services.AddSingleton(_inventory);
        Services.AddSingleton(_restaurant);
        Services.AddSingleton(_advanced);
        Services.AddSingleton(_taxes);
        Services.AddSingleton(_payroll);
        // BrowserFiles is registered by type, so the container builds it from the services
        // registered here.
        Services.AddSingleton<BrowserFiles>();
        Services.AddSingleton(_customers);
        // This substitute has no field, so no test scripts it or checks its calls.
        Services.AddSingleton(Substitute.For<IPrivacyClient>());
    }

    // MudBlazor's services dispose only asynchronously.
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// BunitContext's own DisposeAsync returns a ValueTask; AsTask adapts it to the Task that
    /// xUnit's lifetime interface expects.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    /// <summary>Opens the dialog in a provider and returns both, so the test can fill it and read its result.</summary>
    private async Task<(IRenderedComponent<MudDialogProvider>, IDialogReference)> OpenAsync<T>(DialogParameters<T> parameters)
        where T : ComponentBase
    {
        // Dialogs render only inside a MudDialogProvider, so the provider is rendered first and
        // every helper searches its markup.
        var provider = Render<MudDialogProvider>();
        IDialogReference? dialog = null;
        // ShowAsync runs on the renderer's dispatcher through InvokeAsync; the "x" title is never
        // checked.
        await provider.InvokeAsync(async () => dialog = await Services.GetRequiredService<IDialogService>().ShowAsync<T>("x", parameters));
        // The dialog reference is assigned inside the awaited callback, so it is set once
        // InvokeAsync returns, which the null-forgiving operator relies on.
        return (provider, dialog!);
    }

    /// <summary>
    /// Single throws when no button or more than one button carries the text, so a renamed or
    /// duplicated label fails the test at once.
    /// </summary>
    private static void Click(IRenderedComponent<MudDialogProvider> provider, string text) =>
        provider.FindAll("button").Single(b => b.TextContent.Trim() == text).Click();

    [Fact]
    public async Task Product_dialog_saves_a_new_product_with_the_first_active_tax_and_unit()
    {
        // The tax list puts an inactive 16 rate ahead of the active 19 rate, so the expected
        // TaxRateId proves that the inactive entry is skipped rather than the first entry taken.
        var tax = new TaxRateDto(Guid.NewGuid(), "01", "IVA 19", TaxType.Iva, 19, true);
        _catalog.GetTaxesAsync().Returns([new TaxRateDto(Guid.NewGuid(), "00", "Viejo", TaxType.Iva, 16, false), tax]);
        _master.GetUnitsAsync().Returns([new UnitDto(Guid.NewGuid(), "UND", "Unidad", false, 1, true, 0)]);
        // The null id scripts the create path; the returned product is what the dialog must hand
        // back as its result.
        _catalog.SaveProductAsync(null, Arg.Any<SaveProductRequest>())
            .Returns(c => new ProductDto(Guid.NewGuid(), "P1", "CAFE", null, null, "UND", SellBy.Unit, tax.Id, "IVA 19", 19, 0, 0, true, true, false, [], 0));

        var (provider, dialog) = await OpenAsync(new DialogParameters<ProductDialog> { { x => x.InitialCode, "P1" }, { x => x.Categories, [] } });
        // The name is assumed to be the second rendered input, while the code comes from
        // InitialCode; a field added before it would shift this index.
        provider.FindAll("input")[1].Change("CAFE");
        Click(provider, "Guardar");

        // Awaiting the result waits for the dialog to close after the save, so the received-call
        // check that follows sees the finished save.
        var result = await dialog.Result;
        await _catalog.Received(1).SaveProductAsync(null, Arg.Is<SaveProductRequest>(r =>
            r.Code == "P1" && r.Name == "CAFE" && r.TaxRateId == tax.Id && r.Unit == "UND"));
        Assert.IsType<ProductDto>(result!.Data);
    }

    [Fact]
    public async Task Product_dialog_proposes_the_default_tax_for_a_new_product()
    {
        var first = new TaxRateDto(Guid.NewGuid(), "01", "IVA 19", TaxType.Iva, 19, true);
        var exempt = new TaxRateDto(Guid.NewGuid(), "04", "Exento", TaxType.Iva, 0, true);
        _catalog.GetTaxesAsync().Returns([first, exempt]);
        // The defaults name the exempt rate while the list puts the 19 rate first, so seeing
        // exempt selected shows the default wins over list order.
        _taxes.GetTaxDefaultsAsync().Returns(new TaxDefaultsDto(exempt.Id, false, false, false, first.Id, exempt.Id));

        var (provider, _) = await OpenAsync(new DialogParameters<ProductDialog> { { x => x.Categories, [] } });

        // FindComponent returns the first Guid select in the markup, which this test takes to be
        // the tax picker.
        Assert.Equal(exempt.Id, provider.FindComponent<MudSelect<Guid>>().Instance.Value);
    }

    /// <summary>
    /// Matches input controls by their trimmed label text and picks the zero-based nth; for
    /// example, nth 1 with "Nombre" reaches the presentation's name after the product's own.
    /// ElementAt throws when there are fewer matches.
    /// </summary>
    private static void Fill(IRenderedComponent<MudDialogProvider> provider, string label, string value, int nth = 0) =>
        provider.FindAll(".mud-input-control").Where(c => c.QuerySelector("label")?.TextContent.Trim() == label).ElementAt(nth)
            .QuerySelector("input")!.Change(value);

    /// <summary>
    /// The checkbox input sits inside its label, so the label text finds it; Single requires
    /// exactly one label with that text.
    /// </summary>
    private static void Tick(IRenderedComponent<MudDialogProvider> provider, string label) =>
        provider.FindAll("label").Single(l => l.TextContent.Trim() == label).QuerySelector("input")!.Change(true);

    [Fact]
    public async Task Product_dialog_sends_the_lots_and_a_box_presentation()
    {
        var (provider, dialog) = await OpenAsync(new DialogParameters<ProductDialog> { { x => x.InitialCode, "P1" }, { x => x.Categories, [] } });
        Tick(provider, "Lotes y vencimiento");
        // The presentation row exists only after this click, so the Fill calls must follow it.
        Click(provider, "Agregar presentación");
        Fill(provider, "Nombre", "CAJA", 1);
        // The text "12" is expected to arrive as a presentation Factor of 12.
        Fill(provider, "Unidades", "12");
        Click(provider, "Guardar");

        await _catalog.Received(1).SaveProductAsync(null, Arg.Is<SaveProductRequest>(r =>
            r.TracksLots && r.Presentations!.Single().Name == "CAJA" && r.Presentations!.Single().Factor == 12));
    }

    [Fact]
    public async Task Product_dialog_uploads_the_photo_picked_once_the_product_is_saved()
    {
        // Passing an existing product makes the dialog save by its id, which is the only id
        // SaveProductAsync is scripted for.
        var product = new ProductDto(Guid.NewGuid(), "P1", "CAFE", null, null, "UND", SellBy.Unit, Guid.Empty, "", 0, 0, 0, true, true, false, [], 0);
        _catalog.SaveProductAsync(product.Id, Arg.Any<SaveProductRequest>()).Returns(product);
        // The compressed stream holds three bytes while the picked file holds two, so the upload
        // check on Length 3 proves the compressed stream is sent, not the raw file.
        var compressed = Substitute.For<IJSStreamReference>();
        compressed.OpenReadStreamAsync(Arg.Any<long>()).Returns(new MemoryStream([1, 2, 3]));
        // The predicate accepts any arguments to compressImage, and the call resolves to the
        // three-byte stream reference.
        JSInterop.SetupModule("./_content/Lanverex.UI/lanverex.js").Setup<IJSStreamReference>("compressImage", _ => true).SetResult(compressed);

        var (provider, dialog) = await OpenAsync(new DialogParameters<ProductDialog> { { x => x.Product, product }, { x => x.Categories, [] } });
        // The photo is picked before the save, and the upload is expected afterwards, keyed by the
        // saved product's id and carrying the file name unchanged.
        provider.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary([9, 9], "foto.jpg"));
        Click(provider, "Guardar");

        await _advanced.Received(1).UploadImageAsync(product.Id, Arg.Is<Stream>(s => s.Length == 3), "foto.jpg");
    }

    [Fact]
    public async Task Role_dialog_creates_the_role_with_the_permissions_ticked()
    {
        // The created role echoes the request's permissions, so the returned role matches what the
        // dialog sent.
        _admin.CreateRoleAsync(Arg.Any<SaveRoleRequest>()).Returns(c => new RoleDto(Guid.NewGuid(), "CAJA", false, c.Arg<SaveRoleRequest>().Permissions));
        // Only the first checkbox is ticked below, so the single-element sequence check also
        // proves the second permission stays unticked.
        PermissionDto[] permissions = [new("sales.create", "Vender", false), new("users.manage", "Usuarios", true)];

        var (provider, dialog) = await OpenAsync(new DialogParameters<RoleDialog> { { x => x.Permissions, permissions } });
        provider.FindAll("input")[0].Change("CAJA");
        provider.FindAll("input[type=checkbox]")[0].Change(true);
        Click(provider, "Guardar");

        await dialog.Result;
        // SequenceEqual also checks order and count: one extra permission would fail it.
        await _admin.Received(1).CreateRoleAsync(Arg.Is<SaveRoleRequest>(r => r.Name == "CAJA" && r.Permissions.SequenceEqual(new[] { "sales.create" })));
    }

    [Fact]
    public async Task Supplier_dialog_starts_from_the_text_searched_and_returns_the_saved_supplier()
    {
        // The returned supplier takes its name from the request, so the asserted name is exactly
        // what the dialog sent.
        _inventory.SaveSupplierAsync(null, Arg.Any<SaveSupplierRequest>())
            .Returns(c => new SupplierDto(Guid.NewGuid(), c.Arg<SaveSupplierRequest>().Name, null, null, null, null, null, true));

        // The initial text is padded with spaces and the test saves without editing, so the
        // trimmed expected name shows the dialog trims before saving.
        var (provider, dialog) = await OpenAsync(new DialogParameters<SupplierDialog> { { x => x.InitialText, " Lácteos del Sur " } });
        Click(provider, "Guardar");

        var result = await dialog.Result;
        Assert.Equal("Lácteos del Sur", Assert.IsType<SupplierDto>(result!.Data).Name);
    }

    [Fact]
    public async Task Supplier_dialog_sends_the_retentions_chosen_for_its_purchases()
    {
        var retention = new RetentionDto(Guid.NewGuid(), RetentionType.Source, "RETEFUENTE COMPRAS", 2.5m, 0, true);
        _taxes.GetRetentionsAsync().Returns([retention]);
        // A MudSelect needs a rendered popover provider for its list.
        Render<MudPopoverProvider>();

        var (provider, dialog) = await OpenAsync(new DialogParameters<SupplierDialog> { { x => x.InitialText, "ANDINA" } });
        // The select is picked by its label because the dialog can hold more than one Guid select.
        var select = provider.FindComponents<MudSelect<Guid>>().Single(s => s.Instance.Label == "Retenciones de sus compras");
        // Raising SelectedValuesChanged on the dispatcher selects the retention without opening
        // the popover and clicking an item.
        await provider.InvokeAsync(() => select.Instance.SelectedValuesChanged.InvokeAsync([retention.Id]));
        Click(provider, "Guardar");

        await _inventory.Received(1).SaveSupplierAsync(null, Arg.Is<SaveSupplierRequest>(r => r.RetentionIds!.Single() == retention.Id));
    }

    [Fact]
    public async Task Employee_dialog_sends_a_pensioner_with_a_loan()
    {
        // Empty parameters open the dialog for a new employee, so the save is expected with a null
        // id.
        var (provider, dialog) = await OpenAsync(new DialogParameters<EmployeeDialog>());
        Tick(provider, "Pensionado (no aporta a pensión)");
        // The fixed concept's fields appear only after this click, so they are filled afterwards.
        Click(provider, "Agregar concepto fijo");
        Fill(provider, "Descripción", "PRÉSTAMO");
        Fill(provider, "Cuota por periodo", "200000");
        Fill(provider, "Total del préstamo", "1000000");
        Click(provider, "Guardar");

        // The recurring item is compared with ==, so all six values must match: null id, loan
        // type, description, the 200000 installment, the 1000000 total and the flag.
        await _payroll.Received(1).SaveEmployeeAsync(null, Arg.Is<SaveEmployeeRequest>(r => r.Pensioner &&
            r.Recurring.Single() == new RecurringItemRequest(null, RecurringType.Loan, "PRÉSTAMO", 200000, 1000000, true)));
    }

    [Fact]
    public async Task Data_request_dialog_suppresses_the_customer_whose_document_asks_for_it()
    {
        var customer = new CustomerDto(Guid.NewGuid(), CustomerDocType.CedulaCiudadania, "1090807060", "PEDRO RUIZ", "p@x.co", null, null, false, true, null, true);
        // The lookup is scripted only for this exact document, so the dialog must search with the
        // request's document to find the customer.
        _customers.GetCustomersAsync("1090807060").Returns(new PagedResult<CustomerDto>([customer], 1));
        // The request asks for deletion for the same document the customer holds; its dates fall
        // today and fifteen days later.
        var request = new DataRequestDto(Guid.NewGuid(), DataRequestType.Deletion, "PEDRO RUIZ", "1090807060", null, "Borrar mis datos",
            DateOnly.FromDateTime(DateTime.Today), DateOnly.FromDateTime(DateTime.Today.AddDays(15)), null, null, false);

        var (provider, dialog) = await OpenAsync(new DialogParameters<DataRequestDialog> { { x => x.Request, request } });
        Click(provider, "Borrar los datos personales del cliente con ese documento");

        // Suppression is expected by the customer's id, which the dialog can only learn from the
        // lookup.
        await _customers.Received(1).SuppressCustomerAsync(customer.Id);
    }

    [Fact]
    public async Task An_offline_sale_marked_reviewed_keeps_the_sale_it_entered_as()
    {
        var held = Substitute.For<IOfflineHeldClient>();
        // This client is registered before the session is resolved on the next line, so the dialog
        // can inject it when rendered.
        Services.AddSingleton(held);
        // The session carries a single permission, cash.close.
        Services.GetRequiredService<ClientSession>().SignIn(new SessionDto("token", DateTime.UtcNow.AddHours(8), Guid.NewGuid(), "ANA", "Admin", ["cash.close"], 0));
        // The held sale is in Review state and carries the note its later resolution must repeat.
        var sale = new OfflineHeldSaleDto(Guid.NewGuid(), Guid.NewGuid(), "CAJA 1", "OFF-1", DateTime.UtcNow, "ANA", 12000m,
            "La caja cobró 12.000,00 y el servidor calcula 11.900,00.", 1, DateTime.UtcNow, DateTime.UtcNow, OfflineHeldState.Review,
            null, null, "Entró como V-7", [], []);
        // Only the false argument is scripted, so the dialog must ask with false to see this sale.
        held.GetOfflineHeldAsync(false).Returns([sale]);

        var (provider, _) = await OpenAsync(new DialogParameters<OfflineHeldDialog>());
        Click(provider, "Marcar revisada");

        await held.Received(1).ResolveOfflineHeldAsync(sale.Id, Arg.Is<ResolveOfflineHeldRequest>(r => r.Note == "Entró como V-7"));
    }

    [Fact]
    public async Task Modifier_group_dialog_saves_a_new_group_with_a_half_pricing_the_server_takes()
    {
        // Only the name is filled, so every other field keeps the value a new group starts with.
        var (provider, dialog) = await OpenAsync(new DialogParameters<ModifierGroupDialog>());
        provider.FindAll("input")[0].Change("TÉRMINO");
        Click(provider, "Guardar");

        // Enum.IsDefined passes only when HalfPricing holds a named member, so an unnamed zero
        // would fail even though halves are off.
        await _restaurant.Received(1).SaveModifierGroupAsync(null, Arg.Is<SaveModifierGroupRequest>(r =>
            r.Name == "TÉRMINO" && !r.AllowsHalves && Enum.IsDefined(r.HalfPricing)));
    }

    [Fact]
    public async Task Modifier_group_dialog_saves_a_new_add_group_that_allows_picks()
    {
        // NewKind set to Add is expected to start the group at zero minimum and three maximum
        // picks.
        var (provider, _) = await OpenAsync(new DialogParameters<ModifierGroupDialog> { { x => x.NewKind, ModifierKindDto.Add } });
        provider.FindAll("input")[0].Change("ADICIONES");
        Click(provider, "Guardar");

        await _restaurant.Received(1).SaveModifierGroupAsync(null, Arg.Is<SaveModifierGroupRequest>(r => r.MinSelect == 0 && r.MaxSelect == 3));
    }

    [Fact]
    public async Task Kitchen_panel_whose_load_fails_after_the_stations_shows_it_and_saves_nothing_over_the_dish()
    {
        _restaurant.GetStationsAsync().Returns([new StationDto(Guid.NewGuid(), "COCINA", null, null, 80, true, 1)]);
        // The stations load first and succeed, then the modifier groups fail with an ApiException
        // whose message the panel must show.
        _restaurant.GetModifierGroupsAsync().Returns(Task.FromException<IReadOnlyList<ModifierGroupDto>>(new ApiException(0, "client.unreachable", "Sin conexión")));
        // The dialog provider is rendered because the assertion looks for the error in its markup.
        var dialogs = Render<MudDialogProvider>();
        var dish = Guid.NewGuid();
        var panel = Render<ProductKitchenPanel>(p => p.Add(x => x.ProductId, dish));

        // SaveAsync is called directly on the dispatcher with the dish id, without any button
        // click.
        await panel.InvokeAsync(() => panel.Instance.SaveAsync(dish));

        // WithAnyArgs makes the default arguments placeholders, so any call at all would fail the
        // check.
        await _restaurant.DidNotReceiveWithAnyArgs().SaveProductKitchenAsync(default, default!);
        // WaitForAssertion retries until the message renders, since it arrives after the failed
        // load.
        dialogs.WaitForAssertion(() => Assert.Contains("Sin conexión", dialogs.Markup));
    }

    [Fact]
    public async Task Customer_dialog_offers_the_document_types_of_the_businesss_country()
    {
        // The last registration of a service type wins, so the dialog gets this fresh substitute
        // rather than the field one.
        Services.AddSingleton(Substitute.For<ICustomerClient>());
        // CountryFormat is static state shared by tests in the process, so the finally block
        // restores Fallback whatever the outcome.
        CountryFormat.Use(CountryFormat.Fallback with { Code = "VE", PartyDocuments =
            [new(CustomerDocType.CedulaCiudadania, "Cédula venezolana (V)", "V", "12345678"), new(CustomerDocType.Nit, "RIF", "RIF", "J-12345678-9")] });
        try
        {
            var popovers = Render<MudPopoverProvider>();
            var (provider, _) = await OpenAsync(new DialogParameters<CustomerDialog>());
            // MouseDown on the document type select opens its list into the popover provider.
            provider.Find(".mud-select .mud-input-control").MouseDown();

            // The items must match in count and order: exactly the two documents of the swapped-in
            // format.
            popovers.WaitForAssertion(() => Assert.Equal(["Cédula venezolana (V)", "RIF"],
                popovers.FindAll(".mud-list-item").Select(i => i.TextContent.Trim())));
        }
        finally { CountryFormat.Use(CountryFormat.Fallback); }
    }

    [Fact]
    public async Task Remote_dashboard_dialog_turns_the_remote_report_off()
    {
        var remote = Substitute.For<IRemoteDashboardClient>();
        var off = new RemoteDashboardDto(true, false, "ANA", "ana@example.com", null, null, null);
        remote.DisableRemoteDashboardAsync().Returns(off);
        Services.AddSingleton(remote);

        // The dialog starts from a copy of the disabled answer with Enabled turned on.
        var (provider, dialog) = await OpenAsync(new DialogParameters<Lanverex.UI.Pages.Reports.RemoteDashboardDialog>
            { { x => x.Current, off with { Enabled = true } } });
        // The first click opens a confirmation; the retried click below presses the last button
        // with the same text, which confirms.
        Click(provider, "Desactivar");
        provider.WaitForAssertion(() => provider.FindAll("button").Last(b => b.TextContent.Trim() == "Desactivar").Click());

        // Assert.Same requires the dialog to return the very object the client returned, not a
        // copy.
        Assert.Same(off, (await dialog.Result)!.Data);
        await remote.Received(1).DisableRemoteDashboardAsync();
    }
}

/// <summary>The back office's screens reach the client calls their new actions name.</summary>
public class BackOfficeScreenTests : BunitContext, IAsyncLifetime
{
    /// <summary>
    /// Answers are scripted per method name in On, and the invoked methods are recorded in Calls
    /// with their Name and Args.
    /// </summary>
    private readonly Fakes _fakes = new();

    public BackOfficeScreenTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The full UI is registered first and the fakes are added after it.
        Services.AddLanverexUi();
        _fakes.AddTo(Services);
        // The session carries every permission the screens below need to show their actions,
        // except settings.manage, which two tests sign in again for.
        Services.GetRequiredService<ClientSession>().SignIn(new SessionDto("token", DateTime.UtcNow.AddHours(8), Guid.NewGuid(), "ANA", "Admin",
            ["purchases.orders", "purchases.receive", "purchases.manage", "labels.print", "sales.credit", "einvoice.manage", "giftcards.manage"], 0));
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    [Fact]
    public void The_purchase_orders_list_takes_up_an_order_held_in_its_sheet()
    {
        var held = new HeldDocumentDto(Guid.NewGuid(), HeldDocumentKind.PurchaseOrder, "Orden · DISTRIBUIDORA ABC", "1 productos", 42000, 1, "ANA", DateTime.UtcNow);
        var client = _fakes.Of<IHeldDocumentClient>();
        // The answer ignores its arguments and returns the single held order.
        client.On[nameof(IHeldDocumentClient.GetHeldDocumentsAsync)] = _ => new[] { held };

        var page = Render<PurchaseOrders>();

        // The link is built from the held document's id in the "espera" query value.
        page.WaitForAssertion(() => Assert.Equal($"inventario/ordenes/nueva?espera={held.Id}", page.Find(".nx-held-row a").GetAttribute("href")));
        // Args[0] is the first argument, the kind the list asked for.
        Assert.Equal(HeldDocumentKind.PurchaseOrder, client.Calls.Single(c => c.Name == nameof(IHeldDocumentClient.GetHeldDocumentsAsync)).Args[0]);
    }

    [Fact]
    public async Task The_labels_preview_asks_for_the_prices_of_the_list_picked()
    {
        var list = new PriceListDto(Guid.NewGuid(), "MAYORISTA", true, 1, 0, 0);
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPriceListsAsync)] = _ => new[] { list };
        var labels = _fakes.Of<ILabelClient>();
        // Popovers serve the price list select; the dialog provider hosts the preview.
        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        var page = Render<LabelsPage>();

        // Raising OnSelected adds a product without going through the picker's search.
        await page.InvokeAsync(() => page.FindComponent<ProductPicker>().Instance.OnSelected.InvokeAsync(
            new PosProductDto(Guid.NewGuid(), "EJ-001", "ARROZ 500 G", 2900, "UND", SellBy.Unit, 10, true, "")));
        var select = page.FindComponents<MudSelect<Guid?>>().Single(s => s.Instance.Label == "Lista de precios");
        // Raising ValueChanged picks the list directly, as the select's own handler would.
        await page.InvokeAsync(() => select.Instance.ValueChanged.InvokeAsync(list.Id));
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Vista previa").Click();

        // The preview call happens asynchronously, so the check is retried; its first argument is
        // the LabelRequest carrying the list id.
        dialogs.WaitForAssertion(() => Assert.Equal(list.Id,
            ((LabelRequest)labels.Calls.Single(c => c.Name == nameof(ILabelClient.PreviewLabelsAsync)).Args[0]!).PriceListId));
    }

    [Fact]
    public async Task The_restaurant_settings_save_the_kitchen_output_picked()
    {
        var extras = _fakes.Of<IPosExtrasClient>();
        // The page loads these settings first and is expected to save the same record back with
        // its kitchen output changed.
        extras.On[nameof(IPosExtrasClient.GetRetailSettingsAsync)] = _ => new RetailSettingsDto(ValuationKind.Average, 20, 29, 5, false, "", 30);
        _fakes.Of<IWaitersClient>().On[nameof(IWaitersClient.GetWaiterSettingsAsync)] = _ => new WaiterSettingsDto(default, default, 0);
        // The screen needs settings.manage, which the constructor's list lacks, so this test signs
        // in again.
        Services.GetRequiredService<ClientSession>().SignIn(new SessionDto("token", DateTime.UtcNow.AddHours(8), Guid.NewGuid(), "ANA", "Admin", ["settings.manage"], 0));
        var page = Render<RestaurantSettingsPage>();

        // The radio is clicked on the dispatcher because its content is searched among several
        // radios.
        await page.InvokeAsync(() => page.FindAll("button[role=radio]").Single(b => b.TextContent.Contains("Solo impresos")).Click());
        await page.InvokeAsync(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Guardar").Click());

        Assert.Equal(KitchenOutputKind.Printed, ((RetailSettingsDto)extras.Calls.Single(c => c.Name == nameof(IPosExtrasClient.SaveRetailSettingsAsync)).Args[0]!).KitchenOutput);
    }

    [Fact]
    public async Task The_sales_settings_keep_the_business_city_and_regime_they_do_not_edit()
    {
        var settings = _fakes.Of<ISettingsClient>();
        // City and tax regime are fields the page doesn't edit, so the saved record must carry
        // them through unchanged.
        settings.On[nameof(ISettingsClient.GetBusinessAsync)] = _ =>
            new BusinessSettingsDto("TIENDA", "J123456789", "VE", "America/Caracas", null, "VALENCIA", null, "t@x.co", "ORDINARIO", null, null, true, 80);
        _fakes.Of<ITaxSettingsClient>().On[nameof(ITaxSettingsClient.GetPartySettingsAsync)] = _ => new PartySettingsDto(false, false, false);
        _fakes.Of<IPosExtrasClient>().On[nameof(IPosExtrasClient.GetRetailSettingsAsync)] = _ => new RetailSettingsDto(ValuationKind.Average, 20, 29, 5, false, "", 30);
        // The license and other loads are scripted only so the page renders its save button.
        _fakes.Of<ILicenseClient>().On[nameof(ILicenseClient.GetLicenseAsync)] = _ =>
            new LicenseStatusDto("Full", true, "", null, null, false, null, null, [], null, 1, null, Guid.NewGuid(), null, null, null, false);
        Services.GetRequiredService<ClientSession>().SignIn(new SessionDto("token", DateTime.UtcNow.AddHours(8), Guid.NewGuid(), "ANA", "Admin", ["settings.manage"], 0));
        var page = Render<SalesSettingsPage>();

        await page.InvokeAsync(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Guardar").Click());

        var saved = (BusinessSettingsDto)settings.Calls.Single(c => c.Name == nameof(ISettingsClient.SaveBusinessAsync)).Args[0]!;
        Assert.Equal(("VALENCIA", "ORDINARIO"), (saved.City, saved.TaxRegime));
    }

    [Fact]
    public async Task The_einvoice_page_sets_a_register_to_propose_einvoicing()
    {
        _fakes.Of<IEInvoiceClient>().On[nameof(IEInvoiceClient.GetSettingsAsync)] = _ => new EInvoiceSettingsDto(EProvider.Simulator, EEnvironment.Test, "", false, null, "", false);
        // The status reports electronic invoicing ready, so the page shows the register list.
        _fakes.Of<IEInvoiceClient>().On[nameof(IEInvoiceClient.GetStatusAsync)] = _ => new EInvoiceStatusDto(true, true, EProvider.Simulator, EEnvironment.Test, null, true, false, 0, 0, []);
        var register = new RegisterAdminDto(Guid.NewGuid(), "C1", "CAJA 1", Guid.NewGuid(), "PRINCIPAL", true, false);
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetRegistersAsync)] = _ => new[] { register };

        var page = Render<EInvoicePage>();
        // The register's name must render before its switch can be found.
        page.WaitForAssertion(() => Assert.Contains("CAJA 1", page.Markup));
        // The last switch on the page is taken to be the register's.
        await page.InvokeAsync(() => page.FindComponents<MudSwitch<bool>>().Last().Instance.ValueChanged.InvokeAsync(true));

        // Args[..2] copies the first two arguments, compared as a pair of id and flag.
        Assert.Equal([register.Id, true], _fakes.Of<IEInvoiceClient>().Calls.Single(c => c.Name == nameof(IEInvoiceClient.SetRegisterDefaultAsync)).Args[..2]);
    }

    [Fact]
    public void The_e_invoicing_settings_saved_with_the_password_left_blank_send_no_password()
    {
        // The password field stays blank when the page loads these settings and is saved
        // unchanged.
        var settings = new EInvoiceSettingsDto(EProvider.Simulator, EEnvironment.Test, "tienda", true, null, "", false);
        var einvoice = _fakes.Of<IEInvoiceClient>();
        einvoice.On[nameof(IEInvoiceClient.GetSettingsAsync)] = _ => settings;
        einvoice.On[nameof(IEInvoiceClient.SaveSettingsAsync)] = _ => settings;
        einvoice.On[nameof(IEInvoiceClient.GetStatusAsync)] = _ => new EInvoiceStatusDto(true, true, EProvider.Simulator, EEnvironment.Test, null, true, true, 0, 0, []);
        Render<MudPopoverProvider>();
        var page = Render<EInvoicePage>();

        // The find-and-click is retried until the button exists, because the settings load
        // asynchronously.
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Guardar").Click());

        // The password left blank is sent as a null Secret.
        Assert.Null(((SaveEInvoiceSettingsRequest)einvoice.Calls.Single(c => c.Name == nameof(IEInvoiceClient.SaveSettingsAsync)).Args[0]!).Secret);
    }

    [Fact]
    public async Task The_electronic_documents_find_a_rejected_one_by_its_number_and_retry_it_with_the_buyer_corrected()
    {
        // A rejected invoice carries the number the search looks for and a buyer document the
        // retry replaces.
        var doc = new ElectronicDocumentDto(Guid.NewGuid(), Guid.NewGuid(), "SETP990000000", EDocKind.Invoice, "SETP990000000", DateTime.UtcNow,
            EEnvironment.Test, EDocStatus.Rejected, null, null, 1, null, null, "FAD06", false, null, 13, "1111111111", "CLIENTE RECHAZO", null, 2900, null);
        var einvoice = _fakes.Of<IEInvoiceClient>();
        einvoice.On[nameof(IEInvoiceClient.GetStatusAsync)] = _ => new EInvoiceStatusDto(true, true, EProvider.Simulator, EEnvironment.Test, null, true, true, 0, 1, []);
        einvoice.On[nameof(IEInvoiceClient.GetDocumentsAsync)] = _ => new PagedResult<ElectronicDocumentDto>([doc], 1);
        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        var page = Render<EDocumentsPage>();

        // Typing the number raises an input event that sends a new documents query.
        page.Find(".nx-search input").Input("SETP990000000");
        // The last query is checked, since the first load also queries without a search.
        page.WaitForAssertion(() => Assert.Equal("SETP990000000",
            ((ElectronicDocumentsQuery)einvoice.Calls.Last(c => c.Name == nameof(IEInvoiceClient.GetDocumentsAsync)).Args[0]!).Search));
        // The search's answer re-renders the list: find and click in one turn of the renderer.
        await page.InvokeAsync(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Corregir cliente").Click());
        // WaitForElement waits until the correction dialog renders its inputs.
        dialogs.WaitForElement("input");
        // The buyer document is taken to be the second input of the dialog.
        dialogs.FindAll("input")[1].Input("900555666");
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Reenviar").Click());

        dialogs.WaitForAssertion(() =>
        {
            var retry = einvoice.Calls.Single(c => c.Name == nameof(IEInvoiceClient.RetryAsync)).Args;
            // RetryAsync gets the document id first and the corrected customer input second.
            Assert.Equal((doc.Id, "900555666"), ((Guid)retry[0]!, ((EInvoiceCustomerInput)retry[1]!).Document));
        });
    }

    [Fact]
    public async Task The_gift_cards_issue_a_bono_with_its_value_and_expiry_received_in_a_register()
    {
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetRegistersAsync)] = _ => new[] { new RegisterAdminDto(Guid.NewGuid(), "C1", "CAJA 1", Guid.NewGuid(), "PRINCIPAL", true, true) };
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new[] { new PaymentMethodDto(Guid.NewGuid(), "Efectivo", PayMethod.Cash, false, 1, true, true) };
        var commercial = _fakes.Of<ICommercialClient>();
        // Issuing returns a voucher card of 30000 with the full amount as its balance.
        commercial.On[nameof(ICommercialClient.IssueGiftCardAsync)] = _ => new GiftCardDto(Guid.NewGuid(), "TR1", GiftCardType.Voucher, 30000, 30000, null, null, DateTime.UtcNow, true, false);
        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        var page = Render<GiftCardsPage>();

        // Issuing runs in two steps: the card dialog, then a payment step opened by "Emitir" and
        // closed with "Recibir".
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Emitir bono").Click();
        dialogs.WaitForElement(".nx-amount input").Change("30000");
        // Raising DateChanged sets the expiry without going through the picker's calendar.
        await dialogs.InvokeAsync(() => dialogs.FindComponent<MudDatePicker>().Instance.DateChanged.InvokeAsync(new DateTime(2027, 3, 31)));
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Emitir").Click();
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Recibir").Click());

        dialogs.WaitForAssertion(() =>
        {
            var issued = (IssueGiftCardRequest)commercial.Calls.Single(c => c.Name == nameof(ICommercialClient.IssueGiftCardAsync)).Args[0]!;
            // The expiry arrives as a DateOnly of the picked day, and the payment received equals
            // the card value, both 30000.
            Assert.Equal((GiftCardType.Voucher, 30000m, new DateOnly(2027, 3, 31), 30000m), (issued.Type, issued.Amount, issued.ExpiresOn, issued.Payment.Amount));
        });
    }

    [Fact]
    public void The_payment_on_account_is_taken_by_an_active_method_not_one_the_store_turned_off()
    {
        var store = _fakes.Of<IStoreClient>();
        store.On[nameof(IStoreClient.GetRegistersAsync)] = _ => new[] { new RegisterAdminDto(Guid.NewGuid(), "C1", "CAJA 1", Guid.NewGuid(), "PRINCIPAL", true, true) };
        // The first method is inactive and sorts ahead of the active one, so a page taking the
        // first entry would choose it.
        var (off, on) = (new PaymentMethodDto(Guid.NewGuid(), "Efectivo viejo", PayMethod.Cash, false, 1, false, false),
            new PaymentMethodDto(Guid.NewGuid(), "Efectivo", PayMethod.Cash, false, 2, true, true));
        // A true first argument returns both methods and false only the active one, so the active
        // one must be chosen whichever list the page asks for.
        store.On[nameof(IStoreClient.GetPaymentMethodsAsync)] = a => (bool)a[0]! ? new[] { off, on } : new[] { on };
        // The receivable row carries a 30000 balance; the account answer repeats it.
        var row = new ReceivableRowDto(Guid.NewGuid(), "LUIS", "1020", null, 30000, 30000, 0, 0, 0, null);
        var commercial = _fakes.Of<ICommercialClient>();
        commercial.On[nameof(ICommercialClient.GetReceivablesAsync)] = _ => new[] { row };
        commercial.On[nameof(ICommercialClient.GetCustomerAccountAsync)] = _ => new CustomerAccountDto(row.CustomerId, "LUIS", "1020", 0, 30000, 0, 0, []);
        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        var page = Render<ReceivablesPage>();

        // The retried clicks wait for the receivables to load and then for the payment dialog to
        // render.
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Abonar").Click());
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Recibir abono").Click());

        dialogs.WaitForAssertion(() => Assert.Equal(on.Id,
            ((ReceivePaymentRequest)commercial.Calls.Single(c => c.Name == nameof(ICommercialClient.PayCustomerAccountAsync)).Args[1]!).MethodId));
    }
}
