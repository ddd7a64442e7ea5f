/*
 * Starts the real server once per test class on a newly created PostgreSQL database, runs the
 * first-use setup and a PIN sign-in, and lets every test in the partial ServerTests class share
 * that server, its database, the owner's token and a movable clock. Tests drive it over HTTP, the
 * API client, a SignalR hub, UDP and direct database connections. Because this state is shared,
 * tests use fresh codes and names, and a test that moves TestClock puts it back in a finally
 * block.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Lanverex.Application.Abstractions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Client;
using Lanverex.Infrastructure;
using Lanverex.Server.Companies;
using Lanverex.Contracts;
using Npgsql;

namespace Lanverex.Server.Tests;

/// <summary>
/// The real <see cref="Program"/> under WebApplicationFactory, on a new database of the PostgreSQL
/// that .ci/run starts (LANVEREX_TEST_PG), set up once as a new user would: the setup wizard, then
/// sign-in with the owner's PIN.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// The owner's PIN, chosen at setup and reused for every sign-in.
    /// </summary>
    private const string Pin = "482915";

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    /// <summary>
    /// Registered as the server's TimeProvider, so moving its Offset moves the time the server
    /// sees.
    /// </summary>
    public TestClock Clock { get; } = new();

    public Guid OwnerId { get; private set; }

    /// <summary>
    /// Session token from the owner's web sign-in, presented by Client and by tests that call
    /// routes directly.
    /// </summary>
    public string Token { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Connects to the server's maintenance database, falling back to a local instance on port
        // 55432 when the variable is unset.
        var admin = Environment.GetEnvironmentVariable("LANVEREX_TEST_PG")
                    ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=postgres";
        // An identifier cannot be a command parameter, so the name goes into the command text; the
        // N format keeps it to hex digits after a fixed prefix.
        var name = "lanverex_server_" + Guid.NewGuid().ToString("N");
        await using (var connection = new NpgsqlConnection(admin))
        {
            await connection.OpenAsync();
            await using var create = new NpgsqlCommand($"CREATE DATABASE {name}", connection);
            await create.ExecuteNonQueryAsync();
        }

        // The start reads these before its host is built, so they go in as the environment does.
        Environment.SetEnvironmentVariable("ConnectionStrings__Lanverex", new NpgsqlConnectionStringBuilder(admin) { Database = name }.ConnectionString);
        Environment.SetEnvironmentVariable("Lanverex__DataDirectory", Directory.CreateTempSubdirectory("lanverex-server-").FullName);
        // Test services are registered after the app's own, so this TimeProvider replaces the
        // server's clock.
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
            b.ConfigureTestServices(s => s.AddSingleton<TimeProvider>(Clock)));

        using var http = Factory.CreateClient();
        var setup = await http.PostAsJsonAsync("api/v1/setup", new SetupRequest("Tienda Prueba", "900123456", "CO",
            "America/Bogota", "Ana Dueña", Pin, "ana@example.com"));
        setup.EnsureSuccessStatusCode();
        // Right after setup the owner is the only user, so Single also checks that setup created
        // exactly one.
        OwnerId = (await http.GetFromJsonAsync<List<LoginUserDto>>("api/v1/auth/users"))!.Single().Id;
        Token = (await LoginAsync(http, "web", "navegador-1")).Token;
    }

    public async Task<SessionDto> LoginAsync(HttpClient http, string platform, string deviceId)
    {
        // The terminal name is CAJA- plus the device id; a refused sign-in throws from
        // EnsureSuccessStatusCode, so callers only ever receive a session.
        var response = await http.PostAsJsonAsync("api/v1/auth/pin", new PinLoginRequest(OwnerId, Pin, "CAJA-" + deviceId, platform, deviceId));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<SessionDto>())!;
    }

    /// <summary>The real API client of the tills and the UI, reaching the test server with the owner's session.</summary>
    public LanverexApiClient Client() => new(new Clients(Factory, Token), new Clients(Factory, Token), new Clients(Factory, Token), []);

    public async Task DisposeAsync() => await Factory.DisposeAsync();

    /// <summary>
    /// One class answers all three needs of the API client: HTTP clients, the server address and
    /// the access token. Every HTTP client comes from the factory whatever name is asked for, so
    /// requests reach the in-memory test server; the address cannot be changed, and an unauthorized
    /// answer triggers nothing.
    /// </summary>
    private sealed class Clients(WebApplicationFactory<Program> factory, string token) : IHttpClientFactory, IServerEndpoint, IAccessTokenProvider
    {
        public HttpClient CreateClient(string name) => factory.CreateClient();
        public Uri BaseAddress => new("http://localhost/");
        public bool IsConfigurable => false;
        public void Set(Uri baseAddress) { }
        public string? AccessToken => token;
        public void OnUnauthorized() { }
    }
}

/// <summary>The server's clock (its <see cref="TimeProvider"/>), moved by the tests.</summary>
public sealed class TestClock : TimeProvider
{
    public TimeSpan Offset { get; set; }

    /// <summary>
    /// Only the UTC reading is shifted; TimeProvider derives local time from it, so both move with
    /// Offset.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => System.GetUtcNow() + Offset;
}

public sealed partial class ServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Setup_then_pin_sign_in_opens_protected_routes_which_refuse_without_token_and_a_second_setup_is_refused()
    {
        using var http = server.Factory.CreateClient();

        // The same route is requested first without the token and then with it, before the second
        // setup attempt.
        var anonymous = await http.GetAsync("api/v1/users");
        http.DefaultRequestHeaders.Authorization = new("Bearer", server.Token);
        var signedIn = await http.GetAsync("api/v1/users");
        // The fixture has already run setup, so this one is expected to be refused with Conflict
        // whatever its data.
        var again = await http.PostAsJsonAsync("api/v1/setup", new SetupRequest("Otra", "1", "CO", "America/Bogota", "Otro", "111111"));

        Assert.Equal((HttpStatusCode.Unauthorized, HttpStatusCode.OK, HttpStatusCode.Conflict),
            (anonymous.StatusCode, signedIn.StatusCode, again.StatusCode));
    }

    [Fact]
    public async Task The_client_reads_the_users_and_the_licence_from_the_server()
    {
        var client = server.Client();

        var users = await client.GetUsersAsync();
        var licence = await client.GetLicenseAsync();

        Assert.Equal(server.OwnerId, Assert.Single(users).Id);
        // A new business runs under its trial, so the licence reads Demo and allows selling.
        Assert.Equal(("Demo", true), (licence.Mode, licence.CanSell));
    }

    [Fact]
    public async Task The_client_reads_the_waiter_reports_from_the_server()
    {
        var client = server.Client();
        var day = DateOnly.FromDateTime(DateTime.UtcNow);

        var performance = await client.GetWaiterPerformanceAsync(day, day);
        var products = await client.GetWaiterProductsAsync(null, day, day);
        var tips = await client.GetTipSettlementAsync(day, day);

        // A single-day range on an empty database: the dates come back as requested, with no
        // product lines and no tips.
        Assert.Equal((day, day, 0, 0m), (performance.From, tips.To, products.Count, tips.TotalTips));
    }

    [Fact]
    public async Task The_new_business_sells_under_its_trial_from_the_till()
    {
        using var http = server.Factory.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", server.Token);
        // One CSV product row with price 12000, cost 8000, stock tracking on and 10 on hand.
        using var sheet = new MultipartFormDataContent
        {
            { new StringContent("Codigo,Nombre,Categoria,Unidad,ModoVenta,Impuesto,Precio,Costo,ControlaInventario,CodigosBarras,Existencia\nCAFE1,CAFE 500G,ABARROTES,UND,unidad,,12000,8000,si,,10\n"), "file", "productos.csv" },
        };
        (await http.PostAsync("api/v1/products/import", sheet)).EnsureSuccessStatusCode();
        // Takes the first register from the till context and opens a cash session on it with 50000
        // before the draft is made.
        var register = (await http.GetFromJsonAsync<PosContextDto>("api/v1/pos/context"))!.Registers[0].Id;
        (await http.PostAsJsonAsync("api/v1/cash/sessions", new OpenSessionRequest(register, 50000))).EnsureSuccessStatusCode();
        var draft = await (await http.PostAsync($"api/v1/pos/draft?registerId={register}", null)).Content.ReadFromJsonAsync<DraftDto>();
        (await http.PostAsJsonAsync($"api/v1/pos/draft/{draft!.Id}/items", new AddItemRequest("CAFE1", null, 2))).EnsureSuccessStatusCode();

        // 2 × 12000 = 24000 is paid in cash out of 30000 tendered.
        var checkout = await http.PostAsJsonAsync($"api/v1/pos/draft/{draft.Id}/checkout",
            new CheckoutRequest([new PaymentInput(PayMethod.Cash, 24000, 30000)]));

        var sale = (await checkout.Content.ReadFromJsonAsync<SaleDto>())!;
        Assert.Equal((HttpStatusCode.OK, 24000m, null), (checkout.StatusCode, sale.Total, sale.OriginalNumber));
    }

    [Fact]
    public async Task A_dibal_scale_receives_its_prices_and_a_product_it_cannot_take_comes_back_rejected_with_its_reason()
    {
        var runtime = server.Factory.Services.GetRequiredService<Lanverex.Server.Api.LabelScaleRuntime>();
        var product = Guid.NewGuid();
        var scale = new Lanverex.Domain.Scales.LabelScale("Dibal", "127.0.0.1", 3000, 3001, null, true, false, true);

        // Two items go to the scale; only the one with code 1234567 is expected back as rejected,
        // while the one with code 42 is written to the scale's send file.
        var outcome = await runtime.SendAsync(scale, [new Lanverex.Application.Retail.LabelScaleItem(product, "1234567", "1", "MANGO", 5000),
            new Lanverex.Application.Retail.LabelScaleItem(Guid.NewGuid(), "42", "2", "TOMATE", 20000)], null!, CancellationToken.None);

        Assert.Equal(product, Assert.Single(outcome.Rejected).ProductId);
        // The scale host (with the stub DLLs) writes what the scale received: 20.000 $/kg as 20000.00.
        var received = Path.Combine(server.Factory.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()["Lanverex:DataDirectory"]!,
            "devices", "balanzas", scale.Id.ToString("N")[..12], "envio", "dibal-127.0.0.1-3000.txt");
        // The send file lies under the data directory in devices/balanzas, then a folder named by
        // the first 12 hex digits of the scale's id, then envio, with the scale's host and port in
        // its file name.
        Assert.Contains("|20000.00|TOMATE|", File.ReadAllText(received));
    }

    [Fact]
    public async Task The_ui_host_page_is_served_with_the_blazor_script()
    {
        using var http = server.Factory.CreateClient();

        var page = await http.GetStringAsync("/");

        Assert.Contains("_framework/blazor.web", page);
        (await http.GetAsync("/openapi/v1.json")).EnsureSuccessStatusCode(); // Development's API document
    }

    [Fact]
    public async Task A_trial_past_its_days_refuses_the_checkout()
    {
        using var http = server.Factory.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", server.Token);
        // Sixteen days ahead is past the 15-day trial shown by the evaluator tests; the clock is
        // shared, hence the reset in finally.
        server.Clock.Offset = TimeSpan.FromDays(16);
        try
        {
            // The draft id is random, yet the answer is expected to be Forbidden rather than a
            // missing draft, so the licence check comes first.
            var checkout = await http.PostAsJsonAsync($"api/v1/pos/draft/{Guid.NewGuid()}/checkout", new { });
            var error = await checkout.Content.ReadFromJsonAsync<ApiError>();

            Assert.Equal((HttpStatusCode.Forbidden, "license.cannot_sell"), (checkout.StatusCode, error!.Code));
        }
        finally
        {
            server.Clock.Offset = TimeSpan.Zero;
        }
    }

    [Fact]
    public async Task A_second_windows_terminal_over_the_trial_quota_is_refused()
    {
        using var http = server.Factory.CreateClient();
        // The first windows terminal must be accepted, because LoginAsync throws otherwise.
        await server.LoginAsync(http, "windows", "caja-windows-1");

        // Another device id on the same platform is the one over the trial's windows quota.
        var second = await http.PostAsJsonAsync("api/v1/auth/pin", new PinLoginRequest(server.OwnerId, "482915", "CAJA-2", "windows", "caja-windows-2"));
        var error = await second.Content.ReadFromJsonAsync<ApiError>();

        Assert.Equal((HttpStatusCode.Forbidden, "license.terminal_limit"), (second.StatusCode, error!.Code));
    }

    [Fact]
    public async Task A_restaurant_change_reaches_a_connected_display_through_the_hub()
    {
        var server1 = server.Factory.Server;
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(server1.BaseAddress, "hubs/restaurante"), o =>
            {
                o.HttpMessageHandlerFactory = _ => server1.CreateHandler();
                // Long polling runs over plain HTTP requests, which the test server's in-memory
                // handler carries.
                o.Transports = HttpTransportType.LongPolling;
                o.AccessTokenProvider = () => Task.FromResult<string?>(server.Token);
            })
            .Build();
        // Once the first change has completed the task, TrySetResult ignores any later ones.
        var received = new TaskCompletionSource<RestaurantChange>();
        hub.On<RestaurantChange>("changed", change => received.TrySetResult(change));
        await hub.StartAsync();

        await server.Factory.Services.GetRequiredService<IRestaurantEvents>().PublishAsync(RestaurantChange.Kitchen);

        // The ten-second bound keeps the test from hanging if no message arrives.
        Assert.Equal(RestaurantChange.Kitchen, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task The_brand_logo_is_served_as_svg()
    {
        using var http = server.Factory.CreateClient();
        var brand = await server.Client().GetBrandAsync();

        // The logo file name comes from the brand endpoint, so the path follows whichever file the
        // server names.
        var logo = await http.GetAsync("brand/" + brand.LogoFile);

        Assert.Equal("image/svg+xml", logo.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task The_support_file_is_a_zip_holding_the_server_state()
    {
        var file = await server.Client().GetDiagnosticsAsync();

        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(file));
        // The support zip must hold estado.json, whose license.mode matches the Demo mode the
        // client reports.
        using var state = System.Text.Json.JsonDocument.Parse(zip.GetEntry("estado.json")!.Open());
        Assert.Equal("Demo", state.RootElement.GetProperty("license").GetProperty("mode").GetString());
    }

    [Fact]
    public async Task An_integration_key_reads_the_external_api_and_a_wrong_key_is_refused()
    {
        using var http = server.Factory.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", server.Token);
        var created = await http.PostAsJsonAsync("api/v1/integrations",
            new SaveIntegrationRequest("Tienda web", ["catalogo.leer", "inventario.leer"], [], null, 120));
        var key = (await created.Content.ReadFromJsonAsync<IntegrationKeyDto>())!.Key;

        // Basic credentials carry the key as the password; the user part is the same in both
        // requests, so only the key differs.
        http.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("tienda:" + key)));
        var warehouses = await http.GetAsync("v1/bodegas");
        // A key that was never issued must be refused with Unauthorized.
        http.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("tienda:nxk_live_otra")));
        var refused = await http.GetAsync("v1/bodegas");

        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.Unauthorized), (warehouses.StatusCode, refused.StatusCode));
    }

    [Fact]
    public async Task A_movement_through_the_key_moves_the_stock_once_for_its_idempotency_key()
    {
        var client = server.Client();
        var product = await ProductAsync(client, "API1");
        using var http = server.Factory.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", server.Token);
        var created = await http.PostAsJsonAsync("api/v1/integrations", new SaveIntegrationRequest("Bodega web", ["inventario.mover"], [], null, 120));
        // This time the integration key is sent as a bearer token rather than as Basic
        // credentials.
        http.DefaultRequestHeaders.Authorization = new("Bearer", (await created.Content.ReadFromJsonAsync<IntegrationKeyDto>())!.Key);
        // Set as a default header, so both posts carry the same idempotency key.
        http.DefaultRequestHeaders.Add("X-Idempotency-Key", "ingreso-1");
        var movement = new ExternalMovementRequest("ingreso", "donacion", null, null, [new ExternalMovementLine(null, "API1", null, 3, 2000)]);

        var first = await (await http.PostAsJsonAsync("v1/movimientos", movement)).Content.ReadFromJsonAsync<ExternalMovementDto>();
        var again = await (await http.PostAsJsonAsync("v1/movimientos", movement)).Content.ReadFromJsonAsync<ExternalMovementDto>();

        // The repeat returns the first movement instead of making a new one, so stock rises by 3
        // only, yet both writes count toward today's total of 2.
        Assert.Equal(first!.Id, again!.Id);
        Assert.Equal(3m, Assert.Single(await client.GetStockByWarehouseAsync(product.Id), s => s.WarehouseId == first.BodegaId).Quantity);
        Assert.Equal(2, Assert.Single(await client.GetIntegrationsAsync(), i => i.Name == "Bodega web").WritesToday);
    }

    [Fact]
    public async Task A_company_made_as_a_copy_holds_the_main_data_and_reads_its_encrypted_columns()
    {
        var client = server.Client();
        var code = "copia-" + Guid.NewGuid().ToString("N")[..8];
        var main = Environment.GetEnvironmentVariable("ConnectionStrings__Lanverex");
        // Idle sessions on the main database in this process's pools, as a server in use keeps them.
        await using (NpgsqlConnection one = new(main), two = new(main))
        {
            // Closing returns both connections to the pool still open, so the main database keeps
            // connected sessions while the copy is made.
            await one.OpenAsync();
            await two.OpenAsync();
        }

        // The customer is saved before the copy, so its encrypted phone column is part of the
        // copied data.
        var customer = await client.SaveCustomerAsync(null, new SaveCustomerRequest(CustomerDocType.CedulaCiudadania, "1098000111", "Cliente Copiado", null, "3001234567", null, true));

        var company = await client.CreateCompanyAsync(new CreateCompanyRequest(code, "Copia", true));
        var copied = new NpgsqlConnectionStringBuilder(main) { Database = company.Database }.ConnectionString;
        await using var copy = new NpgsqlConnection(copied);
        await copy.OpenAsync();
        // Reads raw values from the copy: the business name given at setup, and the phone as
        // stored, still protected.
        var name = await new NpgsqlCommand("SELECT name FROM lanverex.business_profiles", copy).ExecuteScalarAsync();
        var phone = (string)(await new NpgsqlCommand("SELECT phone FROM lanverex.cliente WHERE id = $1", copy) { Parameters = { new() { Value = customer.Id } } }.ExecuteScalarAsync())!;
        await copy.CloseAsync();
        // The secrets the copy's process starts with: those of its own data folder.
        var folder = server.Factory.Services.GetRequiredService<CompanyCatalog>().DataDirectoryOf(code);
        // Unprotecting the stored phone with this protector shows that the copy's folder holds
        // keys able to read the copied columns.
        var protector = new ServiceCollection().AddLanverexInfrastructure(copied, new LanverexOptions { DataDirectory = folder }, AppContext.BaseDirectory)
            .BuildServiceProvider().GetRequiredService<ISecretProtector>();
        // The company is deleted before the assertions, so it is removed even when they fail.
        await client.DeleteCompanyAsync(code, code);

        Assert.Equal(("Tienda Prueba", "3001234567"), (name, protector.Unprotect(phone)));
    }

    [Fact]
    public void A_change_to_a_company_catalog_that_cannot_be_read_keeps_the_file()
    {
        var catalog = new CompanyCatalog(Directory.CreateTempSubdirectory("lanverex-catalog-").FullName);
        catalog.Update(d => { d.Companies.Add(new CompanyRecord { Code = "sede", Name = "Sede", Database = "lanverex_sede", Port = 5001 }); return 0; });
        // Keeps only the first 40 characters, leaving a catalog file that cannot be read.
        var cut = File.ReadAllText(catalog.File)[..40];
        File.WriteAllText(catalog.File, cut);

        // The update must fail with IOException and leave the damaged file exactly as it was
        // instead of overwriting it.
        Assert.Throws<IOException>(() => catalog.Update(d => d.MainPort = 5000));
        Assert.Equal(cut, File.ReadAllText(catalog.File));
    }

    [Fact]
    public async Task Every_business_report_without_a_required_filter_runs_through_the_client()
    {
        var client = server.Client();
        var today = DateOnly.FromDateTime(DateTime.Today);

        // Runs each report that needs no extra filter over the seven days ending today, and each
        // result must carry the key that was requested.
        foreach (var report in ReportCatalog.All.Where(r => r.Required == ReportFilters.None))
            Assert.Equal(report.Key, (await client.RunReportAsync(report.Key, new ReportQuery(today.AddDays(-7), today, today))).Key);
    }

    [Fact]
    public async Task The_client_lists_the_voided_cash_receipts()
    {
        var voids = await server.Client().GetVoidsAsync(VoidKind.CashReceipt);

        Assert.Empty(voids);
    }

    [Fact]
    public async Task A_customer_import_with_a_row_without_document_comes_back_with_that_row_error()
    {
        // The header is row 1, so the second data row, whose document is empty, is row 3.
        var sheet = new MemoryStream(Encoding.UTF8.GetBytes("Documento,Nombre\n1098765432,LUISA GOMEZ\n,SIN DOCUMENTO\n"));

        var result = await server.Client().ImportCustomersAsync(sheet, "clientes.csv");

        var error = Assert.Single(result.Errors);
        Assert.Equal((3, "Documento y nombre son obligatorios."), (error.Row, error.Message));
    }

    [Fact]
    public async Task The_till_finds_a_customer_typed_without_capitals_or_accents()
    {
        var client = server.Client();
        await client.SaveCustomerAsync(null, new SaveCustomerRequest(CustomerDocType.CedulaCiudadania, "1020304050", "José Pérez", null, null, null, true));

        // Typed in lowercase without the accent; Single also requires that no other customer in
        // the shared database matches.
        var found = await client.GetCustomersAsync("jose");

        Assert.Equal("1020304050", Assert.Single(found.Items).DocumentNumber);
    }

    [Fact]
    public async Task A_lan_discovery_probe_is_answered_with_the_business_name()
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        // Sends the probe datagram to the loopback address on the discovery port; the JSON reply
        // must carry the business name given at setup.
        await udp.SendAsync("LANVEREX?"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, LanServerDiscovery.Port));

        var reply = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("Tienda Prueba", JsonDocument.Parse(reply.Buffer).RootElement.GetProperty("name").GetString());
    }

    [Fact]
    public async Task The_rate_feed_asks_the_cloud_again_after_a_request_timed_out()
    {
        var client = server.Client();
        // The currency is added only when absent, because the database is shared and it may
        // already exist.
        if (!(await client.GetCurrenciesAsync()).Currencies.Any(c => c.Code == "USD"))
            await client.SaveCurrencyAsync(null, new SaveCurrencyRequest("USD", "Dólar", "$", 2, true));
        await client.SaveRateTypeAsync(null, new SaveExchangeRateTypeRequest("BCVUSD", "BCV dólar", "USD", ExchangeRateSourceKind.Bcv, false, true));
        var panel = new TimingOutPanel();
        // The feed is built outside the host with its own panel, a clock whose waits end almost at
        // once, and the server's scopes, so its loop runs quickly against the test database.
        using var feed = new Lanverex.Server.Licensing.ExchangeRateFeed(
            Microsoft.Extensions.Options.Options.Create(new Lanverex.Server.Licensing.LicensingOptions { PanelUrl = "http://panel.test/" }),
            panel, server.Factory.Services.GetRequiredService<IServiceScopeFactory>(), new InstantClock(),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<Lanverex.Server.Licensing.ExchangeRateFeed>.Instance);

        await feed.StartAsync(default);
        // Polls for up to 100 × 100 ms = 10 s, stopping early after two panel calls or if the
        // feed's background task ends.
        for (var i = 0; i < 100 && panel.Calls < 2 && !feed.ExecuteTask!.IsCompleted; i++) await Task.Delay(100);
        await feed.StopAsync(default);

        // A second call shows that a timed-out request did not end the feed's loop.
        Assert.True(panel.Calls >= 2, $"the feed asked {panel.Calls} time(s)");
    }

    /// <summary>A panel whose every request times out, as HttpClient reports it.</summary>
    private sealed class TimingOutPanel : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// Counted with Interlocked because the feed calls from its own thread while the test reads
        /// the value.
        /// </summary>
        public int Calls;
        /// <summary>
        /// disposeHandler is false, so disposing one client leaves this shared handler usable by
        /// the next.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, false) { BaseAddress = new Uri("http://panel.test/") };
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref Calls);
            // A TaskCanceledException wrapping a TimeoutException is how HttpClient reports its
            // own timeout, as opposed to cancellation by the caller.
            throw new TaskCanceledException("The request was canceled due to the configured HttpClient.Timeout.", new TimeoutException());
        }
    }

    /// <summary>A clock whose waits end at once.</summary>
    private sealed class InstantClock : TimeProvider
    {
        /// <summary>
        /// Every finite due time becomes 10 ms while an infinite one stays infinite, so timers that
        /// should not fire still don't; the period is passed through unchanged.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            base.CreateTimer(callback, state, dueTime == Timeout.InfiniteTimeSpan ? dueTime : TimeSpan.FromMilliseconds(10), period);
    }

    /// <summary>
    /// The shape of an error body: a code such as license.cannot_sell plus a message.
    /// </summary>
    private sealed record ApiError(string Code, string Message);
}
