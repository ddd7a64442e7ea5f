using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Lanverex.Contracts;
using Lanverex.Hardware;
using Lanverex.UI;
using Lanverex.UI.Pages.Admin;
using Lanverex.UI.Pages.Inventory;
using Lanverex.UI.Pages.Pos;
using Lanverex.UI.Pages.Pos.Caja;
using Lanverex.UI.Pages.Purchases;
using Lanverex.UI.Pages.Restaurant;
using Lanverex.UI.Pages.Sales;
using Lanverex.UI.Pages.Staff;
using Lanverex.UI.Pos;
using Lanverex.UI.Layout;
using Lanverex.UI.Shared;
using Lanverex.UI.Theming;
using MudBlazor;

// One test switches the process-wide CountryFormat to another country; the others read it while they render.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lanverex.UI.Tests;

/// <summary>A stand-in for a client interface: answers what the test sets in <see cref="On"/>, else an empty list, or fails
/// like an unreachable server where an object is due; notes each call.</summary>
public class Fake : DispatchProxy
{
    /// <summary>
    /// Keyed by method name alone, so overloads of one name share an entry. Property getters are
    /// keyed by their accessor name, such as "get_Settings". An answer gets the call's argument
    /// array and may read it, count earlier calls or throw.
    /// </summary>
    public Dictionary<string, Func<object?[], object?>> On { get; } = [];
    /// <summary>
    /// Every call in the order it arrived, with an empty array when the call passed none. Tests
    /// often pick one with Single, so a second call of the same name fails the assertion.
    /// </summary>
    public List<(string Name, object?[] Args)> Calls { get; } = [];

    /// <summary>
    /// Works out the result from the declared return type. A plain Task always completes at once. A
    /// Task&lt;T&gt; completes with the answer, with an empty value, or faults. A synchronous
    /// member returns the answer or an empty value.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // The call is recorded before its answer runs, so an answer that counts its own method's
        // calls sees itself. The first UploadOfflineSalesAsync counts 1, which is what the offline
        // retry and fiscal Z tests rely on.
        Calls.Add((method!.Name, args ?? []));
        // When no answer is set for the name, value starts as null and the code falls through to
        // the empty defaults below.
        var value = On.TryGetValue(method.Name, out var answer) ? answer(args ?? []) : null;
        var type = method.ReturnType;
        // An answer set for a method that returns plain Task still runs, because it was already
        // invoked above, but its result is dropped.
        if (type == typeof(Task)) return Task.CompletedTask;
        // Only a closed Task<T> reaches this branch. Other generic return types fall to the
        // synchronous path at the end.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GetGenericArguments()[0];
            // A null answer is first replaced by Empty(T), so an unset list method completes with
            // a zero-length array. If that leaves null and T is a class, the task faults with an
            // ApiException whose message is the method name. An interface result other than the
            // three list kinds is not a class, so it completes with null instead.
            if ((value ??= Empty(result)) is null && result.IsClass)
                return typeof(Task).GetMethods().Single(m => m.Name == nameof(Task.FromException) && m.IsGenericMethod).MakeGenericMethod(result)
                    .Invoke(null, [new ApiException(0, "client.unreachable", method.Name)]);
            // FromResult<T> is built through reflection because T is only known at run time. A
            // boxed value-type answer is unboxed by the reflective call.
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result).Invoke(null, [value]);
        }
        // Void members return null. Other synchronous members, including property getters, get the
        // answer or Empty: false for an unset bool getter, null for an unset reference getter.
        return type == typeof(void) ? null : value ?? Empty(type);
    }

    /// <summary>
    /// Only IReadOnlyList&lt;&gt;, IEnumerable&lt;&gt; and IReadOnlyCollection&lt;&gt; get an empty
    /// array of their element type. A concrete List&lt;T&gt; gets null. A value type gets its
    /// default instance, so a Nullable&lt;T&gt; comes back as null.
    /// </summary>
    private static object? Empty(Type t) =>
        t.IsGenericType && t.GetGenericTypeDefinition() is var g && (g == typeof(IReadOnlyList<>) || g == typeof(IEnumerable<>) || g == typeof(IReadOnlyCollection<>))
            ? Array.CreateInstance(t.GetGenericArguments()[0], 0)
            : t.IsValueType ? Activator.CreateInstance(t) : null;
}

/// <summary>A <see cref="Fake"/> for each client interface of Contracts that nobody else registered.</summary>
public sealed class Fakes
{
    /// <summary>
    /// One proxy per interface type, created on first request and reused from then on.
    /// </summary>
    private readonly Dictionary<Type, object> _made = [];
    /// <summary>
    /// DispatchProxy.Create builds a type that implements t and derives from Fake. That is why
    /// Of&lt;T&gt; can cast it back to Fake and reach On and Calls.
    /// </summary>
    private object Get(Type t) => _made.TryGetValue(t, out var f) ? f : _made[t] = DispatchProxy.Create(t, typeof(Fake));
    /// <summary>
    /// Returns the cached proxy. Because of the cache, answers a test sets after rendering still
    /// reach the component that resolved the same instance earlier, as the retry tests do when they
    /// swap an answer mid-test.
    /// </summary>
    public Fake Of<T>() => (Fake)Get(typeof(T));

    /// <summary>
    /// Must run after the app's own registrations so that TryAddSingleton leaves them in place. A
    /// registration a test adds later with AddSingleton is the one resolution picks.
    /// </summary>
    public void AddTo(IServiceCollection services)
    {
        // Covers every non-generic interface declared in the assembly that holds IPosClient. The
        // factory defers creation to first resolve and goes through Get, so the container and
        // Of<T> hand out one object.
        foreach (var t in typeof(IPosClient).Assembly.GetTypes().Where(t => t.IsInterface && !t.IsGenericType))
            services.TryAddSingleton(t, _ => Get(t));
    }
}

/// <summary>An offline store in memory: the catalogue copy, the numbers and the queue of sales.</summary>
public sealed class MemoryOfflineStore(OfflineSnapshotDto? snapshot) : IOfflineStore
{
    /// <summary>
    /// Exposed as a plain list so tests can seed sales before rendering and inspect the queue
    /// afterwards.
    /// </summary>
    public List<OfflineSaleDto> Pending { get; } = [];
    /// <summary>
    /// Starts as the snapshot given, possibly null, and is replaced whenever SaveSnapshotAsync is
    /// called.
    /// </summary>
    public OfflineSnapshotDto? Snapshot { get; private set; } = snapshot;
    /// <summary>
    /// The next sequence number handed out. The first NextNumberAsync call returns "F-1", the
    /// second "F-2", and the numbers never run out.
    /// </summary>
    private long _next = 1;
    /// <summary>
    /// Reports offline storage as available.
    /// </summary>
    public bool Supported => true;
    public Task<OfflineSnapshotDto?> LoadSnapshotAsync(CancellationToken ct = default) => Task.FromResult(Snapshot);
    public Task SaveSnapshotAsync(OfflineSnapshotDto s, CancellationToken ct = default) { Snapshot = s; return Task.CompletedTask; }
    /// <summary>
    /// Returns a copy, so a caller that iterates it is not disturbed when sales are later added or
    /// removed.
    /// </summary>
    public Task<IReadOnlyList<OfflineSaleDto>> PendingAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<OfflineSaleDto>>([.. Pending]);
    public Task AddPendingAsync(OfflineSaleDto sale, CancellationToken ct = default) { Pending.Add(sale); return Task.CompletedTask; }
    /// <summary>
    /// Removes every queued sale whose Id is in ids. Ids that match nothing are ignored.
    /// </summary>
    public Task RemovePendingAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default) { Pending.RemoveAll(s => ids.Contains(s.Id)); return Task.CompletedTask; }
    /// <summary>
    /// The post-increment returns the current number before advancing, giving F-1, F-2 and so on.
    /// </summary>
    public Task<string?> NextNumberAsync(CancellationToken ct = default) => Task.FromResult<string?>("F-" + _next++);
    /// <summary>
    /// A fixed count, whatever numbers have already been handed out.
    /// </summary>
    public Task<long> RemainingNumbersAsync(CancellationToken ct = default) => Task.FromResult(100L);
}

/// <summary>
/// BunitContext supplies Services, JSInterop and Render. IAsyncLifetime lets xUnit await the
/// context's asynchronous dispose.
/// </summary>
public class FrontOfHouseTests : BunitContext, IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for every test, so answers and recorded calls never carry over
    /// between tests.
    /// </summary>
    private readonly Fakes _fakes = new();
    /// <summary>
    /// Static, so every test and helper shares one register id and name within a run.
    /// </summary>
    private static readonly RegisterDto Register = new(Guid.NewGuid(), "C1", "Caja 1", Guid.Empty);

    /// <summary>
    /// The order matters: the UI services come first, then the fakes fill only the gaps, then the
    /// default answers give every test an open session and an empty draft.
    /// </summary>
    public FrontOfHouseTests()
    {
        // Loose mode answers unplanned JavaScript calls with default values instead of failing the
        // render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLanverexUi();
        _fakes.AddTo(Services);
        // An open shift on one register, with an empty sale.
        _fakes.Of<IPosClient>().On[nameof(IPosClient.GetContextAsync)] = _ => new PosContextDto([Register],
            new CashSessionDto(Guid.NewGuid(), Register.Id, Register.Name, true, "ANA", DateTime.UtcNow, 0, null, null, null, []), Guid.NewGuid());
        // The empty draft: no lines and all totals zero. Tests that need lines replace this
        // answer.
        _fakes.Of<IPosClient>().On[nameof(IPosClient.GetDraftAsync)] = _ => Draft();
        // Device settings are read through a property, so the answer is keyed by its getter name.
        _fakes.Of<IPosDevices>().On["get_Settings"] = _ => new DeviceSettings();
        // Printing succeeds by default, so screens that print after a sale or receipt carry on.
        _fakes.Of<IPosDevices>().On[nameof(IPosDevices.PrintAsync)] = _ => new DeviceResult(true, "");
    }

    /// <summary>
    /// Nothing to set up asynchronously. The constructor has done the arrange work.
    /// </summary>
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// Forwards to BunitContext's ValueTask dispose, which tears down rendered components and the
    /// service provider.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    /// <summary>
    /// Every call replaces the whole session, so a test that signs in again must list every
    /// permission it still needs. Modules are set to Restaurant each time, which the dining room
    /// screens expect.
    /// </summary>
    private void SignIn(params string[] permissions)
    {
        var session = Services.GetRequiredService<ClientSession>();
        // The session runs for eight hours from now, and the last value is zero.
        session.SignIn(new SessionDto("token", DateTime.UtcNow.AddHours(8), Guid.NewGuid(), "ANA", "Cajero", permissions, 0));
        session.SetModules(["Restaurant"]);
    }

    /// <summary>
    /// Subtotal and total both equal the sum of the line totals, the unit count is the sum of
    /// quantities, and every discount and tax is zero. Draft(Line(3, 2500)) totals 7500 over 3
    /// units.
    /// </summary>
    private static DraftDto Draft(params DraftLineDto[] lines) => new(Guid.NewGuid(), false, null, DateTime.UtcNow, Guid.NewGuid(),
        "CONSUMIDOR FINAL", null, lines, DiscountType.None, 0, lines.Sum(l => l.Total), 0, 0, 0, lines.Sum(l => l.Total),
        lines.Sum(l => l.Quantity), []);

    /// <summary>
    /// Every line is the same product, code 7702, sold by unit. Its total is quantity × price with
    /// zero tax; Line(2, 1000) totals 2000.
    /// </summary>
    private static DraftLineDto Line(decimal quantity, decimal price) => new(Guid.NewGuid(), Guid.NewGuid(), "7702", "ARROZ", "UND",
        SellBy.Unit, quantity, price, price, DiscountType.None, 0, quantity * price, 0, quantity * price, "IVA", 0);

    [Fact]
    public void The_till_adds_a_product_by_its_code_and_shows_the_total()
    {
        SignIn("sales.create");
        var pos = _fakes.Of<IPosClient>();
        // The answer rebuilds the draft from the quantity the till actually sent. For "3*7702"
        // that is 3 × 2500 = 7500, so the total shown proves the quantity prefix was parsed.
        pos.On[nameof(IPosClient.AddItemAsync)] = args => Draft(Line(((AddItemRequest)args[1]!).Quantity, 2500));
        var till = Render<PosPage>();
        // Waits for the search box, since the page first loads its context and draft through the
        // fakes.
        till.WaitForElement("#pos-search");

        till.Find("#pos-search").Input("3*7702");
        till.Find("#pos-search").KeyDown("Enter");

        // PosState.Money formats the expected total, so the check holds whatever country format is
        // active.
        till.WaitForAssertion(() => Assert.Equal(PosState.Money(7500), till.Find("#pos-total").TextContent));
        // The request is the second argument of AddItemAsync. Single also fails the test if the
        // Enter key added the item twice.
        var added = (AddItemRequest)pos.Calls.Single(c => c.Name == nameof(IPosClient.AddItemAsync)).Args[1]!;
        Assert.Equal(("7702", 3m), (added.Code, added.Quantity));
    }

    [Fact]
    public void The_till_warns_that_the_prices_use_an_old_rate()
    {
        SignIn("sales.create");
        // The record copy keeps the one-line draft and only flags its prices as coming from a
        // stale rate.
        _fakes.Of<IPosClient>().On[nameof(IPosClient.GetDraftAsync)] = _ => Draft(Line(1, 2500)) with { PriceRateStale = true };

        var till = Render<PosPage>();

        // The stale-rate notice is expected inside the totals block.
        till.WaitForAssertion(() => Assert.Contains("tasa de un día anterior", till.Find(".pos-totals").TextContent));
    }

    [Fact]
    public void A_cashier_on_a_device_without_its_register_binds_the_register_tapped()
    {
        SignIn("sales.create");
        // No cash session, and the device has no register bound. The null-forgiving operator lets
        // the record take a null session.
        _fakes.Of<IPosClient>().On[nameof(IPosClient.GetContextAsync)] = _ => new PosContextDto([Register], null!, Guid.NewGuid(), DeviceNeedsRegister: true);
        // Single over all recorded calls below means the tap must make exactly one call on this
        // client, of any method.
        var devices = _fakes.Of<IDeviceRegisterClient>();
        devices.On[nameof(IDeviceRegisterClient.ChooseDeviceRegisterAsync)] = _ => Register;
        var till = Render<PosPage>();

        // The first button in the start area is the register to tap. Only one register is offered.
        till.WaitForElement(".pos-start button").Click();

        Assert.Equal(Register.Id, ((ChooseDeviceRegisterRequest)devices.Calls.Single().Args[0]!).RegisterId);
    }

    [Fact]
    public void An_open_quote_is_cancelled_from_the_quotes_panel()
    {
        SignIn("sales.quotes");
        // An open quote worth 5000. The answer for CancelQuoteAsync returns the same quote marked
        // cancelled.
        var quote = new QuoteDto(Guid.NewGuid(), QuoteType.Quote, "COT-7", DateTime.UtcNow, Guid.NewGuid(), "ANA", null, null, null, "ANA",
            QuoteState.Open, false, null, 5000, []);
        var commercial = _fakes.Of<ICommercialClient>();
        commercial.On[nameof(ICommercialClient.GetQuotesAsync)] = _ => new List<QuoteDto> { quote };
        commercial.On[nameof(ICommercialClient.CancelQuoteAsync)] = _ => quote with { Status = QuoteState.Cancelled };
        var panel = Render<QuotesPanel>();

        // The quote's secondary action opens its options, and only then does the "Anular" button
        // exist.
        panel.WaitForElement(".pos-quote .pos-secondary").Click();
        panel.FindAll("button").Single(b => b.TextContent == "Anular").Click();

        // The first argument of CancelQuoteAsync is the quote's id.
        Assert.Equal(quote.Id, commercial.Calls.Single(c => c.Name == nameof(ICommercialClient.CancelQuoteAsync)).Args[0]);
    }

    [Fact]
    public void The_added_line_is_marked_and_its_quantity_is_changed_by_touch()
    {
        SignIn("sales.create");
        var pos = _fakes.Of<IPosClient>();
        // A 2-unit line already in the draft, and the 1-unit line that adding a product brings in.
        var (first, line) = (Line(2, 1000), Line(1, 2500));
        pos.On[nameof(IPosClient.GetDraftAsync)] = _ => Draft(first);
        // After the add, the draft holds both lines. The new one, ARROZ, is expected to be both
        // marked as added and selected.
        pos.On[nameof(IPosClient.AddItemAsync)] = _ => Draft(first, line);
        var till = Render<PosPage>();
        till.WaitForElement("#pos-search").Input("7702");
        till.Find("#pos-search").KeyDown("Enter");

        till.WaitForAssertion(() => Assert.Contains("ARROZ", till.Find(".pos-line.added.selected").TextContent));
        Assert.Contains("ARROZ", till.Find(".pos-list-foot").TextContent);
        // Opens the quantity prompt for the selected line, found by the action button whose text
        // begins with "Cantidad".
        till.FindAll(".pos-line-actions button").Single(b => b.TextContent.StartsWith("Cantidad")).Click();
        till.WaitForElement("#pos-prompt").Input("3");
        till.Find("#pos-prompt").KeyDown("Enter");

        // UpdateLineAsync gets the line id as its second argument and the request as its third.
        // The new quantity must go to the added line, not to the first.
        var update = pos.Calls.Single(c => c.Name == nameof(IPosClient.UpdateLineAsync)).Args;
        Assert.Equal((line.Id, 3m), ((Guid)update[1]!, ((UpdateLineRequest)update[2]!).Quantity));
    }

    [Fact]
    public void F11_at_the_counter_opens_the_price_prompt_for_the_line_chosen()
    {
        SignIn("sales.create");
        // Two lines in order: FRIJOL at 4000 first, then ARROZ. Find picks the first matching
        // element, so the click below selects FRIJOL.
        _fakes.Of<IPosClient>().On[nameof(IPosClient.GetDraftAsync)] = _ => Draft(Line(1, 4000) with { Name = "FRIJOL" }, Line(1, 2500));
        var till = Render<PosPage>();

        till.WaitForElement(".pos-line").Click();
        // OnPosKey runs through InvokeAsync so the key handler and the re-render it triggers
        // happen on the renderer's dispatcher.
        till.InvokeAsync(() => till.Instance.OnPosKey("F11"));

        till.WaitForAssertion(() => Assert.Contains("Cambiar precio", till.Find(".pos-modal").TextContent));
        // The prompt must name the line that was clicked, not the last one in the draft.
        Assert.Contains("FRIJOL", till.Find(".pos-modal").TextContent);
    }

    [Fact]
    public void A_manager_on_a_device_without_its_register_picks_one_and_reaches_the_open_shift_screen()
    {
        SignIn("sales.create");
        // Same device with no register, but this user may assign one. The test expects a secondary
        // button that leads to the open-shift screen for the one register.
        _fakes.Of<IPosClient>().On[nameof(IPosClient.GetContextAsync)] = _ => new PosContextDto([Register], null!, Guid.NewGuid(),
            CanAssignRegister: true, DeviceNeedsRegister: true);
        var till = Render<PosPage>();

        till.WaitForElement("button.pos-secondary").Click();

        till.WaitForAssertion(() => Assert.Contains("Abrir turno en " + Register.Name, till.Markup));
    }

    /// <summary>The order taker on a floor of two free tables, Mesa 4 and Mesa 5, with a menu of one dish that hangs the modifier groups
    /// given; Mesa 4 is opened, and the order the client answers is Mesa 4's.</summary>
    private (IRenderedComponent<MudDialogProvider> Dialogs, IRenderedComponent<OrderTaker> Page, Fake Restaurant) DiningRoom(params ModifierGroupDto[] groups)
    {
        // Operating tables needs only this permission. The Restaurant module comes from SignIn.
        SignIn("tables.operate");
        var productId = Guid.NewGuid();
        var restaurant = _fakes.Of<IRestaurantClient>();
        // Both tables are free, square and seat 4. They differ only in id and name.
        FloorTableDto Table(Guid id, string name) => new(id, Guid.NewGuid(), name, 4,
            TableShapeKind.Square, 0, 0, 1, 1, TableStatus.Free, null, null, null, null, null, 0, 0, 0, null, null, null);
        restaurant.On[nameof(IRestaurantClient.GetFloorAsync)] = _ => new FloorDto([], [Table(TableId, "Mesa 4"), Table(OtherTableId, "Mesa 5")], [], [], DateTime.UtcNow);
        // One dish priced 30000 that lists the ids of the modifier groups given, with those groups
        // passed as the menu's groups too. With no groups it has no modifiers.
        restaurant.On[nameof(IRestaurantClient.GetMenuAsync)] = _ => new MenuDto([], [new MenuProductDto(productId, "B1", "Bandeja paisa",
            null, 30000, 30000, false, CourseKind.None, null, [.. groups.Select(g => g.Id)], false, true)], groups, null);
        // Every order answered is Mesa 4's under OrderId. Its total is the sum of the items given,
        // so an empty order totals 0.
        DiningOrderDto Order(params OrderItemDto[] items) => new(OrderId, OrderKind.Table, 1, "Mesa 4", [TableId], "", 1, Guid.Empty, "ANA",
            OrderState.Open, DateTime.UtcNow, false, "", items, items.Sum(i => i.Total), 0, 10);
        // Opening and fetching both return the empty order. AddItemAsync returns it with one
        // pending 30000 dish at the received kitchen step.
        restaurant.On[nameof(IRestaurantClient.OpenOrderAsync)] = _ => Order();
        restaurant.On[nameof(IRestaurantClient.GetOrderAsync)] = _ => Order();
        restaurant.On[nameof(IRestaurantClient.AddItemAsync)] = _ => Order(new OrderItemDto(Guid.NewGuid(), productId, "Bandeja paisa", 1, 30000,
            30000, "", "", CourseKind.None, "", ItemState.Pending, 1, DateTime.UtcNow, null, null, false, "", "", false, KitchenStepKind.Received));
        // The dialog provider is rendered first and separately, so dialogs the page opens appear
        // in its markup and are searched there.
        var dialogs = Render<MudDialogProvider>();
        var page = Render<OrderTaker>();
        // Find returns the first table in document order, which is Mesa 4.
        page.WaitForElement(".pos-table").Click();
        // The open-account dialog appears asynchronously, so finding and clicking are retried
        // together until exactly one matching button exists.
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Abrir cuenta").Click());
        return (dialogs, page, restaurant);
    }

    [Fact]
    public void The_order_taker_opens_a_free_table_adds_a_dish_and_sends_it_to_the_kitchen()
    {
        var (_, page, restaurant) = DiningRoom();

        // The quick button adds the menu's only dish through AddItemAsync.
        page.WaitForElement(".pos-quick-btn").Click();
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent == "Enviar a cocina").Click());

        // SendAsync takes the order id first.
        Assert.Equal(OrderId, restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.SendAsync)).Args[0]);
        // The open request must name Mesa 4, which shows the first table was the one opened.
        var opened = (OpenOrderRequest)restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.OpenOrderAsync)).Args[0]!;
        Assert.Equal(TableId, opened.TableId);
    }

    [Fact]
    public void The_dining_room_asks_a_dishs_required_modifier_and_adds_the_dish_with_the_option_chosen()
    {
        // Kept in a variable so the assertion can compare its id. The other option, 3/4, must not
        // be sent.
        var medium = new ModifierOptionDto(Guid.NewGuid(), "MEDIO", 0, true);
        var (dialogs, page, restaurant) = DiningRoom(new ModifierGroupDto(Guid.NewGuid(), "TÉRMINO DE LA CARNE", true, 1, 1, 1, true,
            [new ModifierOptionDto(Guid.NewGuid(), "3/4", 0, true), medium]));

        page.WaitForElement(".pos-quick-btn").Click();
        // Tapping the dish opens the modifier dialog before anything is added, and the test picks
        // the MEDIO option there.
        dialogs.WaitForAssertion(() => dialogs.FindAll(".nx-opt button").Single(b => b.TextContent.Contains("MEDIO")).Click());
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Agregar").Click();

        // The add request is AddItemAsync's second argument. Its option ids must hold exactly the
        // one chosen.
        var added = (AddOrderItemRequest)restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.AddItemAsync)).Args[1]!;
        Assert.Equal([medium.Id], added.ModifierOptionIds);
    }

    [Fact]
    public void The_dining_room_moves_the_order_joins_a_table_to_the_one_picked_and_separates_it()
    {
        var (dialogs, page, restaurant) = DiningRoom();
        // Joining answers the order from GetOrderAsync's answer with both tables attached. That
        // lets the page offer to separate Mesa 5 afterwards.
        restaurant.On[nameof(IRestaurantClient.JoinTableAsync)] = _ => ((DiningOrderDto)restaurant.On[nameof(IRestaurantClient.GetOrderAsync)]([])!)
            with { TableIds = [TableId, OtherTableId] };

        // Moving and joining both open the same table picker, and both pick Mesa 5.
        foreach (var action in new[] { "Cambiar de mesa", "Unir mesa" })
        {
            page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent == action).Click());
            dialogs.WaitForAssertion(() => dialogs.FindAll(".nx-guest-picker button").Single(b => b.TextContent == "Mesa 5").Click());
        }

        // For both calls the table request is the second argument and must name Mesa 5.
        Assert.Equal(OtherTableId, ((TableRequest)restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.MoveOrderAsync)).Args[1]!).TableId);
        Assert.Equal(OtherTableId, ((TableRequest)restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.JoinTableAsync)).Args[1]!).TableId);
        // The separate button is labelled with the table's name. SeparateTableAsync gets the table
        // id directly as its second argument.
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent == "Separar Mesa 5").Click());
        Assert.Equal(OtherTableId, restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.SeparateTableAsync)).Args[1]);
    }

    [Fact]
    public void The_dining_room_gives_a_line_as_a_courtesy_with_the_reason_typed()
    {
        // The helper signs in with tables.operate only.
        var (dialogs, page, restaurant) = DiningRoom();
        // Signing in again after render replaces the session and adds the courtesy permission. The
        // courtesy button is looked for only after this.
        SignIn("tables.operate", "sales.courtesy");

        page.WaitForElement(".pos-quick-btn").Click();
        page.WaitForElement(".pos-line").Click();
        // Courtesy acts on the selected line, so the dish is added and its line clicked first.
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent == "Cortesía").Click());
        dialogs.WaitForElement("textarea").Input("CUMPLEAÑOS");
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Dar cortesía").Click();

        // SetCourtesyAsync takes the order id first and the courtesy request third. The reason is
        // the text typed in the dialog.
        var courtesy = restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.SetCourtesyAsync));
        Assert.Equal((OrderId, "CUMPLEAÑOS"), ((Guid)courtesy.Args[0]!, ((CourtesyRequest)courtesy.Args[2]!).Reason));
    }

    [Fact]
    public void A_course_held_by_an_order_sent_by_courses_is_marched_from_the_dining_room()
    {
        var (_, page, restaurant) = DiningRoom();
        // The helper's answer is captured before it is replaced. Otherwise the new lambda would
        // look itself up and call itself.
        var add = restaurant.On[nameof(IRestaurantClient.AddItemAsync)];
        restaurant.On[nameof(IRestaurantClient.AddItemAsync)] = a =>
        {
            var order = (DiningOrderDto)add(a)!;
            // Marks the order as sent by courses and its dish as a held main course, the state in
            // which the test expects a "Marchar Fuerte" button.
            return order with { StaggerCourses = true, Items = [order.Items[0] with { Course = CourseKind.Main, Status = ItemState.Held }] };
        };

        page.WaitForElement(".pos-quick-btn").Click();
        // Trim drops the whitespace around the button text in the rendered markup.
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Marchar Fuerte").Click());

        Assert.Equal(OrderId, restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.MarchAsync)).Args[0]);
    }

    [Fact]
    public void The_dining_room_asks_for_the_bill_of_the_order()
    {
        var (_, page, restaurant) = DiningRoom();

        page.WaitForElement(".pos-quick-btn").Click();
        // The bill button shows once the order has a dish.
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Pedir cuenta").Click());

        Assert.Equal(OrderId, restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.RequestBillAsync)).Args[0]);
    }

    [Fact]
    public void A_table_to_clean_is_marked_clean_from_the_dining_room()
    {
        SignIn("tables.operate");
        var restaurant = _fakes.Of<IRestaurantClient>();
        // The one table is dirty. Tapping it is expected to offer "Mesa limpia" instead of opening
        // an account.
        restaurant.On[nameof(IRestaurantClient.GetFloorAsync)] = _ => new FloorDto([], [new FloorTableDto(TableId, Guid.NewGuid(), "Mesa 4", 4,
            TableShapeKind.Square, 0, 0, 1, 1, TableStatus.Dirty, null, null, null, null, null, 0, 0, 0, null, null, null)], [], [], DateTime.UtcNow);
        var dialogs = Render<MudDialogProvider>();

        Render<OrderTaker>().WaitForElement(".pos-table").Click();
        // SetTableCleanAsync receives the table id as its first argument.
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Contains("Mesa limpia")).Click());

        Assert.Equal(TableId, restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.SetTableCleanAsync)).Args[0]);
    }

    /// <summary>
    /// Static and shared by every test and helper. Static fields are initialised before any test
    /// runs, although this one is declared below its first use.
    /// </summary>
    private static readonly Guid OrderId = Guid.NewGuid(), TableId = Guid.NewGuid(), OtherTableId = Guid.NewGuid();

    [Fact]
    public void The_dining_room_changes_an_unsent_line_follows_a_delivery_charges_another_list_and_cancels_the_account()
    {
        // The price list has to be answered before the helper renders the page.
        var wholesale = new PosPriceListDto(Guid.NewGuid(), "MAYORISTA");
        _fakes.Of<IPosClient>().On[nameof(IPosClient.GetPosPriceListsAsync)] = _ => new List<PosPriceListDto> { wholesale };
        var (dialogs, page, restaurant) = DiningRoom();
        var add = restaurant.On[nameof(IRestaurantClient.AddItemAsync)];
        // The captured answer stays the source, and the copy turns the order into a pending
        // delivery. The dispatch and delivered buttons depend on that.
        restaurant.On[nameof(IRestaurantClient.AddItemAsync)] = a => (DiningOrderDto)add(a)! with
            { Kind = OrderKind.Delivery, Delivery = new DeliveryDto("3001234567", "CALLE 10", null, null, null, DeliveryState.Pending, null, null) };
        // Saving the account details answers the same order GetOrderAsync gives.
        restaurant.On[nameof(IRestaurantClient.UpdateOrderAsync)] = _ => restaurant.On[nameof(IRestaurantClient.GetOrderAsync)]([]);
        // Re-signs in to add the price-change permission the price list menu needs.
        SignIn("tables.operate", "sales.price-change");

        page.WaitForElement(".pos-quick-btn").Click();
        // The "+" on the new line asks for quantity 2, the first UpdateItemAsync the assertion
        // below expects.
        page.WaitForAssertion(() => page.FindAll("button.pos-qty").Single(b => b.TextContent == "+").Click());
        page.Find(".pos-line").Click();
        // Each tuple is: the button to press, the label of the field to fill (empty for none), the
        // text to put in it, and the button that confirms (empty when the press acts at once). The
        // price-list step confirms by choosing MAYORISTA.
        foreach (var (button, field, text, confirm) in new[] { ("Nota", "Nota para la cocina", "SIN CEBOLLA", "Guardar"), ("Despachar", "Domiciliario", "LUIS", "Despachar"),
                     ("Entregado", "", "", ""), ("Datos de la cuenta", "Dirección", "CALLE 11", "Guardar"), ("Precio: normal ▾", "", "", "MAYORISTA"), ("Anular cuenta", "", "", "Anular cuenta") })
        {
            page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == button).Click());
            // Filling is retried until the dialog's field with that label exists. Only steps with
            // a field label get here.
            if (field.Length > 0) dialogs.WaitForAssertion(() =>
            {
                var input = dialogs.FindAll(".mud-input-control").Single(c => c.TextContent.Contains(field)).QuerySelector("input")!;
                // bUnit only dispatches the event the element is bound to, so a field bound on
                // change takes Change and any other takes Input.
                if (input.HasAttribute("blazor:onchange")) input.Change(text); else input.Input(text);
            });
            // Only steps with a confirmation text press one.
            if (confirm.Length > 0) dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == confirm).Click());
        }

        // UpdateItemAsync's third argument is the item request. Both the "+" tap and the note save
        // go through it.
        var updates = restaurant.Calls.Where(c => c.Name == nameof(IRestaurantClient.UpdateItemAsync)).Select(c => (UpdateOrderItemRequest)c.Args[2]!);
        // A null note is compared as empty. The first update carries quantity 2 and no note; the
        // second carries quantity 1 and the kitchen note.
        Assert.Equal([(2m, ""), (1m, "SIN CEBOLLA")], updates.Select(u => (u.Quantity, u.Note ?? "")));
        Assert.Equal("LUIS", ((DispatchRequest)restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.DispatchAsync)).Args[1]!).Courier);
        Assert.Equal(OrderId, restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.MarkDeliveredAsync)).Args[0]);
        Assert.Equal("CALLE 11", ((DeliveryInput)restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.UpdateDeliveryAsync)).Args[1]!).Address);
        Assert.Equal(wholesale.Id, ((SetPriceListRequest)restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.SetOrderPriceListAsync)).Args[1]!).PriceListId);
        Assert.Equal(OrderId, restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.CancelOrderAsync)).Args[0]);
    }

    [Fact]
    public void A_key_of_the_dining_rooms_help_changes_the_price_of_the_line_chosen()
    {
        var (dialogs, page, _) = DiningRoom();

        page.WaitForElement(".pos-quick-btn").Click();
        page.WaitForElement(".pos-line");
        // DiningKeyHandler is the key callback held on PosState. The null-forgiving operator
        // assumes the order taker has set it once its line shows.
        page.InvokeAsync(() => Services.GetRequiredService<PosState>().DiningKeyHandler!("F11"));

        // The price dialog must be opened for the dish on the order.
        dialogs.WaitForAssertion(() => Assert.Equal("Bandeja paisa", dialogs.FindComponent<ItemPriceDialog>().Instance.Item.Name));
    }

    /// <summary>The till's tables mode with the waiter required: PEDRO (PIN 4321) and one free table.</summary>
    private (IRenderedComponent<MudDialogProvider> Dialogs, Fake Restaurant, WaiterOptionDto Waiter) WaiterRequiredFloor()
    {
        // The till's tables mode needs both the sales and the tables permissions.
        SignIn("sales.create", "tables.operate");
        var waiter = new WaiterOptionDto(Guid.NewGuid(), "M1", "PEDRO", true);
        // Required mode with one waiter.
        _fakes.Of<IWaitersClient>().On[nameof(IWaitersClient.GetPosWaitersAsync)] = _ => new PosWaitersDto(WaiterModeKind.Required, [waiter], null);
        // Any PIN is accepted, and the answer is always the same waiter. The check is that the PIN
        // typed reaches the open request.
        _fakes.Of<IWaitersClient>().On[nameof(IWaitersClient.VerifyWaiterPinAsync)] = _ => waiter;
        var restaurant = _fakes.Of<IRestaurantClient>();
        restaurant.On[nameof(IRestaurantClient.GetFloorAsync)] = _ => new FloorDto([], [new FloorTableDto(TableId, Guid.NewGuid(), "Mesa 4", 4,
            TableShapeKind.Square, 0, 0, 1, 1, TableStatus.Free, null, null, null, null, null, 0, 0, 0, null, null, null)], [], [], DateTime.UtcNow);
        var dialogs = Render<MudDialogProvider>();
        // Navigation happens before the till is rendered, so the page starts with the tables-mode
        // query in the address.
        Services.GetRequiredService<NavigationManager>().NavigateTo("caja?modo=mesas");
        return (dialogs, restaurant, waiter);
    }

    private static void PickPedro(IRenderedComponent<MudDialogProvider> dialogs)
    {
        // The waiter list shows in a dialog, and the click is retried until it appears.
        dialogs.WaitForAssertion(() => dialogs.FindAll(".nx-waiter-pick button").Single(b => b.TextContent.Contains("PEDRO")).Click());
        // Each digit of the PIN is pressed on the on-screen keypad, in order, before OK.
        foreach (var digit in "4321") dialogs.FindAll(".nx-waiter-pin-keys button").Single(b => b.TextContent == digit.ToString()).Click();
        dialogs.Find(".nx-waiter-pin-keys button.ok").Click();
    }

    [Fact]
    public void The_tills_tables_mode_opens_a_table_for_the_waiter_picked_with_his_pin()
    {
        var (dialogs, restaurant, waiter) = WaiterRequiredFloor();
        var till = Render<PosPage>();

        // The chip is the waiter selector in the till's header. Its text is expected to change to
        // the chosen waiter.
        till.WaitForElement(".pos-chip").Click();
        PickPedro(dialogs);
        till.WaitForAssertion(() => Assert.Contains("PEDRO", till.Find(".pos-chip").TextContent));
        till.Find(".pos-table").Click();
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Abrir cuenta").Click());

        var opened = (OpenOrderRequest)restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.OpenOrderAsync)).Args[0]!;
        // The open request must carry the chosen waiter's id and the PIN typed for them.
        Assert.Equal((waiter.Id, "4321"), (opened.WaiterId, opened.WaiterPin));
    }

    [Fact]
    public void A_free_table_tapped_with_the_waiter_required_and_none_chosen_asks_for_him_and_opens_for_him()
    {
        var (dialogs, restaurant, waiter) = WaiterRequiredFloor();

        // The table is tapped before any waiter is chosen. The waiter picker is expected to appear
        // first, and then the open-account dialog.
        Render<PosPage>().WaitForElement(".pos-table").Click();
        PickPedro(dialogs);
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Abrir cuenta").Click());

        var opened = (OpenOrderRequest)restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.OpenOrderAsync)).Args[0]!;
        Assert.Equal((waiter.Id, "4321"), (opened.WaiterId, opened.WaiterPin));
    }

    [Fact]
    public void The_kitchen_display_lists_the_tickets_sent_and_a_touch_marks_a_dish_ready()
    {
        SignIn("kitchen.view");
        var itemId = Guid.NewGuid();
        var restaurant = _fakes.Of<IRestaurantClient>();
        // One ticket for Mesa 4 holding one dish of 2 units already sent.
        restaurant.On[nameof(IRestaurantClient.GetKitchenAsync)] = _ => new KitchenBoardDto([new KitchenCardDto(OrderId, "Mesa 4", "ANA", 1,
            DateTime.UtcNow, [new KitchenLineDto(itemId, "Bandeja paisa", 2, null, null, CourseKind.None, null, null, ItemState.Sent)])], [], DateTime.UtcNow);
        var page = Render<KitchenDisplay>();

        page.WaitForAssertion(() => Assert.Contains("Mesa 4", page.Find(".kds-card").TextContent));
        // A single touch on the line is expected to bump it without a confirmation.
        page.Find(".kds-line").Click();

        // BumpKitchenItemsAsync takes the items request first.
        var bumped = (KitchenItemsRequest)restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.BumpKitchenItemsAsync)).Args[0]!;
        Assert.Equal([itemId], bumped.ItemIds);
        // The value true marks the items ready. The same request type carries the flag.
        Assert.True(bumped.Value);
    }

    [Fact]
    public void The_kitchen_display_shows_the_orders_note_and_each_dishs_modifiers_and_note()
    {
        SignIn("kitchen.view");
        // The order note is passed through the named Notes argument. The dish carries a modifier
        // text and a note of its own.
        _fakes.Of<IRestaurantClient>().On[nameof(IRestaurantClient.GetKitchenAsync)] = _ => new KitchenBoardDto([new KitchenCardDto(OrderId, "Mesa 4", "ANA", 1,
            DateTime.UtcNow, [new KitchenLineDto(Guid.NewGuid(), "Punta de anca", 1, "TRES CUARTOS, PAPA CRIOLLA", "SIN SAL", CourseKind.Main, null, null,
            ItemState.Sent)], Notes: "ALÉRGICO AL MANÍ")], [], DateTime.UtcNow);
        var page = Render<KitchenDisplay>();

        // FindAll returns document order, so the assertion also fixes the order of display: the
        // order note, then the dish's modifiers, then its note.
        page.WaitForAssertion(() => Assert.Equal(["ALÉRGICO AL MANÍ", "TRES CUARTOS, PAPA CRIOLLA", "SIN SAL"],
            page.FindAll(".kds-note, .kds-line small, .kds-line em").Select(e => e.TextContent.Trim())));
    }

    [Fact]
    public void A_dish_cancelled_after_it_was_sent_shows_struck_through_on_the_kitchen_display()
    {
        SignIn("kitchen.view");
        // The dish on this ticket is voided, both by state and by flag.
        _fakes.Of<IRestaurantClient>().On[nameof(IRestaurantClient.GetKitchenAsync)] = _ => new KitchenBoardDto([new KitchenCardDto(OrderId, "Mesa 4", "ANA", 2,
            DateTime.UtcNow, [new KitchenLineDto(Guid.NewGuid(), "Bandeja paisa", 1, null, null, CourseKind.None, null, null, ItemState.Voided, Voided: true)])],
            [], DateTime.UtcNow);
        var page = Render<KitchenDisplay>();

        page.WaitForAssertion(() => Assert.Contains("Anulado", page.Find(".kds-line.voided").TextContent));
        // The ticket's main button is expected to be disabled while its only dish is voided.
        Assert.True(page.Find(".kds-card .pos-primary").HasAttribute("disabled"));
    }

    [Fact]
    public void Empezar_on_the_kitchen_display_marks_the_dish_en_preparacion()
    {
        SignIn("kitchen.view");
        var itemId = Guid.NewGuid();
        var restaurant = _fakes.Of<IRestaurantClient>();
        restaurant.On[nameof(IRestaurantClient.GetKitchenAsync)] = _ => new KitchenBoardDto([new KitchenCardDto(OrderId, "Mesa 4", "ANA", 1,
            DateTime.UtcNow, [new KitchenLineDto(itemId, "Bandeja paisa", 1, null, null, CourseKind.None, null, null, ItemState.Sent)])], [], DateTime.UtcNow);
        var page = Render<KitchenDisplay>();

        // The secondary button on the dish's row starts its preparation.
        page.WaitForElement(".kds-row .pos-secondary").Click();

        var step = restaurant.Calls.Single(c => c.Name == nameof(IRestaurantClient.SetKitchenStepAsync)).Args;
        // Take(2) checks only the item id and the step and ignores any later arguments.
        Assert.Equal([itemId, KitchenStepKind.Preparing], step.Take(2));
    }

    [Fact]
    public async Task A_sale_made_without_the_server_is_queued_and_goes_up_when_the_till_is_back()
    {
        // A product at 2500 under code 7702, held in the offline catalogue copy.
        var product = new OfflineProductDto(Guid.NewGuid(), "7702", [], "ARROZ", 2500, "UND", false, true, "Granos");
        // A snapshot for the shared register with a number block running F-1 to F-100, so the
        // store can number sales while offline.
        var store = new MemoryOfflineStore(new OfflineSnapshotDto(DateTime.UtcNow, Register.Id, Register.Name, "TIENDA", "900", "", "", 80,
            [product], [], new OfflineBlockDto("F-", 1, 100), null, null, null, false, null, Guid.Empty));
        var upload = _fakes.Of<IOfflineClient>();
        // The server accepts every sale sent, answering with the numbers of all the sales in the
        // request.
        upload.On[nameof(IOfflineClient.UploadOfflineSalesAsync)] = args =>
            new OfflineUploadResult([.. ((OfflineUploadRequest)args[0]!).Sales.Select(s => s.Number)], [], []);
        // Added after the fakes, so this registration is the one PosState resolves.
        Services.AddSingleton<IOfflineStore>(store);
        SignIn("sales.create");
        var state = Services.GetRequiredService<PosState>();
        // The state service is driven directly, without rendering a page.
        await state.InitAsync();

        // Going offline, then initialising again, loads the till from the stored snapshot.
        Assert.True(await state.GoOfflineAsync());
        await state.InitAsync();
        // 2 × 2500 gives a 5000 sale.
        Assert.True(await state.SubmitCodeAsync("2*7702"));
        // A cash payment of 5000 with 10000 as the second value.
        Assert.True(await state.CheckoutAsync([new PaymentInput(PayMethod.Cash, 5000, 10000)]));
        // The sale is queued in the store with its 5000 total, and nothing is uploaded while
        // offline.
        Assert.Equal(5000, store.Pending.Single().Total);
        Assert.DoesNotContain(upload.Calls, c => c.Name == nameof(IOfflineClient.UploadOfflineSalesAsync));

        // Going back online is expected to upload the queue and remove every sale the server
        // accepted.
        Assert.True(await state.GoOnlineAsync());
        Assert.Empty(store.Pending);
        var sent = (OfflineUploadRequest)upload.Calls.Single(c => c.Name == nameof(IOfflineClient.UploadOfflineSalesAsync)).Args[0]!;
        Assert.Equal(5000, sent.Sales.Single().Total);
    }

    [Fact]
    public void The_till_takes_the_catalogue_copy_for_its_register_and_sends_again_an_offline_sale_the_server_refused()
    {
        // No snapshot yet, so the till has to fetch one when it starts.
        var store = new MemoryOfflineStore(null);
        var sale = new OfflineSaleDto(Guid.NewGuid(), Register.Id, "F-1", DateTime.UtcNow, "ANA", [], [], 5000);
        store.Pending.Add(sale);
        var offline = _fakes.Of<IOfflineClient>();
        // The snapshot echoes the register id it was asked for, so the stored snapshot shows which
        // register the till requested.
        offline.On[nameof(IOfflineClient.GetOfflineSnapshotAsync)] = args => new OfflineSnapshotDto(DateTime.UtcNow, (Guid)args[0]!, Register.Name,
            "TIENDA", "900", "", "", 80, [], [], null, null, null, null, false, null, Guid.Empty);
        // The count includes the call in progress, so the first upload sees 1 and is refused for
        // F-1, and every later upload is accepted.
        offline.On[nameof(IOfflineClient.UploadOfflineSalesAsync)] = _ => offline.Calls.Count(c => c.Name == nameof(IOfflineClient.UploadOfflineSalesAsync)) == 1
            ? new OfflineUploadResult([], [], [new OfflineRejectionDto("F-1", "Caja cerrada", SaleId: sale.Id)])
            : new OfflineUploadResult(["F-1"], [], []);
        Services.AddSingleton<IOfflineStore>(store);
        SignIn("sales.create");
        // Rendering alone is expected to fetch the snapshot and upload the queued sale.
        var till = Render<PosPage>();

        // The refusal is shown as the sale number followed by the server's reason.
        till.WaitForAssertion(() => Assert.Contains("F-1: Caja cerrada", till.Find(".pos-notice").TextContent));
        Assert.Equal(Register.Id, store.Snapshot?.RegisterId);
        // The notice's button sends the queue again, this time accepted.
        till.Find(".pos-notice button").Click();

        Assert.Empty(store.Pending);
        // Exactly two uploads: the refused one at start and the retry.
        Assert.Equal(2, offline.Calls.Count(c => c.Name == nameof(IOfflineClient.UploadOfflineSalesAsync)));
    }

    [Fact]
    public void The_attendance_page_punches_the_chosen_employee_with_the_pin_typed()
    {
        var userId = Guid.NewGuid();
        _fakes.Of<IAuthClient>().On[nameof(IAuthClient.GetLoginUsersAsync)] = _ => new List<LoginUserDto> { new(userId, "ANA", "Cajero") };
        var attendance = _fakes.Of<IAttendanceClient>();
        attendance.On[nameof(IAttendanceClient.PunchAsync)] = _ => new PunchResultDto("ANA", true, DateTime.UtcNow, 1.5);
        // The PIN comes from the module's readInput function for any arguments, not from typed
        // text, so the answer is 1234.
        JSInterop.SetupModule("./_content/Lanverex.UI/lanverex.js").Setup<string>("readInput", _ => true).SetResult("1234");
        var page = Render<AttendancePage>();

        // Choosing the user row opens the PIN entry. Enter on it submits.
        page.WaitForElement(".nx-user-row").Click();
        page.Find(".nx-pin-input").KeyDown("Enter");

        page.WaitForAssertion(() => Assert.Contains("Entrada de ANA", page.Markup));
        var punch = (PunchRequest)attendance.Calls.Single(c => c.Name == nameof(IAttendanceClient.PunchAsync)).Args[0]!;
        // PunchAsync takes the punch request first, and it must carry the chosen user's id and the
        // PIN read.
        Assert.Equal((userId, "1234"), (punch.UserId, punch.Pin));
    }

    [Fact]
    public void The_attendance_page_punches_a_fingerprint_user_with_the_finger_read()
    {
        _fakes.Of<IAuthClient>().On[nameof(IAuthClient.GetLoginUsersAsync)] = _ => new List<LoginUserDto> { new(Guid.NewGuid(), "LUIS", "Cajero", UserLoginMethod.Fingerprint) };
        var attendance = _fakes.Of<IAttendanceClient>();
        attendance.On[nameof(IAttendanceClient.PunchWithFingerprintAsync)] = _ => new PunchResultDto("LUIS", true, DateTime.UtcNow, 0);
        // The image's content is left opaque. The test only compares it for equality.
        var finger = new FingerImageDto(2, 2, "AAAAAA==");
        var reader = _fakes.Of<IFingerprintReader>();
        var captures = 0;
        // The reader reports itself supported. Otherwise the getter's default would be false.
        reader.On["get_IsSupported"] = _ => true;
        // The first capture returns the image and every later capture throws
        // OperationCanceledException, so only one finger is ever read.
        reader.On[nameof(IFingerprintReader.CaptureAsync)] = _ => captures++ == 0 ? finger : throw new OperationCanceledException();
        var page = Render<AttendancePage>();

        // No tap is made. The punch is expected once the fingerprint user is listed and a finger
        // is read.
        page.WaitForAssertion(() => Assert.Contains("Entrada de LUIS", page.Markup));
        Assert.Equal(finger, ((FingerprintPunchRequest)attendance.Calls.Single(c => c.Name == nameof(IAttendanceClient.PunchWithFingerprintAsync)).Args[0]!).Image);
    }

    [Fact]
    public void The_till_takes_part_by_card_and_the_rest_in_cash_and_shows_the_change()
    {
        SignIn("sales.create");
        var pos = _fakes.Of<IPosClient>();
        // A one-line sale of 10000.
        pos.On[nameof(IPosClient.GetDraftAsync)] = _ => Draft(Line(1, 10000));
        // Both cash and card are on offer, in that order.
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new List<PaymentMethodDto>
        {
            new(Guid.NewGuid(), "Efectivo", PayMethod.Cash, false, 1, true, true),
            new(Guid.NewGuid(), "Tarjeta", PayMethod.Card, false, 2, true, true),
        };
        // The server's answer mirrors the split: card 4000, then cash 6000 from 10000 tendered,
        // with 4000 change.
        pos.On[nameof(IPosClient.CheckoutAsync)] = _ => new SaleDto(Guid.NewGuid(), SaleType.Sale, "F-1", DateTime.UtcNow, "Caja 1", "ANA",
            Guid.NewGuid(), "CONSUMIDOR FINAL", "", 10000, 0, 10000, 0, 10000, 4000, null, "", null, false, [],
            [new SalePaymentDto(PayMethod.Card, 4000, 4000, 0, null, null, null), new SalePaymentDto(PayMethod.Cash, 6000, 10000, 4000, null, null, null)]);
        var till = Render<PosPage>();
        till.WaitForElement("#pos-total");

        till.Find(".pos-pay").Click();
        // F2 picks card, and its amount is typed in #pay-amount.
        till.InvokeAsync(() => till.Instance.OnPosKey("F2"));
        till.WaitForElement("#pay-amount").Input("4000");
        till.Find("#pay-amount").KeyDown("Enter");
        // F1 picks cash for the remaining 6000, and 10000 is entered as tendered.
        till.InvokeAsync(() => till.Instance.OnPosKey("F1"));
        till.WaitForElement("#pay-cash").Input("10000");
        till.Find("#pay-cash").KeyDown("Enter");

        // The change, 10000 − 6000 = 4000, is expected in the payment modal.
        till.WaitForAssertion(() => Assert.Contains(PosState.Money(4000), till.Find(".pos-modal").TextContent));
        var request = (CheckoutRequest)pos.Calls.Single(c => c.Name == nameof(IPosClient.CheckoutAsync)).Args[1]!;
        // The request must list the card part first, then cash for what was left.
        Assert.Equal([(PayMethod.Card, 4000m), (PayMethod.Cash, 6000m)], request.Payments.Select(p => (p.Method, p.Amount)));
    }

    /// <summary>
    /// A terminal whose charge never finishes, for testing what happens while a charge is still
    /// pending.
    /// </summary>
    private sealed class PendingTerminal : IPaymentTerminal
    {
        /// <summary>
        /// Counts how many charges were started.
        /// </summary>
        public int Charges;
        public bool IsIntegrated => true;
        public string Name => "Datáfono";
        /// <summary>
        /// The TaskCompletionSource is never completed, so the returned task stays pending for the
        /// rest of the test.
        /// </summary>
        public Task<CardChargeResult> ChargeAsync(decimal amount, string reference, CancellationToken ct = default)
        { Charges++; return new TaskCompletionSource<CardChargeResult>().Task; }
        /// <summary>
        /// The test has no void or batch close, so these members throw if reached.
        /// </summary>
        public Task<CardChargeResult> VoidAsync(string transactionId, decimal amount, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<DeviceResult> CloseBatchAsync(CancellationToken ct = default) => throw new NotSupportedException();
    }

    [Fact]
    public void Enter_again_on_the_card_amount_while_the_terminal_charges_starts_no_second_charge()
    {
        var terminal = new PendingTerminal();
        // Added after the fakes, so the till resolves this terminal.
        Services.AddSingleton<IPaymentTerminal>(terminal);
        SignIn("sales.create");
        _fakes.Of<IPosClient>().On[nameof(IPosClient.GetDraftAsync)] = _ => Draft(Line(1, 10000));
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new List<PaymentMethodDto>
        {
            new(Guid.NewGuid(), "Efectivo", PayMethod.Cash, false, 1, true, true),
            new(Guid.NewGuid(), "Tarjeta", PayMethod.Card, false, 2, true, true),
        };
        var till = Render<PosPage>();
        till.WaitForElement("#pos-total");

        till.Find(".pos-pay").Click();
        till.InvokeAsync(() => till.Instance.OnPosKey("F2"));
        till.WaitForElement("#pay-amount").Input("4000");
        till.Find("#pay-amount").KeyDown("Enter");
        // The second Enter arrives while the first charge is still pending.
        till.Find("#pay-amount").KeyDown("Enter");

        // Only the first Enter may have started a charge.
        Assert.Equal(1, terminal.Charges);
    }

    [Fact]
    public void A_payment_on_account_whose_receipt_does_not_print_shows_the_receipt_and_the_balance_left()
    {
        SignIn("sales.create");
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new List<PaymentMethodDto>
            { new(Guid.NewGuid(), "Efectivo", PayMethod.Cash, false, 1, true, true) };
        var commercial = _fakes.Of<ICommercialClient>();
        // Captured by the answers below. The account shows 50000 until a payment lowers it.
        var balance = 50000m;
        commercial.On[nameof(ICommercialClient.GetCustomerAccountAsync)] = a => new CustomerAccountDto((Guid)a[0]!, "LUIS", null, 0, balance, 0, 0, [], null, true);
        commercial.On[nameof(ICommercialClient.PayCustomerAccountAsync)] = _ =>
        {
            // The payment sets the balance to 50000 − 30000 = 20000, so a later account fetch
            // reports what is left.
            balance = 20000m;
            return new ReceiptDto(Guid.NewGuid(), "RC-1", DateTime.UtcNow, "", "", PayMethod.Cash, "Efectivo", 30000, 0, null, null, null);
        };
        var till = Render<PosPage>();
        till.WaitForElement("#pos-total");

        // Opens the on-account payments from the till's secondary bar.
        till.FindAll(".pos-secondary-bar button").Single(b => b.TextContent.StartsWith("Abonos")).Click();
        till.WaitForElement("#recv-amount").Input("30000");
        till.Find(".pos-modal .pos-primary").Click();

        till.WaitForAssertion(() => Assert.Contains("Recibo RC-1", till.Find(".pos-modal").TextContent));
        // The remaining 20000 is expected in the payment total area next to the receipt.
        Assert.Contains(PosState.Money(20000), till.Find(".pay-total").TextContent);
    }

    [Fact]
    public void A_card_payment_on_account_retried_after_the_server_failed_sends_the_first_approval_and_charges_the_card_once()
    {
        // A terminal built from the same fakes, which approves every charge with approval code A1.
        var terminal = _fakes.Of<IPaymentTerminal>();
        terminal.On["get_IsIntegrated"] = _ => true;
        terminal.On["get_Name"] = _ => "Datáfono";
        terminal.On[nameof(IPaymentTerminal.ChargeAsync)] = _ => new CardChargeResult(true, "A1", "VISA", "4242", "T1", "Aprobada");
        // The double cast turns the proxy, typed as Fake here, into the interface it implements at
        // run time.
        Services.AddSingleton((IPaymentTerminal)(object)terminal);
        SignIn("sales.create");
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new List<PaymentMethodDto>
            { new(Guid.NewGuid(), "Tarjeta", PayMethod.Card, false, 1, true, true) };
        var commercial = _fakes.Of<ICommercialClient>();
        commercial.On[nameof(ICommercialClient.GetCustomerAccountAsync)] = a => new CustomerAccountDto((Guid)a[0]!, "LUIS", null, 0, 50000, 0, 0, [], null, true);
        var till = Render<PosPage>();
        till.WaitForElement("#pos-total");

        till.FindAll(".pos-secondary-bar button").Single(b => b.TextContent.StartsWith("Abonos")).Click();
        till.WaitForElement("#recv-amount").Input("30000");
        // PayCustomerAccountAsync has no answer yet, so Fake fails it as unreachable if its result
        // is a class, or completes it with a default value otherwise.
        till.Find(".pos-modal .pos-primary").Click();
        // Waits until exactly one payment call has been recorded before changing the answer.
        till.WaitForAssertion(() => Assert.Single(commercial.Calls, c => c.Name == nameof(ICommercialClient.PayCustomerAccountAsync)));
        // From now on the server accepts and answers receipt RC-1.
        commercial.On[nameof(ICommercialClient.PayCustomerAccountAsync)] = _ =>
            new ReceiptDto(Guid.NewGuid(), "RC-1", DateTime.UtcNow, "", "", PayMethod.Card, "Tarjeta", 30000, 0, null, null, null);
        // The retry presses the same primary button in the still-open modal.
        till.Find(".pos-modal .pos-primary").Click();

        till.WaitForAssertion(() => Assert.Contains("Recibo RC-1", till.Find(".pos-modal").TextContent));
        // The card must have been charged only once across both attempts.
        Assert.Single(terminal.Calls, c => c.Name == nameof(IPaymentTerminal.ChargeAsync));
        // The retried payment must carry the approval code of the first charge.
        Assert.Equal("A1", ((ReceivePaymentRequest)commercial.Calls.Last(c => c.Name == nameof(ICommercialClient.PayCustomerAccountAsync)).Args[1]!).ApprovalCode);
    }

    [Fact]
    public void A_card_payment_on_account_whose_terminal_cannot_be_reached_shows_the_terminals_error_and_submits_nothing()
    {
        var terminal = _fakes.Of<IPaymentTerminal>();
        terminal.On["get_IsIntegrated"] = _ => true;
        terminal.On["get_Name"] = _ => "Datáfono";
        // ChargeAsync has no answer, so Fake fails the charge with an ApiException whose message
        // is the method name.
        Services.AddSingleton((IPaymentTerminal)(object)terminal);
        SignIn("sales.create");
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new List<PaymentMethodDto>
            { new(Guid.NewGuid(), "Tarjeta", PayMethod.Card, false, 1, true, true) };
        var commercial = _fakes.Of<ICommercialClient>();
        commercial.On[nameof(ICommercialClient.GetCustomerAccountAsync)] = a => new CustomerAccountDto((Guid)a[0]!, "LUIS", null, 0, 50000, 0, 0, [], null, true);
        // Error dialogs show in this provider, so the terminal's message is looked for in its
        // markup.
        var dialogs = Render<MudDialogProvider>();
        var till = Render<PosPage>();
        till.WaitForElement("#pos-total");

        till.FindAll(".pos-secondary-bar button").Single(b => b.TextContent.StartsWith("Abonos")).Click();
        till.WaitForElement("#recv-amount").Input("30000");
        till.Find(".pos-modal .pos-primary").Click();

        // The error is expected as the terminal's name followed by the failure message.
        dialogs.WaitForAssertion(() => Assert.Contains("Datáfono: " + nameof(IPaymentTerminal.ChargeAsync), dialogs.Markup));
        // A failed charge must not reach the server.
        Assert.DoesNotContain(commercial.Calls, c => c.Name == nameof(ICommercialClient.PayCustomerAccountAsync));
    }

    [Fact]
    public void A_second_payment_on_account_goes_with_a_new_operation_key()
    {
        SignIn("sales.create");
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new List<PaymentMethodDto>
            { new(Guid.NewGuid(), "Efectivo", PayMethod.Cash, false, 1, true, true) };
        var commercial = _fakes.Of<ICommercialClient>();
        var balance = 50000m;
        commercial.On[nameof(ICommercialClient.GetCustomerAccountAsync)] = a => new CustomerAccountDto((Guid)a[0]!, "LUIS", null, 0, balance, 0, 0, [], null, true);
        // Each payment lowers the captured balance by its amount: 50000, then 40000, then 35000.
        commercial.On[nameof(ICommercialClient.PayCustomerAccountAsync)] = a =>
        {
            balance -= ((ReceivePaymentRequest)a[1]!).Amount;
            return new ReceiptDto(Guid.NewGuid(), "RC-1", DateTime.UtcNow, "", "", PayMethod.Cash, "Efectivo", 10000, 0, null, null, null);
        };
        var till = Render<PosPage>();
        till.WaitForElement("#pos-total");

        till.FindAll(".pos-secondary-bar button").Single(b => b.TextContent.StartsWith("Abonos")).Click();
        // Two payments in one open panel: 10000, then 5000.
        foreach (var amount in new[] { "10000", "5000" })
        {
            till.WaitForElement("#recv-amount").Input(amount);
            till.Find(".pos-modal .pos-primary").Click();
        }

        var keys = commercial.Calls.Where(c => c.Name == nameof(ICommercialClient.PayCustomerAccountAsync))
            .Select(c => ((ReceivePaymentRequest)c.Args[1]!).OperationKey).ToList();
        // Each payment must carry its own operation key.
        Assert.NotEqual(keys[0], keys[1]);
    }

    [Fact]
    public void A_second_deposit_on_the_same_layaway_goes_with_a_new_operation_key()
    {
        SignIn("sales.create");
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new List<PaymentMethodDto>
            { new(Guid.NewGuid(), "Efectivo", PayMethod.Cash, false, 1, true, true) };
        // An open layaway of 100000 with 20000 paid and 80000 still owed.
        var layaway = new LayawayDto(Guid.NewGuid(), "AP-1", DateTime.UtcNow, Guid.NewGuid(), "LUIS", null, null, LayawayState.Open,
            100000, 20000, 80000, null, [], []);
        var commercial = _fakes.Of<ICommercialClient>();
        commercial.On[nameof(ICommercialClient.GetLayawaysAsync)] = _ => new List<LayawayDto> { layaway };
        commercial.On[nameof(ICommercialClient.GetLayawayCountsAsync)] = _ => new LayawayCountsDto(1, 0, 0, 0);
        // Each deposit updates the captured layaway, adding to Paid and taking from Balance, and
        // returns the new record. After 3000 it stands at 23000 paid and 77000 owed.
        commercial.On[nameof(ICommercialClient.PayLayawayAsync)] = a => layaway = layaway with
            { Paid = layaway.Paid + ((ReceivePaymentRequest)a[1]!).Amount, Balance = layaway.Balance - ((ReceivePaymentRequest)a[1]!).Amount };
        var till = Render<PosPage>();
        till.WaitForElement("#pos-total");

        till.FindAll(".pos-secondary-bar button").Single(b => b.TextContent.StartsWith("Apartados")).Click();
        till.WaitForElement(".doc-row").Click();
        // Two deposits on the same layaway: 3000, then 4000.
        foreach (var amount in new[] { "3000", "4000" })
        {
            till.WaitForElement("#recv-amount").Input(amount);
            till.Find(".pos-modal .pos-primary").Click();
        }

        var keys = commercial.Calls.Where(c => c.Name == nameof(ICommercialClient.PayLayawayAsync))
            .Select(c => ((ReceivePaymentRequest)c.Args[1]!).OperationKey).ToList();
        // The deposits must not share an operation key.
        Assert.NotEqual(keys[0], keys[1]);
    }

    [Fact]
    public void The_customer_panel_opened_plainly_lists_the_customers_found()
    {
        SignIn("sales.create");
        // A single page of customers with a total count of 1.
        _fakes.Of<ICustomerClient>().On[nameof(ICustomerClient.GetCustomersAsync)] = _ => new PagedResult<CustomerDto>(
            [new(Guid.NewGuid(), CustomerDocType.CedulaCiudadania, "1020", "LUIS PEREZ", null, null, null, false, false, null, true)], 1);
        var panel = Render<CustomerPanel>();

        panel.WaitForAssertion(() => Assert.Contains("LUIS PEREZ", panel.Markup));
    }

    /// <summary>
    /// Switches the process-wide country format, so it restores the fallback in finally even when
    /// an assertion fails.
    /// </summary>
    [Fact]
    public void The_payment_keypad_in_a_country_with_decimals_gives_the_amount_pressed()
    {
        SignIn("sales.create");
        // A country whose legal currency uses 2 decimals.
        CountryFormat.Use(CountryFormat.Fallback with { Code = "VE", Culture = "es-VE", LegalCurrency = new("VES", "Bolívar", "Bs", 2) });
        try
        {
            var pos = _fakes.Of<IPosClient>();
            pos.On[nameof(IPosClient.GetDraftAsync)] = _ => Draft(Line(1, 100));
            _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new List<PaymentMethodDto>
                { new(Guid.NewGuid(), "Efectivo", PayMethod.Cash, false, 1, true, true) };
            var till = Render<PosPage>();
            till.WaitForElement("#pos-total");

            till.Find(".pos-pay").Click();
            till.InvokeAsync(() => till.Instance.OnPosKey("F1"));
            // The keypad presses 2, 0, 0, 0 and then backspace. Removing the last digit of 2000
            // leaves 200.
            foreach (var key in new[] { "2", "0", "0", "0", "⌫" })
                till.WaitForElement(".pos-numpad").QuerySelectorAll("button").Single(b => b.TextContent == key).Click();
            till.Find("#pay-cash").KeyDown("Enter");

            var request = (CheckoutRequest)pos.Calls.Single(c => c.Name == nameof(IPosClient.CheckoutAsync)).Args[1]!;
            // The tendered amount must be exactly 200.
            Assert.Equal(200m, request.Payments.Single().Tendered);
        }
        finally { CountryFormat.Use(CountryFormat.Fallback); }
    }

    /// <summary>
    /// Closing needs the cash.close permission as well as sales.
    /// </summary>
    [Fact]
    public void The_close_sends_the_counted_notes_and_coins_with_their_sum_as_the_cash()
    {
        SignIn("sales.create", "cash.close");
        var pos = _fakes.Of<IPosClient>();
        var till = Render<PosPage>();
        till.WaitForElement("#pos-search");

        // The cash panel opens from the secondary button whose text starts with "Caja ".
        till.FindAll("button.pos-secondary").Single(b => b.TextContent.StartsWith("Caja ")).Click();
        till.WaitForElement("#pos-counted");
        // The count rows are labelled with the formatted value of each note or coin, so the labels
        // are built with PosState.Money.
        Input(till, PosState.Money(50000), "2");
        Input(till, PosState.Money(500), "3");
        till.FindAll("button").Single(b => b.TextContent == "Cerrar turno").Click();

        var close = (CloseSessionRequest)pos.Calls.Single(c => c.Name == nameof(IPosClient.CloseSessionAsync)).Args[1]!;
        // Only the denominations that were filled are expected, each with its value and count.
        Assert.Equal([(50000m, 2), (500m, 3)], close.Denominations!.Select(d => (d.Value, d.Quantity)));
        // 2 × 50000 + 3 × 500 = 101500, sent as the counted cash.
        Assert.Equal(101500m, close.CountedCash);
    }

    [Fact]
    public void A_coupon_typed_at_the_till_lowers_the_total_by_its_discount()
    {
        SignIn("sales.create");
        var pos = _fakes.Of<IPosClient>();
        pos.On[nameof(IPosClient.GetDraftAsync)] = _ => Draft(Line(1, 10000));
        // The coupon answer lowers the 10000 total by 1000, to 9000.
        pos.On[nameof(IPosClient.SetCouponAsync)] = _ => Draft(Line(1, 10000)) with { CouponCode = "BIENVENIDO10", CouponDiscount = 1000, Discount = 1000, Total = 9000 };
        var till = Render<PosPage>();
        till.WaitForElement("#pos-search");

        till.FindAll("button.pos-secondary").Single(b => b.TextContent.StartsWith("Cupón")).Click();
        // Typed in lower case. The assertion below expects the text to be sent exactly as typed.
        till.WaitForElement("#pos-coupon").Input("bienvenido10");
        till.Find("#pos-coupon").KeyDown("Enter");

        till.WaitForAssertion(() => Assert.Equal(PosState.Money(9000), till.Find("#pos-total").TextContent));
        // SetCouponAsync receives the code as its second argument.
        Assert.Equal("bienvenido10", pos.Calls.Single(c => c.Name == nameof(IPosClient.SetCouponAsync)).Args[1]);
    }

    [Fact]
    public void A_sale_left_pending_by_the_fiscal_printer_is_listed_in_the_cash_panel_and_printed_again()
    {
        SignIn("sales.create");
        var pos = _fakes.Of<IPosClient>();
        // The default context answer is kept and wrapped, so the register keeps its id but is
        // marked as printing through a fiscal printer.
        var context = pos.On[nameof(IPosClient.GetContextAsync)];
        pos.On[nameof(IPosClient.GetContextAsync)] = a => (PosContextDto)context(a)! with { Registers = [Register with { FiscalChannel = FiscalChannelKind.FiscalPrinter }] };
        var pending = new FiscalDevicePendingDto(Guid.NewGuid(), "F-7", FiscalDocumentKind.Invoice, DateTime.UtcNow, 11600, 1, "Sin respuesta");
        var fiscal = _fakes.Of<IFiscalDeviceClient>();
        // The pending list empties once any ConfirmAsync has been recorded, so the panel is
        // expected to drop the sale after a confirmed reprint.
        fiscal.On[nameof(IFiscalDeviceClient.GetPendingAsync)] = _ =>
            fiscal.Calls.Any(c => c.Name == nameof(IFiscalDeviceClient.ConfirmAsync)) ? new List<FiscalDevicePendingDto>() : new List<FiscalDevicePendingDto> { pending };
        // The fiscal document for the pending sale has the same 11600 total.
        fiscal.On[nameof(IFiscalDeviceClient.GetDocumentAsync)] = _ => new FiscalDocumentDto(pending.SaleId, FiscalDocumentKind.Invoice, null, null, null, [], [], 11600);
        _fakes.Of<IPeripheralSettingsStore>().On["get_Current"] = _ => new PeripheralSettings();
        _fakes.Of<IFiscalPrinter>().On["get_IsConfigured"] = _ => true;
        // The printer reports success with a document number, which must be passed on in the
        // confirmation.
        _fakes.Of<IFiscalPrinter>().On[nameof(IFiscalPrinter.PrintAsync)] = _ => new FiscalPrintResult(true, "", "00000042");
        var till = Render<PosPage>();
        till.WaitForElement("#pos-search");

        till.FindAll("button.pos-secondary").Single(b => b.TextContent.StartsWith("Caja ")).Click();
        // The panel is expected to list the pending sale by its number when it opens.
        till.WaitForAssertion(() => Assert.Contains("F-7", till.Find(".pos-modal").TextContent));
        till.FindAll("button").Single(b => b.TextContent == "Imprimir pendientes").Click();

        till.WaitForAssertion(() => Assert.DoesNotContain("F-7", till.Find(".pos-modal").TextContent));
        var confirm = fiscal.Calls.Single(c => c.Name == nameof(IFiscalDeviceClient.ConfirmAsync)).Args;
        // ConfirmAsync takes the sale id, then a request holding the printer's number.
        Assert.Equal((pending.SaleId, "00000042"), ((Guid)confirm[0]!, ((ConfirmFiscalDeviceRequest)confirm[1]!).Number));
    }

    [Fact]
    public void A_cash_out_of_a_concept_that_asks_for_a_third_party_is_registered_in_his_name()
    {
        SignIn("sales.create", "cash.movements");
        // An outgoing concept that asks for a third-party name.
        var concept = new CashConceptDto(Guid.NewGuid(), "Pago a proveedor", CashFlow.Out, "220505", "Proveedores", true, true, 1);
        var pos = _fakes.Of<IPosClient>();
        pos.On[nameof(IPosClient.GetCashMovementsAsync)] = _ => new CashMovementsDto(100000, 0, 0, []);
        pos.On[nameof(IPosClient.GetCashConceptsAsync)] = _ => new List<CashConceptDto> { concept };
        var till = Render<PosPage>();
        till.WaitForElement("#pos-search");

        till.FindAll("button.pos-secondary").Single(b => b.TextContent.StartsWith("Caja ")).Click();
        till.WaitForElement("#pos-cash-amount");
        // The first select picks the direction of the movement, the second the concept, chosen by
        // its id.
        till.FindAll("select")[0].Change(CashFlow.Out.ToString());
        till.FindAll("select")[1].Change(concept.Id.ToString());
        // Found by placeholder text, since this input has no id.
        till.Find("input[placeholder='A nombre de']").Input("DISTRIBUIDORA NORTE");
        till.Find("#pos-cash-amount").Input("20000");
        till.FindAll("button").Single(b => b.TextContent == "Registrar").Click();

        var sent = (CashMovementRequest)pos.Calls.Single(c => c.Name == nameof(IPosClient.AddCashMovementAsync)).Args[1]!;
        // The movement request is AddCashMovementAsync's second argument and carries the concept,
        // the third-party name and the amount.
        Assert.Equal((concept.Id, "DISTRIBUIDORA NORTE", 20000m), (sent.ConceptId, sent.ThirdPartyName, sent.Amount));
    }

    [Fact]
    public void The_close_of_a_register_with_a_fiscal_printer_sends_the_z_number_the_printer_gave()
    {
        SignIn("sales.create", "cash.close");
        var pos = _fakes.Of<IPosClient>();
        var context = pos.On[nameof(IPosClient.GetContextAsync)];
        pos.On[nameof(IPosClient.GetContextAsync)] = a => (PosContextDto)context(a)! with { Registers = [Register with { FiscalChannel = FiscalChannelKind.FiscalPrinter }] };
        // The Z report answer carries a message, no document number, the machine serial and Z
        // number 57.
        _fakes.Of<IFiscalPrinter>().On[nameof(IFiscalPrinter.ReportZAsync)] = _ => new FiscalPrintResult(true, "Reporte Z impreso.", null, "Z1A0001234", 57);
        var till = Render<PosPage>();
        till.WaitForElement("#pos-search");

        till.FindAll("button.pos-secondary").Single(b => b.TextContent.StartsWith("Caja ")).Click();
        till.WaitForElement("#pos-counted");
        till.FindAll("button").Single(b => b.TextContent == "Cerrar turno").Click();

        var close = (CloseSessionRequest)pos.Calls.Single(c => c.Name == nameof(IPosClient.CloseSessionAsync)).Args[1]!;
        // The close request must carry the printer's Z number and serial.
        Assert.Equal((57, "Z1A0001234"), (close.FiscalZNumber, close.FiscalMachineSerial));
    }

    [Fact]
    public void A_close_refused_after_its_z_and_tried_again_from_the_panel_reopened_sends_the_z_the_printer_gave_once()
    {
        SignIn("sales.create", "cash.close");
        var pos = _fakes.Of<IPosClient>();
        // Same wrapping as the fiscal reprint test: the default context with the register switched
        // to a fiscal printer.
        var context = pos.On[nameof(IPosClient.GetContextAsync)];
        pos.On[nameof(IPosClient.GetContextAsync)] = a => (PosContextDto)context(a)! with { Registers = [Register with { FiscalChannel = FiscalChannelKind.FiscalPrinter }] };
        // The count includes this call, so the first close is refused with a 409 and the second is
        // answered null.
        pos.On[nameof(IPosClient.CloseSessionAsync)] = _ => pos.Calls.Count(c => c.Name == nameof(IPosClient.CloseSessionAsync)) == 1
            ? throw new ApiException(409, "cash.open_draft", "Hay una venta en curso.") : null;
        var printer = _fakes.Of<IFiscalPrinter>();
        // Z numbers are 6 plus the number of Z reports requested so far, so the first is 7 and a
        // second report would give 8.
        printer.On[nameof(IFiscalPrinter.ReportZAsync)] = _ => new FiscalPrintResult(true, "Reporte Z impreso.", null, "Z1A0001234", 6 + printer.Calls.Count(c => c.Name == nameof(IFiscalPrinter.ReportZAsync)));
        var till = Render<PosPage>();
        till.WaitForElement("#pos-search");

        // Each pass opens the cash panel, closes the shift and then shuts the panel with its head
        // icon button.
        for (var i = 0; i < 2; i++)
        {
            till.FindAll("button.pos-secondary").Single(b => b.TextContent.StartsWith("Caja ")).Click();
            till.WaitForElement("#pos-counted");
            till.FindAll("button").Single(b => b.TextContent == "Cerrar turno").Click();
            till.Find(".pos-modal-head .pos-icon-btn").Click();
        }

        // One Z report only, even though the close was tried twice.
        Assert.Single(printer.Calls, c => c.Name == nameof(IFiscalPrinter.ReportZAsync));
        var closes = pos.Calls.Where(c => c.Name == nameof(IPosClient.CloseSessionAsync)).Select(c => ((CloseSessionRequest)c.Args[1]!).FiscalZNumber);
        // Both close requests carry 7. A second report would have made the second one 8.
        Assert.Equal([7, 7], closes);
    }

    /// <summary>
    /// Finds the count field whose label span text equals label exactly, then types into its input.
    /// </summary>
    private static void Input(IRenderedComponent<PosPage> till, string label, string value) =>
        till.FindAll("label.pos-field").Single(l => l.QuerySelector("span")!.TextContent == label).QuerySelector("input")!.Input(value);

    [Fact]
    public void A_saved_purchase_order_is_marked_sent_from_its_sheet()
    {
        SignIn("purchases.orders");
        var order = new PurchaseOrderDto(Guid.NewGuid(), "OC-1", Guid.NewGuid(), "DISTRIBUIDORA NORTE", null, Guid.NewGuid(), "BODEGA",
            DateTime.UtcNow, null, null, PurchaseOrderState.Draft, 0, "ANA", []);
        var inventory = _fakes.Of<IInventoryAdvancedClient>();
        inventory.On[nameof(IInventoryAdvancedClient.GetPurchaseOrderAsync)] = _ => order;
        inventory.On[nameof(IInventoryAdvancedClient.SetPurchaseOrderStatusAsync)] = _ => order with { Status = PurchaseOrderState.Sent };
        // MudBlazor's popovers render through this provider, and the sheet's menus and pickers
        // need it present.
        Render<MudPopoverProvider>();
        // The sheet is rendered for the draft order's id.
        var sheet = Render<PurchaseOrderSheet>(p => p.Add(x => x.Id, order.Id));

        sheet.WaitForAssertion(() => Assert.Contains("Marcar enviada", sheet.Markup));
        sheet.FindAll("button").Single(b => b.TextContent.Trim() == "Marcar enviada").Click();

        var call = inventory.Calls.Single(c => c.Name == nameof(IInventoryAdvancedClient.SetPurchaseOrderStatusAsync)).Args;
        // The new status goes as the second argument, right after the order id.
        Assert.Equal((order.Id, PurchaseOrderState.Sent), ((Guid)call[0]!, (PurchaseOrderState)call[1]!));
    }

    [Fact]
    public async Task The_product_picker_adds_on_enter_the_product_the_arrow_highlights()
    {
        var aceite = new PosProductDto(Guid.NewGuid(), "ACE01", "ACEITE", 12000, "UND", SellBy.Unit, 0, true, "");
        var arroz = new PosProductDto(Guid.NewGuid(), "ARR01", "ARROZ", 3500, "UND", SellBy.Unit, 0, true, "");
        _fakes.Of<ICatalogClient>().On[nameof(ICatalogClient.SearchPosProductsAsync)] = _ => new List<PosProductDto> { aceite, arroz };
        PosProductDto? added = null;
        // Clears after selecting and stores the product chosen in added.
        var picker = Render<ProductPicker>(p => p.Add(x => x.ClearAfterSelect, true).Add(x => x.OnSelected, (PosProductDto x) => added = x));

        picker.Find("input").Input("A");
        // Once results load, the first item is the active descendant, ending in _item0.
        picker.WaitForAssertion(() => Assert.EndsWith("_item0", picker.Find("input").GetAttribute("aria-activedescendant")));
        // ArrowDown moves the highlight to the second result.
        await picker.InvokeAsync(() => picker.Find("input").KeyDown("ArrowDown"));
        // As the scanner hook does: the Enter goes to .NET with the index that ends the input's aria-activedescendant.
        var highlighted = int.Parse(picker.Find("input").GetAttribute("aria-activedescendant")!.Split("_item")[^1]);
        // The parsed index is 1, so the scan hook's Enter is expected to add ARROZ, not the first
        // result.
        await picker.InvokeAsync(() => picker.Instance.OnScanEnter("A", highlighted));

        Assert.Equal(arroz, added);
    }

    [Fact]
    public void A_product_picked_into_the_purchase_entry_with_its_lot_reaches_the_purchase_request()
    {
        SignIn("purchases.receive");
        var product = new PosProductDto(Guid.NewGuid(), "LOT01", "LECHE", 4000, "UND", SellBy.Unit, 0, true, "", TracksLots: true);
        var supplier = new SupplierDto(Guid.NewGuid(), "DISTRIBUIDORA NORTE", "800", null, null, null, null, true);
        _fakes.Of<ICatalogClient>().On[nameof(ICatalogClient.SearchPosProductsAsync)] = _ => new List<PosProductDto> { product };
        var inventory = _fakes.Of<IInventoryAdvancedClient>();
        inventory.On[nameof(IInventoryAdvancedClient.GetSuppliersAsync)] = _ => new List<SupplierDto> { supplier };
        // The product info answer gives 3200 among its cost values and no list prices.
        inventory.On[nameof(IInventoryAdvancedClient.GetPurchaseProductInfoAsync)] = _ => new PurchaseProductInfoDto(product.Id, 19, Guid.Empty, 0, 3000, 3200, []);
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetMyWarehousesAsync)] = _ => new List<WarehouseDto> { new(Guid.NewGuid(), "BODEGA", Guid.Empty, "", true, true) };
        // The supplier and product suggestions open in popovers, so they are searched in this
        // provider's markup.
        var popovers = Render<MudPopoverProvider>();
        var page = Render<PurchaseSheet>();

        // The first input on the sheet is the supplier search.
        page.Find("input").Input("DIST");
        popovers.WaitForElement(".mud-list-item").Click();
        page.FindComponent<ProductPicker>().Find("input").Input("LECHE");
        popovers.WaitForAssertion(() => popovers.FindAll(".mud-list-item").Single(i => i.TextContent.Contains("LOT01")).Click());
        // The lot field shows once a lot-tracked product is on the sheet. Its input is bound on
        // change.
        page.WaitForAssertion(() => page.FindAll(".mud-input-control").Single(c => c.TextContent.Trim() == "Lote").QuerySelector("input")!.Change("L-2612"));
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Registrar").Click();

        var request = (FullPurchaseRequest)inventory.Calls.Single(c => c.Name == nameof(IInventoryAdvancedClient.RegisterFullPurchaseAsync)).Args[0]!;
        // One line: quantity 1 by default, unit cost 3200 from the product info, and the lot
        // typed.
        Assert.Equal((product.Id, 1m, 3200m, "L-2612"), request.Lines.Select(l => (l.ProductId, l.Quantity, l.UnitCost, l.LotNumber)).Single());
    }

    /// <summary>The purchase entry with its supplier chosen and the product picked, its product info answering <paramref name="info"/>.</summary>
    private (IRenderedComponent<PurchaseSheet> Page, Fake Inventory) PurchaseWith(PosProductDto product, PurchaseProductInfoDto info)
    {
        // Registering purchases needs only this permission.
        SignIn("purchases.receive");
        var supplier = new SupplierDto(Guid.NewGuid(), "DISTRIBUIDORA NORTE", "800", null, null, null, null, true);
        _fakes.Of<ICatalogClient>().On[nameof(ICatalogClient.SearchPosProductsAsync)] = _ => new List<PosProductDto> { product };
        var inventory = _fakes.Of<IInventoryAdvancedClient>();
        inventory.On[nameof(IInventoryAdvancedClient.GetSuppliersAsync)] = _ => new List<SupplierDto> { supplier };
        inventory.On[nameof(IInventoryAdvancedClient.GetPurchaseProductInfoAsync)] = _ => info;
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetMyWarehousesAsync)] = _ => new List<WarehouseDto> { new(Guid.NewGuid(), "BODEGA", Guid.Empty, "", true, true) };
        // The popover provider must exist before the sheet is rendered so the pickers have
        // somewhere to open.
        var popovers = Render<MudPopoverProvider>();
        var page = Render<PurchaseSheet>();
        page.Find("input").Input("DIST");
        popovers.WaitForElement(".mud-list-item").Click();
        page.FindComponent<ProductPicker>().Find("input").Input(product.Name);
        popovers.WaitForAssertion(() => popovers.FindAll(".mud-list-item").Single(i => i.TextContent.Contains(product.Code)).Click());
        // The helper returns only once the product's line shows its new-price inputs.
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll("input[aria-label='Precio nuevo']")));
        return (page, inventory);
    }

    /// <summary>
    /// The null-conditional skips input controls that have no label.
    /// </summary>
    private static AngleSharp.Dom.IElement Field(IRenderedComponent<PurchaseSheet> page, string label) =>
        page.FindAll(".mud-input-control").Single(c => c.QuerySelector("label")?.TextContent.Trim() == label).QuerySelector("input")!;

    [Fact]
    public void A_purchase_with_freight_a_line_discount_and_a_new_list_price_sends_them_in_the_purchase_request()
    {
        var product = new PosProductDto(Guid.NewGuid(), "AG01", "AGUARDIENTE", 60000, "UND", SellBy.Unit, 0, true, "");
        var list = Guid.NewGuid();
        var (page, inventory) = PurchaseWith(product, new PurchaseProductInfoDto(product.Id, 19, Guid.Empty, 0, 30000, 30000,
            [new(null, "PRECIO BASE", 60000), new(list, "MAYORISTA", 55000)]));

        // A 5 percent line discount, set through the field labelled "Desc. %".
        Field(page, "Desc. %").Change("5");
        // Adds a charge row, whose amount field is labelled "Valor".
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Recargo (flete, seguro)").Click();
        Field(page, "Valor").Change("20000");
        // Index 1 is the second price row, MAYORISTA in the info given, and its new price is
        // 56000.
        page.FindAll("input[aria-label='Precio nuevo']")[1].Change("56000");
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Registrar").Click();

        var request = (FullPurchaseRequest)inventory.Calls.Single(c => c.Name == nameof(IInventoryAdvancedClient.RegisterFullPurchaseAsync)).Args[0]!;
        // The charge is expected as FLETE for 20000, added to cost.
        Assert.Equal(("FLETE", 20000m, true), request.Charges!.Select(c => (c.Description, c.Amount, c.AddToCost)).Single());
        Assert.Equal(5m, request.Lines.Single().DiscountPercent);
        // Only the changed list price goes in the line's price updates.
        Assert.Equal(new PriceUpdateInput(list, 56000), request.Lines.Single().Prices!.Single());
    }

    [Fact]
    public void A_registered_purchase_is_corrected_from_its_source_with_the_quantity_and_cost_typed_and_its_reason()
    {
        SignIn("purchases.receive", "purchases.returns");
        var product = Guid.NewGuid();
        var source = new PurchaseCorrectionSourceDto(Guid.NewGuid(), "EC-1", new FullPurchaseRequest(Guid.NewGuid(), "DISTRIBUIDORA ABC", "800", "FAC-100", null,
                Guid.NewGuid(), null, [new FullPurchaseLineInput(product, 10, 2100, TaxPercent: 0)], OnCredit: true),
            [new PurchaseSourceLineDto(product, "EJ-001", "ARROZ 500 G", "UND", false, false)], null, false);
        var corrections = _fakes.Of<IPurchaseCorrectionClient>();
        corrections.On[nameof(IPurchaseCorrectionClient.GetPurchaseCorrectionSourceAsync)] = _ => source;
        // The correction mode is chosen by the query string, which is in place before the sheet
        // renders.
        Services.GetRequiredService<NavigationManager>().NavigateTo($"compras/entradas/nueva?corregir={source.PurchaseId}");
        var dialogs = Render<MudDialogProvider>();
        var page = Render<PurchaseSheet>();

        // The quantity field is labelled with the product's unit, UND. The change is retried until
        // the source has loaded.
        page.WaitForAssertion(() => Field(page, "UND").Change("12"));
        Field(page, "Costo").Change("2000");
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Corregir").Click();
        // The reason dialog opens only after the first "Corregir". Its second "Corregir" button
        // submits.
        dialogs.WaitForElement("textarea").Input("FACTURÓ 12 A 2.000");
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Corregir").Click();

        // CorrectPurchaseAsync takes the purchase id and then the request. The test expects the
        // reason and one line with the new quantity and cost.
        dialogs.WaitForAssertion(() =>
        {
            var call = corrections.Calls.Single(c => c.Name == nameof(IPurchaseCorrectionClient.CorrectPurchaseAsync)).Args;
            var request = (CorrectPurchaseRequest)call[1]!;
            Assert.Equal((source.PurchaseId, "FACTURÓ 12 A 2.000", (product, 12m, 2000m)),
                ((Guid)call[0]!, request.Reason, request.Purchase.Lines.Select(l => (l.ProductId, l.Quantity, l.UnitCost)).Single()));
        });
    }

    [Fact]
    public void The_purchase_entry_totals_its_lines_as_PurchaseMath_computes_them()
    {
        var product = new PosProductDto(Guid.NewGuid(), "AG01", "AGUARDIENTE", 60000, "UND", SellBy.Unit, 0, true, "");
        var (page, _) = PurchaseWith(product, new PurchaseProductInfoDto(product.Id, 19, Guid.Empty, 0, 30000, 30000, [new(null, "PRECIO BASE", 60000)],
            AdditionalTaxes: new AdditionalTaxesDto(true, 500, false, 0, false, 0)));

        Field(page, "UND").Change("3");
        Field(page, "Desc. %").Change("10");

        // The expected total comes from PurchaseMath with the same inputs: 3 units at 30000, 10
        // percent discount, 19 percent VAT and 500 of additional tax, no charges, and VAT not
        // counted as cost.
        var total = PurchaseMath.Compute([new PurchaseMathLine(3, 30000, 10, 19, 500)], 0, [], [], vatAsCost: false).Total;
        // The side summary row that starts with "Total" must end with that amount, formatted by
        // PosState.Money.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".nx-purchase-side .d-flex"),
            r => r.TextContent.StartsWith("Total") && r.TextContent.EndsWith(PosState.Money(total))));
    }

    [Fact]
    public async Task A_printer_set_on_the_devices_screen_is_the_one_the_till_prints_the_sale_with()
    {
        // A fresh temporary directory, so the printer settings saved here are not shared with any
        // other run.
        Services.AddLanverexHardware(Directory.CreateTempSubdirectory().FullName);
        // Port 0 lets the operating system choose a free port on the loopback address.
        using var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        SignIn("settings.manage", "sales.create");
        var page = Render<DevicesPage>();

        // The connection select is set through its ValueChanged callback on the renderer's
        // dispatcher, since a select's dropdown has no plain input to change.
        await page.InvokeAsync(() => page.FindComponent<MudSelect<PrinterConnection>>().Instance.ValueChanged.InvokeAsync(PrinterConnection.Network));
        page.FindComponent<MudTextField<string>>().Find("input").Change("127.0.0.1");
        // The port comes from the listener's actual endpoint.
        page.FindComponent<MudNumericField<int>>().Find("input").Change(((IPEndPoint)printer.LocalEndpoint).Port.ToString());
        await page.FindAll("button").Single(b => b.TextContent.Trim() == "Guardar").ClickAsync(new());
        _fakes.Of<IPosClient>().On[nameof(IPosClient.GetSalePrintAsync)] = _ => new PrintDocumentDto("F-1", [new PrintLine(PrintLineKind.Text, "FACTURA F-1")]);
        // Accepting starts before printing, and the wait below is limited to 10 seconds, so a
        // print that never connects fails instead of hanging.
        var received = printer.AcceptTcpClientAsync();
        await Services.GetRequiredService<PosState>().PrintSaleAsync(new SaleDto(Guid.NewGuid(), SaleType.Sale, "F-1", DateTime.UtcNow, "Caja 1", "ANA",
            Guid.NewGuid(), "CONSUMIDOR FINAL", "", 10000, 0, 10000, 0, 10000, 0, null, "", null, false, [], []), firstTime: true);

        using var bytes = new MemoryStream();
        // CopyToAsync reads until the printer side closes its connection.
        await (await received.WaitAsync(TimeSpan.FromSeconds(10))).GetStream().CopyToAsync(bytes);
        // Latin-1 maps each byte to one character, so the ASCII text of the sale is found whatever
        // control bytes surround it.
        Assert.Contains("FACTURA F-1", System.Text.Encoding.Latin1.GetString(bytes.ToArray()));
    }

    [Fact]
    public void The_receivables_cross_the_advance_of_the_customer_picked_for_the_amount_typed()
    {
        SignIn("sales.credit");
        var customerId = Guid.NewGuid();
        // Two customers owe money. Only the second one has an advance.
        _fakes.Of<ICommercialClient>().On[nameof(ICommercialClient.GetReceivablesAsync)] = _ => new List<ReceivableRowDto>
            { new(Guid.NewGuid(), "LUIS", null, null, 80000, 80000, 0, 0, 0, null), new(customerId, "ANA", null, null, 120000, 120000, 0, 0, 0, null) };
        var advances = _fakes.Of<IAdvanceClient>();
        // A balance of 300000 in advance for that customer.
        advances.On[nameof(IAdvanceClient.GetAdvanceBalancesAsync)] = _ => new List<AdvanceBalanceDto>
            { new(AdvancePartyKind.Customer, customerId, "ANA", null, 300000, 0, 300000, DateTime.UtcNow) };
        advances.On[nameof(IAdvanceClient.ApplyAdvanceAsync)] = _ => new AdvanceBalanceDto(AdvancePartyKind.Customer, customerId, "ANA", null, 300000, 50000, 250000, DateTime.UtcNow);
        var dialogs = Render<MudDialogProvider>();
        var page = Render<ReceivablesPage>();

        // Single means only the row with an advance offers to cross it.
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Cruzar anticipo").Click());
        dialogs.WaitForElement("input").Input("50000");
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Cruzar").Click();

        var applied = advances.Calls.Single(c => c.Name == nameof(IAdvanceClient.ApplyAdvanceAsync)).Args;
        // ApplyAdvanceAsync takes the party kind, the party id and the request with the amount
        // typed.
        Assert.Equal((AdvancePartyKind.Customer, customerId, 50000m), ((AdvancePartyKind)applied[0]!, (Guid)applied[1]!, ((ApplyAdvanceRequest)applied[2]!).Amount));
    }

    [Fact]
    public async Task The_receivables_receive_the_advance_of_the_customer_picked_with_the_payment_dialogs_request()
    {
        SignIn("sales.credit");
        var customer = new CustomerDto(Guid.NewGuid(), CustomerDocType.CedulaCiudadania, "80123", "ANA", null, null, null, false, false, null, true);
        var register = new RegisterAdminDto(Guid.NewGuid(), "C1", "CAJA 1", Guid.NewGuid(), "PRINCIPAL", true, true);
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetRegistersAsync)] = _ => new List<RegisterAdminDto> { register };
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new List<PaymentMethodDto>
            { new(Guid.NewGuid(), "Efectivo", PayMethod.Cash, false, 1, true, true) };
        var advances = _fakes.Of<IAdvanceClient>();
        advances.On[nameof(IAdvanceClient.ReceiveCustomerAdvanceAsync)] = _ => new AdvanceDto(Guid.NewGuid(), "AN-1", AdvancePartyKind.Customer, customer.Id,
            "ANA", "80123", DateTime.UtcNow, 50000, 0, 50000, PayMethod.Cash, "Efectivo", null, null, "ANA", []);
        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        var page = Render<ReceivablesPage>();

        // The customer is chosen through the autocomplete's ValueChanged, avoiding the search
        // popover.
        var picker = page.FindComponent<MudAutocomplete<CustomerDto>>();
        await page.InvokeAsync(() => picker.Instance.ValueChanged.InvokeAsync(customer));
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Recibir anticipo").Click();
        dialogs.WaitForElement(".nx-amount input").Input("50000");
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Recibir").Click();

        // The request has to carry the customer id, the one register, the one method and the
        // amount typed.
        dialogs.WaitForAssertion(() =>
        {
            var received = advances.Calls.Single(c => c.Name == nameof(IAdvanceClient.ReceiveCustomerAdvanceAsync)).Args;
            var request = (ReceivePaymentRequest)received[1]!;
            Assert.Equal((customer.Id, register.Id, PayMethod.Cash, 50000m), ((Guid)received[0]!, request.RegisterId, request.Method, request.Amount));
        });
    }

    [Fact]
    public void The_receivables_print_the_receipt_of_the_customers_payment()
    {
        SignIn("sales.credit");
        var row = new ReceivableRowDto(Guid.NewGuid(), "ANA", "80123", null, 120000, 120000, 0, 0, 0, null);
        var commercial = _fakes.Of<ICommercialClient>();
        commercial.On[nameof(ICommercialClient.GetReceivablesAsync)] = _ => new List<ReceivableRowDto> { row };
        commercial.On[nameof(ICommercialClient.GetCustomerAccountAsync)] = _ => new CustomerAccountDto(row.CustomerId, "ANA", "80123", 0, 120000, 0, 0, []);
        var receipt = new ReceiptDto(Guid.NewGuid(), "RC-1", DateTime.UtcNow, "Abono", "ANA", PayMethod.Cash, "Efectivo", 120000, 0, null, "ANA", "ANA");
        commercial.On[nameof(ICommercialClient.PayCustomerAccountAsync)] = _ => receipt;
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetRegistersAsync)] = _ => new List<RegisterAdminDto> { new(Guid.NewGuid(), "C1", "CAJA 1", Guid.NewGuid(), "PRINCIPAL", true, true) };
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new List<PaymentMethodDto>
            { new(Guid.NewGuid(), "Efectivo", PayMethod.Cash, false, 1, true, true) };
        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        var page = Render<ReceivablesPage>();

        // Abonar opens the payment dialog for the only receivable row.
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Abonar").Click());
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Recibir abono").Click());

        // After payment, the receipt print is expected to be requested by the receipt's id.
        dialogs.WaitForAssertion(() => Assert.Equal(receipt.Id, commercial.Calls.Single(c => c.Name == nameof(ICommercialClient.GetReceiptPrintAsync)).Args[0]));
    }

    [Fact]
    public void The_receivables_payment_charged_on_a_terminal_that_cannot_be_reached_shows_the_terminals_error()
    {
        var dialogs = UnreachableTerminalReceivables();
        var row = new ReceivableRowDto(Guid.NewGuid(), "ANA", "80123", null, 120000, 120000, 0, 0, 0, null);
        var commercial = _fakes.Of<ICommercialClient>();
        commercial.On[nameof(ICommercialClient.GetReceivablesAsync)] = _ => new List<ReceivableRowDto> { row };
        commercial.On[nameof(ICommercialClient.GetCustomerAccountAsync)] = _ => new CustomerAccountDto(row.CustomerId, "ANA", "80123", 0, 120000, 0, 0, []);
        var page = Render<ReceivablesPage>();

        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Abonar").Click());
        // This dialog's terminal button reads "Cobrar en Datáfono". The advance dialog uses
        // different wording.
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Cobrar en Datáfono").Click());

        dialogs.WaitForAssertion(() => Assert.Contains(nameof(IPaymentTerminal.ChargeAsync), dialogs.Markup));
    }

    [Fact]
    public async Task The_receivables_advance_charged_on_a_terminal_that_cannot_be_reached_shows_the_terminals_error()
    {
        var dialogs = UnreachableTerminalReceivables();
        var customer = new CustomerDto(Guid.NewGuid(), CustomerDocType.CedulaCiudadania, "80123", "ANA", null, null, null, false, false, null, true);
        var page = Render<ReceivablesPage>();

        var picker = page.FindComponent<MudAutocomplete<CustomerDto>>();
        await page.InvokeAsync(() => picker.Instance.ValueChanged.InvokeAsync(customer));
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Recibir anticipo").Click();
        // The advance dialog's terminal button, worded differently from the payment dialog's.
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Cobrar en el datáfono").Click());

        dialogs.WaitForAssertion(() => Assert.Contains(nameof(IPaymentTerminal.ChargeAsync), dialogs.Markup));
    }

    /// <summary>Signed in with an integrated terminal whose charge fails as an unreachable one does, an open register and only a
    /// card method.</summary>
    private IRenderedComponent<MudDialogProvider> UnreachableTerminalReceivables()
    {
        // ChargeAsync gets no answer, so every charge fails with a message that is the method's
        // name.
        var terminal = _fakes.Of<IPaymentTerminal>();
        terminal.On["get_IsIntegrated"] = _ => true;
        terminal.On["get_Name"] = _ => "Datáfono";
        // Registered after the fakes, so the pages resolve this terminal.
        Services.AddSingleton((IPaymentTerminal)(object)terminal);
        SignIn("sales.credit");
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetRegistersAsync)] = _ => new List<RegisterAdminDto> { new(Guid.NewGuid(), "C1", "CAJA 1", Guid.NewGuid(), "PRINCIPAL", true, true) };
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetPaymentMethodsAsync)] = _ => new List<PaymentMethodDto>
            { new(Guid.NewGuid(), "Tarjeta", PayMethod.Card, false, 1, true, true) };
        // The popover provider comes first, and the dialog provider is returned for the tests to
        // search.
        Render<MudPopoverProvider>();
        return Render<MudDialogProvider>();
    }

    [Fact]
    public void The_payables_open_a_suppliers_statement_and_print_again_the_receipt_of_a_payment()
    {
        SignIn("purchases.manage");
        var supplierId = Guid.NewGuid();
        var paid = new SupplierPaymentDto(Guid.NewGuid(), "CE-1", DateTime.UtcNow, supplierId, "DISTRIBUIDORA ABC", 30000, PayMethod.Transfer, "Transferencia", "TRF-777", "", "ANA");
        var payables = _fakes.Of<IPayablesClient>();
        payables.On[nameof(IPayablesClient.GetPayablesAsync)] = _ => new List<PayableRowDto>
            { new(supplierId, "DISTRIBUIDORA ABC", "800111222", "", 49310, 49310, 0, 0, 0, null, null) };
        // The statement holds one payment entry that points back to the payment by its id.
        payables.On[nameof(IPayablesClient.GetSupplierAccountAsync)] = _ => new SupplierAccountDto(supplierId, "DISTRIBUIDORA ABC", "800111222", 30, 49310, 0,
            [new SupplierEntryDto(paid.OccurredUtc, SupplierEntryType.Payment, "CE-1", "", 30000, 49310, null, EntrySource.Payment, paid.Id)]);
        payables.On[nameof(IPayablesClient.GetSupplierPaymentsAsync)] = _ => new List<SupplierPaymentDto> { paid };
        var dialogs = Render<MudDialogProvider>();
        var page = Render<PayablesPage>();

        // The first cell of the first row opens the supplier's statement.
        page.WaitForAssertion(() => page.Find("td").Click());
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Recibo").Click());

        // The range takes the first two arguments: the document key and the payment id.
        dialogs.WaitForAssertion(() => Assert.Equal(["pago-proveedor-hoja", paid.Id],
            _fakes.Of<IDesignedDocumentsClient>().Calls.Single(c => c.Name == nameof(IDesignedDocumentsClient.GetDesignedDocumentPdfAsync)).Args[..2]));
        Assert.Equal(supplierId, payables.Calls.Single(c => c.Name == nameof(IPayablesClient.GetSupplierAccountAsync)).Args[0]);
    }

    /// <summary>
    /// Renders the back-office layout with an empty body.
    /// </summary>
    [Fact]
    public void The_mode_button_of_the_back_office_bar_switches_automatic_to_light()
    {
        SignIn("sales.create");
        var layout = Render<MainLayout>(p => p.Add(x => x.Body, _ => { }));

        // One press of the mode button is expected to move the theme from automatic to light.
        layout.WaitForElement("button[aria-label='Modo claro u oscuro']").Click();

        Assert.Equal(ThemeMode.Light, Services.GetRequiredService<UiPreferences>().Mode);
    }
}
