using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Lanverex.UI.Theming;

namespace Lanverex.UI.Pos;

/// <summary>
/// Estado del POS compartido entre el header, el panel izquierdo, el derecho y el área del ticket.
/// Una sola instancia viaja por el árbol completo y además el shell lo guarda para que la pantalla no se
/// vacíe al navegar entre pestañas.
/// Mientras se vende sin red el cliente del servidor se sustituye por <see cref="OfflinePosEngine"/>,
/// y todo lo demás sigue igual.
/// </summary>
public sealed partial class PosState(
    IPosClient pos,
    ICatalogClient catalog,
    IUiPreferenceStore prefs,
    IPosDevices devices,
    IPosExtrasClient extras,
    ICustomerDisplay display,
    IEInvoiceClient einvoice,
    IScale scale,
    SupervisorPrompt supervisor,
    DocumentPrinter printer,
    OfflineSync sync,
    OfflinePosEngine engine,
    ClientSession session,
    ICurrenciesClient currencies,
    IFiscalPrinter fiscalPrinter,
    IFiscalDeviceClient fiscalDevices,
    IPeripheralSettingsStore peripherals)
{
    private readonly IPosClient _pos = pos;
    private readonly ICatalogClient _catalog = catalog;
    private readonly IUiPreferenceStore _prefs = prefs;
    private readonly IPosDevices _devices = devices;
    private readonly IPosExtrasClient _extras = extras;
    private readonly ICustomerDisplay _display = display;
    private readonly IEInvoiceClient _einvoice = einvoice;
    private readonly IScale _scale = scale;
    private readonly SupervisorPrompt _supervisor = supervisor;
    private readonly DocumentPrinter _printer = printer;
    private readonly OfflineSync _sync = sync;
    private readonly OfflinePosEngine _engine = engine;
    private readonly ClientSession _session = session;
    private readonly ICurrenciesClient _currencies = currencies;
    private readonly IFiscalPrinter _fiscalPrinter = fiscalPrinter;
    private readonly IFiscalDeviceClient _fiscalDevices = fiscalDevices;
    private readonly IPeripheralSettingsStore _peripherals = peripherals;
    private const string RegisterKey = "pos.register";
    private (Guid DraftId, Guid Key)? _checkoutKey;
    private string? _error;
    private const string UnknownCodeError = "pos.unknown_code";
    public const int FavoritesLimit = 60;
    public const int CategoryLimit = 100;
    public const int SearchLimit = 12;
    private const string PriceRequired = "sale.price_required";

    /// <summary>Se está vendiendo sin conexión.</summary>
    public bool Offline => _sync.SellingOffline;
    public bool OfflineHasLines => Offline && _engine.HasLines;
    /// <summary>
    /// Both properties are read on every call, so switching Offline redirects every following call.
    /// A call already awaiting keeps the client it started with.
    /// </summary>
    private IPosClient Pos => Offline ? _engine : _pos;
    private ICatalogClient Catalog => Offline ? _engine : _catalog;

    /// <summary>
    /// Pasa a vender desde esta misma pantalla, sin ir a otro módulo. Si ya había una venta abierta con
    /// servidor, nace en el motor con esa venta en curso — no se pierde nada.
    /// </summary>
    public async Task<bool> GoOfflineAsync()
    {
        var lines = Draft?.Lines ?? Array.Empty<DraftLineDto>();
        // The key is taken before switching, while Draft still comes from the server, so a retry
        // of this same cart in the engine can carry the same key. An empty cart passes null.
        Guid? key = Draft is { Lines.Count: > 0 } d ? CheckoutKey(d.Id) : null;
        if (!await _sync.StartSellingOfflineAsync(CancellationToken.None)) return false;
        try
        {
            // An ApiException here is swallowed. Selling offline has already started, so the
            // method still returns true even if the lines did not carry over.
            await _engine.SeedAsync(lines, key, Draft?.Id);
        }
        catch (ApiException) { }
        return true;
    }

    /// <summary>
    /// Vuelve a vender con servidor. La venta sin conexión tiene que estar cobrada o vacía antes.
    /// </summary>
    public async Task<bool> GoOnlineAsync()
    {
        if (!Offline) return true;
        if (_engine.HasLines)
        {
            Error = "Cobre o vacíe la venta sin conexión antes de volver a la caja con servidor.";
            Notify();
            return false;
        }
        // Stopping comes before Reload and InitAsync because Pos and Catalog read Offline. Only
        // after this line do those calls reach the server instead of the engine.
        _sync.StopSellingOffline();
        _engine.Reload();
        if (_session.IsAuthenticated) await InitAsync();
        return true;
    }

    /// <summary>
    /// Una misma venta puede intentarse cobrar varias veces (timeout, segundo clic, sin red un instante):
    /// todas las veces llevan el mismo DraftId, y mientras es el mismo el servidor reconoce la llave y no
    /// duplica nada. Si el carro cambia, la llave también debe hacerlo — cobrar de nuevo es una venta nueva.
    /// </summary>
    private Guid CheckoutKey(Guid draftId)
    {
        // Only the draft id decides whether the key is reused. Adding or removing lines in the
        // same draft keeps the same key. A different draft id, or a successful checkout (which
        // sets _checkoutKey to null), starts a new key.
        if (_checkoutKey is not { } k || k.DraftId != draftId) _checkoutKey = (draftId, Guid.NewGuid());
        return _checkoutKey.Value.Key;
    }

    public PosContextDto? Context { get; private set; }
    public RegisterDto? Register { get; private set; }
    public DraftDto? Draft { get; private set; }
    public Guid? SelectedLineId { get; set; }
    public PosPanel Panel { get; private set; }

    public string? Error
    {
        get => _error;
        set => SetError(value, null);
    }

    private string? LastErrorCode { get; set; }

    public event Action? ErrorChanged;

    /// <summary>El cajero escribió un código y el producto no existe (ninguno con ese código).</summary>
    public bool ErrorIsUnknownCode => _error is not null
        && LastErrorCode is UnknownCodeError or "sale.product_not_found" or "offline.not_found";

    private void SetError(string? message, string? code)
    {
        // ErrorChanged fires only on a real change. The same message with another code still
        // counts as a change.
        if (_error == message && LastErrorCode == code) return;
        _error = message;
        LastErrorCode = code;
        ErrorChanged?.Invoke();
    }

    public void UnknownCode(string message) => SetError(message, UnknownCodeError);
    public bool Busy { get; private set; }
    public bool Loading { get; private set; } = true;
    public SaleDto? LastSale { get; private set; }
    /// <summary>HTML del último comprobante listo para imprimir; se muestra incrustado hasta que el cajero elige Imprimir.</summary>
    public string? LastPreview { get; private set; }
    public string? LastPrintMessage { get; private set; }

    public IReadOnlyList<PosProductDto> Quick { get; private set; } = Array.Empty<PosProductDto>();
    public IReadOnlyList<PosProductDto> Results { get; private set; } = Array.Empty<PosProductDto>();
    public IReadOnlyList<CategoryDto> Categories { get; private set; } = Array.Empty<CategoryDto>();
    public Guid? BrowseCategoryId { get; private set; }
    public IReadOnlyList<PosProductDto> Browse { get; private set; } = Array.Empty<PosProductDto>();
    public bool BrowseLoading { get; private set; }

    /// <summary>
    /// El texto con el que se abre «Crear cliente»: lo que el cajero escribió en la caja (una cédula, un
    /// nombre) en vez de empezar en blanco, para no escribir el mismo dato dos veces.
    /// </summary>
    public string? NewCustomerHint { get; set; }
    public CustomerDto? EditCustomerRequest { get; set; }

    /// <summary>
    /// Si se muestra el comprobante al terminar cada venta. Vive solo en memoria: al recargar vuelve a
    /// mostrarse, que es lo seguro.
    /// </summary>
    public bool AlwaysShowReceipt { get; set; } = true;

    public PosSearchMode SearchMode { get; set; } = PosSearchMode.Phrase;

    public IReadOnlyList<PosProductDto> GridProducts => BrowseCategoryId is null ? Quick : Browse;

    public async Task BrowseAsync(Guid? categoryId)
    {
        BrowseCategoryId = categoryId;
        if (categoryId is null) { Browse = Array.Empty<PosProductDto>(); Notify(); return; }
        BrowseLoading = true;
        Notify();
        try
        {
            // Ingredientes fuera: no tienen precio ni unidad y rompen la línea si se agregan al carro.
            Browse = (await Catalog.SearchPosProductsAsync("", CategoryLimit, categoryId: categoryId, registerId: Register?.Id)).Where(p => !p.IsIngredient).ToList();
        }
        catch (ApiException e) { Error = e.Message; Browse = Array.Empty<PosProductDto>(); }
        BrowseLoading = false;
        Notify();
    }

    /// <summary>
    /// Si <paramref name="lineId"/> no está en el carro no pasa nada: un clic que llega tarde tras
    /// cobrar o cambiar de venta no puede terminar borrando otra línea que coincide por casualidad.
    /// </summary>
    public async Task<bool> ChangeLineQuantityAsync(Guid lineId, decimal delta)
    {
        var line = Draft?.Lines.FirstOrDefault(l => l.Id == lineId);
        if (line is null) return false;
        // SetQuantityAsync and RemoveSelectedAsync act on SelectedLine, so the id must be set
        // before calling them.
        SelectedLineId = lineId;
        var next = line.Quantity + delta;
        // A result of zero or less becomes a removal, which asks for sales.remove-line instead of
        // reduce-quantity. For example, quantity 1 with delta -1 is removed.
        return next <= 0 ? await RemoveSelectedAsync() : await SetQuantityAsync(next);
    }

    /// <summary>La X de la línea: la quita como venga y deja seleccionada la siguiente.</summary>
    public async Task<bool> RemoveLineAsync(Guid lineId)
    {
        // The remove path reads SelectedLine, so the id is set first.
        SelectedLineId = lineId;
        return await RemoveSelectedAsync();
    }

    public int ResultIndex { get; set; }

    public event Action? Changed;

    /// <summary>
    /// Manejador de teclas del panel abierto: le permite a un panel recibir lo que llega del lector
    /// aunque el foco no esté en uno de sus campos.
    /// </summary>
    public Func<string, Task>? PanelKeyHandler { get; set; }

    public PendingExchange? Exchange { get; private set; }

    /// <summary>Mientras hay una plantilla se están eligiendo sus presentaciones; al terminar se agrega
    /// la elegida desde <c>PosState</c> y el panel se borra.</summary>
    public PosProductDto? VariantTemplate { get; private set; }

    public bool HasSession => Context?.Session is { IsOpen: true };
    /// <summary>No hay caja para vender: el dispositivo necesita una caja o no hay ninguna disponible.</summary>
    public bool NeedsRegister => !HasSession && Context is { } context && (context.DeviceNeedsRegister || context.Registers.Count == 0);

    /// <summary>
    /// Pantalla solo de consulta: no se suman productos al carro. Es un bloqueo en esta pantalla, no un
    /// recorte de permisos.
    /// </summary>
    public bool ConsultOnly { get; private set; }

    public void SetConsultOnly(bool on)
    {
        ConsultOnly = on;
        // Closes any panel directly, without asking PanelCloseGuard.
        Panel = PosPanel.None;
        Notify();
    }

    /// <summary>La venta se anota a nombre de un cajero y puede seguir hasta los platos. Lo dice el contexto,
    /// no una comparación de nombres: dos personas pueden llamarse igual.</summary>
    public bool CounterSalesEnabled => Context?.CounterSales ?? false;

    public bool AskGuests => Context?.AskGuests ?? false;
    public WaiterOptionDto? ActiveWaiter { get; private set; }

    /// <summary>El PIN con el que se fijó el mesero activo; se borra junto con él.</summary>
    public string? ActiveWaiterPin { get; private set; }

    public void SetActiveWaiter(WaiterOptionDto? waiter, string? pin)
    {
        ActiveWaiter = waiter;
        // The PIN is kept only together with a waiter.
        ActiveWaiterPin = waiter is null ? null : pin;
        Notify();
    }

    /// <summary>
    /// A selection that is null or no longer in the draft falls back to the last line. The result
    /// is null only with no draft or no lines.
    /// </summary>
    public DraftLineDto? SelectedLine =>
        Draft?.Lines.FirstOrDefault(l => l.Id == SelectedLineId) ?? Draft?.Lines.LastOrDefault();

    public async Task InitAsync()
    {
        Loading = true;
        Notify();
        // With the server back (the till opens or returns online), the sales made without it go up first.
        if (!Offline) await _sync.UploadAsync();
        await RunAsync(async () =>
        {
            var saved = Guid.TryParse(await _prefs.GetAsync(RegisterKey), out var id) ? id : (Guid?)null;
            Context = await Pos.GetContextAsync(saved);
            // Resolution order: first the saved register if it is still listed. Otherwise null
            // when the device needs a register and has no session. Otherwise the first listed
            // register.
            Register = Context.Registers.FirstOrDefault(r => r.Id == saved)
                // Una caja sin turno y sin preferencia guardada debe abrir la pantalla de abrir turno, no
                // caer a la última caja de la lista y dejar al cajero sin saber por qué no aparece nada.
                ?? (Context.DeviceNeedsRegister && Context.Session is null ? null : Context.Registers.FirstOrDefault());
            // The device rule also overrides a saved register that was found, unless the user may pick
            // one for the device (opening its shift binds the device to it).
            if (Context.DeviceNeedsRegister && Context.Session is null && !Context.CanAssignRegister) Register = null;
            // La caja elegida no es la guardada: se vuelve a pedir el contexto para ella.
            if (Register is not null && Context.Session is null && saved != Register.Id)
            {
                // The first context was requested for the saved id. When the fallback picked a
                // different register with no session, the context is requested again so it
                // describes the register actually shown.
                Context = await Pos.GetContextAsync(Register.Id);
            }
            if (HasSession)
            {
                Draft = await Pos.GetDraftAsync(Register!.Id);
                SelectLast();
            }
        });
        // Saving the error is needed because the second RunAsync clears the error at its start.
        var saleError = Error; // un fallo previo (sesión caducada) no se borra al cargar lo demás
        // E-invoice status and rates start now so they run alongside the catalog load. Offline the
        // e-invoice load is not started here. The later call still runs, and it sets EInvoice to
        // null and resets the choice.
        var einvoiceLoad = Offline ? null : LoadEInvoiceAsync();
        var ratesLoad = LoadRatesAsync();
        await RunAsync(async () =>
        {
            // El arranque hace dos cosas: muestra lo destacado y deja los datos para las pestañas de categoría. La primera no
            // espera a la segunda: las dos se piden a la vez.
            var quick = Catalog.GetQuickProductsAsync(registerId: Register?.Id);
            var categories = Offline ? null : Catalog.GetCategoriesAsync(); // sin servidor, solo venta rápida
            // If the quick products fail, the finally block still awaits the categories task
            // through ObserveAsync, so its failure is not left unobserved. The ApiException from
            // quick then reaches RunAsync.
            try { Quick = await quick; }
            finally { if (categories is not null) await ObserveAsync(categories); }
            // On success the same task is awaited again. It has already finished, so this either
            // takes its result or rethrows its ApiException into RunAsync. Offline, categories are
            // first requested here, from the engine.
            var cats = await (categories ?? Catalog.GetCategoriesAsync());
            Categories = cats.Where(c => c.IsActive && c.ProductCount > 0)
                .OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();
        });
        // A new catalog error shows only when there was no earlier error.
        Error = saleError ?? Error;
        await (einvoiceLoad ?? LoadEInvoiceAsync());
        await ratesLoad;
        await RefreshFiscalPendingAsync();
        Loading = false;
        Notify();
    }

    /// <summary>Las tasas de cambio del POS, para mostrar el equivalente en la moneda de referencia.</summary>
    // Se carga al abrir el POS y no en cada venta: la tasa no cambia durante el día, y al cobrar ya va
    // sellada en la venta.
    public PosRatesDto? Rates { get; private set; }

    private async Task LoadRatesAsync()
    {
        var country = CountryFormat.Current;
        // With a single currency or offline, Rates keeps its value and is not loaded.
        if (Offline || country.ReferenceCurrency.Code == country.LegalCurrency.Code) return;
        try { Rates = await _currencies.GetPosRatesAsync(CancellationToken.None); }
        catch (ApiException) { Rates = null; }
    }

    /// <summary>
    /// El equivalente de un monto en la moneda de referencia: con la tasa sellada en la venta si la hay,
    /// y si no con la tasa vigente del tipo de precio. La tasa son los pesos por unidad de la referencia.
    /// </summary>
    public string? ReferenceText(decimal legal, DraftDto? draft = null)
    {
        // The rate is legal currency per reference unit, so the amount is divided by it. For
        // example, 40,000 at a rate of 4,000 with 2 decimals gives ≈ 10.00.
        if (draft?.ReferenceCurrency is { } sold && draft.PriceRate > 0)
        {
            return "≈ " + CountryFormat.Money(Math.Round(legal / draft.PriceRate, sold.Decimals, MidpointRounding.AwayFromZero), sold);
        }
        // Returns null with no rates, with equal currencies, with no price rate type, or with a
        // missing or non-positive current rate.
        if (Rates is not { } r || r.ReferenceCurrency == r.LegalCurrency || r.PriceRateTypeId is not { } typeId) return null;
        if (r.Rates.FirstOrDefault(t => t.Id == typeId)?.Current is not { } rate || rate <= 0) return null;
        // An unlisted reference currency uses its code for every text field and 2 decimals.
        var reference = r.Currencies.FirstOrDefault(c => c.Code == r.ReferenceCurrency)
                   ?? new CurrencyInfoDto(r.ReferenceCurrency, r.ReferenceCurrency, r.ReferenceCurrency, 2);
        return "≈ " + CountryFormat.Money(Math.Round(legal / rate, reference.Decimals, MidpointRounding.AwayFromZero), reference);
    }

    /// <summary>
    /// Espera una tarea cuyo resultado ya no importa, para que su excepción no quede sin observar.
    /// </summary>
    private static async Task ObserveAsync(Task task)
    {
        try { await task; }
        catch (ApiException) { }
    }

    /// <summary>Elige la caja y, sin preámbulo, la muestra lista para vender (o lista para abrir su turno).</summary>
    public async Task SelectRegisterAsync(Guid registerId)
    {
        await _prefs.SetAsync(RegisterKey, registerId.ToString());
        await InitAsync();
    }

    /// <summary>
    /// Abre el turno en la caja con la base indicada, con la autorización de un supervisor si hace falta.
    /// </summary>
    public async Task OpenSessionAsync(decimal opening)
    {
        if (Register is null) return;
        var (ok, authorization) = await EnsureAsync("cash.close",
            $"Abrir {Register.Name} con base {Money(opening)}");
        if (!ok) return;
        var opened = await RunAsync(async () =>
        {
            await Pos.OpenSessionAsync(new OpenSessionRequest(Register.Id, opening, authorization));
            await _prefs.SetAsync(RegisterKey, Register.Id.ToString());
        });
        // Con una base en caja se abre también el cajón.
        if (opened && opening > 0) await KickDrawerAsync();
        if (opened) await InitAsync();
    }

    /// <summary>
    /// La caja como buscador: un Enter sin texto agrega el resultado resaltado; un texto agrega el
    /// resaltado si no coincide exactamente con ningún código, y si no, se agrega por código, con
    /// <c>cantidad*código</c> para fijar la cantidad.
    /// </summary>
    public async Task<bool> SubmitCodeAsync(string input)
    {
        var text = input.Trim();
        if (text.Length == 0)
        {
            if (Results.Count > 0)
            {
                // El Enter confirma lo RESALTADO.
                var pick = Results[Math.Clamp(ResultIndex, 0, Results.Count - 1)];
                return await AddProductAsync(pick, null);
            }
            return false;
        }
        var qty = (decimal?)null;
        var star = text.IndexOf('*');
        // A quantity needs at least one character before the star. For example, "3*7702" gives
        // quantity 3 and code "7702", and "1,5*ARROZ" gives 1.5. A leading "*" (index 0) is not
        // split, so the whole text goes on as the code.
        if (star > 0)
        {
            if (!TryParseNumber(text[..star], out var n) || n <= 0)
            {
                Error = "La cantidad antes del * no es válida: escriba un número y luego el código, por ejemplo 3*7702… o 1,5*ARROZ.";
                Notify();
                return false;
            }
            qty = n;
            text = text[(star + 1)..].Trim();
            if (text.Length == 0)
            {
                Error = "Escanee o escriba el producto después del *.";
                Notify();
                return false;
            }
        }
        // The highlighted result wins unless some result's code equals the text exactly, ignoring
        // case. In that case the product is added by code. ResultIndex must be inside Results.
        if (Results.Count > 0 && ResultIndex >= 0 && ResultIndex < Results.Count
            && !Results.Any(r => string.Equals(r.Code, text, StringComparison.OrdinalIgnoreCase)))
        {
            return await AddProductAsync(Results[ResultIndex], qty);
        }
        var quantity = qty ?? 1m;
        // Si se escribió sin cantidad y el producto se vende por peso, se toma el peso de la balanza
        // como cantidad.
        if (qty is null && _scale.IsConfigured && await SoldByWeightAsync(text))
        {
            var weighed = await ReadWeightAsync();
            if (weighed is null) return false;
            quantity = (decimal)weighed;
        }
        // Passing PriceRequired keeps that one error off the screen so the price panel can be
        // tried below. MutateAsync returns false without calling the action when Draft is null, so
        // Draft! only runs with a draft.
        var fetched = await MutateAsync(() => Pos.AddItemAsync(Draft!.Id, new AddItemRequest(text, null, quantity)), true, PriceRequired);
        if (fetched) return true;
        // _quietError is set only when the failure carried PriceRequired. Any other failure was
        // already published by RunAsync.
        var quiet = _quietError;
        if (quiet is not { } q)
        {
            return false;
        }

        // It is cleared here so a later call cannot pick up a stale quiet error.
        _quietError = null;
        // Se busca el producto para saber si pide precio y llevarlo a la caja de precio en vez de parar
        // seco. Si no, se publica el error original.
        var product = await FindByCodeAsync(text);
        // A product that asks for a price opens the price panel with the same quantity and returns
        // false, because nothing was added yet. Otherwise the held error is published with its
        // code, so ErrorIsUnknownCode can still match it.
        if (product?.AsksPrice == true) return AskPrice(product, quantity);
        SetError(q.Message, q.Code);
        return false;
    }

    /// <summary>Un producto por presentación abre su panel; el resto se agrega de una.</summary>
    public async Task<bool> AddProductAsync(PosProductDto product, decimal? quantity)
    {
        if (product.Presentations is { Count: > 0 })
        {
            PresentationProduct = product;
            PresentationQuantity = quantity;
            Open(PosPanel.Presentations);
            return false;
        }
        return await AddUnitAsync(product, quantity);
    }

    public PosProductDto? PresentationProduct { get; private set; }
    private decimal? PresentationQuantity { get; set; }

    /// <summary><c>null</c> es la unidad base.</summary>
    public async Task<bool> AddPresentationAsync(Guid? presentationId)
    {
        var product = PresentationProduct;
        var quantity = PresentationQuantity;
        // Product and quantity are read before Close so the panel's values survive it.
        Close();
        if (product is null) return false;
        if (presentationId is null) return await AddUnitAsync(product, quantity);
        // Only the base unit goes through weighing and price asking.
        return await MutateAsync(() => Pos.AddItemAsync(Draft!.Id, new AddItemRequest(null, product.Id, quantity ?? 1, presentationId)), true);
    }

    private async Task<bool> AddUnitAsync(PosProductDto product, decimal? quantity)
    {
        // Si nadie escribió cantidad y se vende por peso, se toma de la balanza, igual que por código.
        if (quantity is null && product.SellBy == SellBy.Weight && _scale.IsConfigured)
        {
            if (await ReadWeightAsync() is not { } w) return false;
            quantity = w;
        }
        // Precio variable: no entra con el clic sino preguntando el monto antes.
        if (product.AsksPrice) return AskPrice(product, quantity ?? 1m);
        return await AddProductAsync(product.Id, quantity ?? 1m);
    }

    public PosProductDto? AskPriceProduct { get; private set; }
    public decimal AskPriceQuantity { get; private set; } = 1m;

    /// <summary>Abre el panel que pide el precio antes de agregar el producto con la cantidad pedida.</summary>
    private bool AskPrice(PosProductDto product, decimal quantity)
    {
        AskPriceProduct = product;
        AskPriceQuantity = quantity;
        Open(PosPanel.AskPrice);
        return false;
    }

    public async Task<bool> AddAskedPriceAsync(decimal price)
    {
        var product = AskPriceProduct;
        if (product is null) return false;
        var done = await MutateAsync(() => Pos.AddItemAsync(Draft!.Id, new AddItemRequest(null, product.Id, AskPriceQuantity, null, price)), true);
        // After a failure the product stays so the panel can retry with another price.
        if (done) AskPriceProduct = null;
        return done;
    }

    /// <summary>
    /// Añade un producto por id, con la cantidad que corresponda. El precio variable no entra por aquí:
    /// se captura antes, en <see cref="AddUnitAsync"/>.
    /// </summary>
    public Task<bool> AddProductAsync(Guid productId, decimal quantity = 1) =>
        MutateAsync(() => Pos.AddItemAsync(Draft!.Id, new AddItemRequest(null, productId, quantity)), true);

    /// <summary>Hay balanza configurada en esta caja.</summary>
    public bool CanWeigh => _scale.IsConfigured;
    public bool CanWeighSelected => _scale.IsConfigured && SelectedLine is { SellBy: SellBy.Weight };

    /// <summary>Reemplaza la cantidad de la línea elegida por lo que marque la báscula.</summary>
    public async Task<bool> WeighSelectedAsync()
    {
        if (!_scale.IsConfigured)
        {
            Error = "Esta caja no tiene balanza configurada: escriba el peso con F4 o configure la balanza en Dispositivos.";
            Notify();
            return false;
        }
        var line = SelectedLine;
        if (line is null) return false;
        if (line.SellBy != SellBy.Weight)
        {
            Error = $"{line.Name} no se vende por peso.";
            Notify();
            return false;
        }
        var lineId = line.Id;
        // The line id is taken before reading the scale. The read awaits and the selection can
        // move meanwhile. It is restored right before SetQuantityAsync so the weight lands on the
        // line that was chosen.
        if (await ReadWeightAsync() is not { } kg) return false;
        SelectedLineId = lineId;
        return await SetQuantityAsync(kg);
    }

    /// <summary>
    /// El peso para un campo fuera del carro (la consulta de precios). <b>Nunca lanza</b>: una falla de
    /// báscula se devuelve como texto.
    /// </summary>
    public async Task<(decimal? Kg, string? Error)> WeighForQueryAsync()
    {
        if (!_scale.IsConfigured) return (null, null);
        try
        {
            var r = await _scale.ReadAsync(CancellationToken.None);
            // A SaleProblem takes precedence over any weight.
            return r.SaleProblem is { } problem ? (null, problem) : (r.WeightKg, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or TimeoutException)
        {
            // Only these four exception kinds are turned into text.
            return (null, $"No se pudo leer la balanza: {e.Message}");
        }
    }

    private async Task<decimal?> ReadWeightAsync()
    {
        ScaleReading r;
        try
        {
            r = await _scale.ReadAsync(CancellationToken.None);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or TimeoutException)
        {
            // A read failure becomes a reading with a SaleProblem, so both paths report through
            // Error.
            r = new ScaleReading(false, 0m, false, $"No se pudo leer la balanza: {e.Message}");
        }
        if (r.SaleProblem is { } problem)
        {
            Error = problem;
            Notify();
            return null;
        }
        return r.WeightKg;
    }

    /// <summary>El producto por código, con su unidad de venta; <c>null</c> si no existe.</summary>
    private async Task<PosProductDto?> FindByCodeAsync(string code)
    {
        try
        {
            var byCode = await Catalog.SearchPosProductsAsync(code, 5, mode: "exact", registerId: Register?.Id);
            // Priority: first a result whose code equals the text, ignoring case. Otherwise a
            // single result, but only if its name does not start with the text. For example,
            // "ARROZ" with one hit named "Arroz blanco" returns null, because that hit was matched
            // by name and not by code.
            return byCode.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase)) is { } exact
                ? exact
                : byCode.Count == 1 && !byCode[0].Name.StartsWith(code, StringComparison.OrdinalIgnoreCase) ? byCode[0] : null;
        }
        catch (ApiException) { return null; }
    }

    /// <summary>
    /// Any lookup failure yields null, which counts as not sold by weight, so the quantity stays 1.
    /// </summary>
    private async Task<bool> SoldByWeightAsync(string code) =>
        await FindByCodeAsync(code) is { SellBy: SellBy.Weight };

    /// <summary>
    /// Abre el selector de variantes para una plantilla, en vez de agregarla tal cual al carro.
    /// </summary>
    public void ChooseVariant(PosProductDto template)
    {
        VariantTemplate = template;
        Open(PosPanel.Variants);
    }

    /// <summary>La línea que llegó sin todos sus IMEI: la API la rechaza en el cobro, así que el
    /// panel se abre solo a capturarlos.</summary>
    public DraftLineDto? LineMissingSerials => Draft?.Lines.FirstOrDefault(l =>
        l.RequiresSerials && (l.Serials?.Count ?? 0) < l.Quantity);

    /// <summary>
    /// Fija las series de una línea. Si llegan menos series que la cantidad, la línea se baja a lo
    /// escaneado con la autorización del supervisor, como bajar la cantidad de cualquier línea.
    /// </summary>
    public async Task<bool> SetSerialsAsync(Guid lineId, IReadOnlyList<string> serials)
    {
        var line = Draft?.Lines.FirstOrDefault(l => l.Id == lineId);
        // Trimming applies only when at least one serial arrived and there are fewer serials than
        // the quantity. For example, quantity 3 with 2 serials asks "de 3 a 2". With zero serials
        // the request goes without authorization.
        var prune = line is not null && serials.Count > 0 && serials.Count < line.Quantity;
        var (ok, authorization) = prune
            ? await EnsureAsync("sales.reduce-quantity", $"Bajar {line!.Name} de {line.Quantity:0.###} a {serials.Count}")
            : (true, null);
        // Draft is checked again because it can change while the supervisor prompt awaits.
        if (!ok || Draft is null) return false;
        return await MutateAsync(() => _extras.SetSerialsAsync(Draft.Id, lineId,
            new SetSerialsRequest(serials, authorization)));
    }

    /// <summary>
    /// Carga una cotización en la venta abierta.
    /// </summary>
    public Task<bool> LoadQuoteAsync(Guid quoteId, ICommercialClient commercial) =>
        MutateAsync(() => commercial.LoadQuoteAsync(Draft!.Id, quoteId), true);

    /// <summary>
    /// Vuelve a leer la venta abierta sin tocarla, para recoger un cambio que no pasó por aquí.
    /// </summary>
    public async Task ReloadDraftAsync()
    {
        await RunAsync(async () =>
        {
            var draft = await Pos.GetDraftAsync(Register!.Id);
            Draft = draft;
        });
        SelectLast();
        Notify();
    }

    public void StartExchange(PendingExchange exchange)
    {
        Exchange = exchange;
        Close();
    }

    public void CancelExchange()
    {
        Exchange = null;
        Notify();
    }

    public async Task SearchAsync(string text)
    {
        // `*` separa cantidad y código cuando se escribe o escanea directo. En el buscador se busca por
        // lo de la derecha, que es lo que identifica al producto.
        var term = text.Trim();
        var star = term.IndexOf('*');
        // Here any star splits, even a leading one, unlike SubmitCodeAsync. For example, "3*ar"
        // searches "ar".
        if (star >= 0) term = term[(star + 1)..];
        // A term under two characters clears the results without a call.
        if (term.Length < 2)
        {
            Results = Array.Empty<PosProductDto>();
            ResultIndex = 0;
            Notify();
            return;
        }
        try
        {
            var all = await Catalog.SearchPosProductsAsync(term, SearchLimit,
                mode: SearchMode switch { PosSearchMode.Exact => "exact", PosSearchMode.Broad => "broad", _ => null },
                registerId: Register?.Id);
            // Los ingredientes no se venden sueltos.
            Results = all.Where(p => !p.IsIngredient).ToList();
            ResultIndex = 0;
        }
        catch (ApiException) { Results = Array.Empty<PosProductDto>(); }
        Notify();
    }

    public void ClearResults()
    {
        Results = Array.Empty<PosProductDto>();
        ResultIndex = 0;
        Notify();
    }

    /// <summary>
    /// Mueve la línea seleccionada del carro hacia arriba o hacia abajo.
    /// </summary>
    public void MoveSelection(int delta)
    {
        if (Draft is not { Lines.Count: > 0 } draft) return;
        // With no match the index is -1, and the clamp turns it into 0 for a delta of +1.
        var index = Draft.Lines.ToList().FindIndex(l => l.Id == SelectedLine?.Id);
        index = Math.Clamp(index + delta, 0, draft.Lines.Count - 1);
        SelectedLineId = Draft.Lines[index].Id;
        Notify();
    }

    /// <summary>Bajar la cantidad de una línea pide la autorización de un supervisor. Subirla o
    /// pesarla no.</summary>
    public async Task<bool> SetQuantityAsync(decimal quantity)
    {
        if (SelectedLine is not { } line) return false;
        Guid? authorization = null;
        // Only a decrease to a positive amount on a line not sold by weight asks for a supervisor.
        // For example, 5 to 3 asks, while 3 to 5 does not, and neither does a weighed line.
        if (quantity < line.Quantity && quantity > 0 && line.SellBy != SellBy.Weight)
        {
            var (ok, id) = await EnsureAsync("sales.reduce-quantity",
                $"Bajar {line.Name} de {line.Quantity:0.###} a {quantity:0.###}");
            if (!ok || Draft is null) return false;
            authorization = id;
        }
        return await MutateAsync(() => Pos.UpdateLineAsync(Draft!.Id, line.Id,
            new UpdateLineRequest(Quantity: quantity, AuthorizationId: authorization)));
    }

    public IReadOnlyList<PosPriceListDto>? PriceLists { get; private set; }
    private Guid? _priceListsRegister;

    public async Task EnsurePriceListsAsync()
    {
        // Las listas dependen de la caja: se vuelven a pedir si cambió.
        if (PriceLists is not null && _priceListsRegister == Register?.Id) return;
        _priceListsRegister = Register?.Id;
        try { PriceLists = await Pos.GetPosPriceListsAsync(Register?.Id); }
        catch (ApiException) { PriceLists = Array.Empty<PosPriceListDto>(); }
        Changed?.Invoke();
    }

    public Task<bool> SetPriceListAsync(Guid? priceListId, Guid? authorization) =>
        Draft is { } draft ? MutateAsync(() => Pos.SetPriceListAsync(draft.Id, new SetPriceListRequest(priceListId, authorization))) : Task.FromResult(false);

    public async Task<IReadOnlyList<ListPriceDto>> SelectedLineListPricesAsync()
    {
        if (Draft is null || SelectedLine is not { } line) return Array.Empty<ListPriceDto>();
        try { return await Pos.GetLineListPricesAsync(Draft.Id, line.Id); }
        catch (ApiException) { return Array.Empty<ListPriceDto>(); }
    }

    public Task<bool> SetPriceAsync(decimal price, Guid? authorization) =>
        SelectedLine is { } line
            ? MutateAsync(() => Pos.UpdateLineAsync(Draft!.Id, line.Id,
                new UpdateLineRequest(UnitPrice: price, AuthorizationId: authorization)))
            : Task.FromResult(false);

    public Task<bool> SetLineDiscountAsync(DiscountType type, decimal value, Guid? authorization) =>
        SelectedLine is { } line
            ? MutateAsync(() => Pos.UpdateLineAsync(Draft!.Id, line.Id,
                new UpdateLineRequest(DiscountType: type, DiscountValue: value, AuthorizationId: authorization)))
            : Task.FromResult(false);

    public Task<bool> SetTotalDiscountAsync(DiscountType type, decimal value, Guid? authorization) =>
        MutateAsync(() => Pos.SetTotalDiscountAsync(Draft!.Id,
            new TotalDiscountRequest(type, value, authorization)));

    public Task<bool> SetCouponAsync(string code) =>
        MutateAsync(() => Pos.SetCouponAsync(Draft!.Id, code));

    /// <summary>
    /// Quitar un producto del carro pide el permiso sales.remove-line.
    /// </summary>
    public async Task<bool> RemoveSelectedAsync()
    {
        if (SelectedLine is not { } line) return false;
        var (ok, authorization) = await EnsureAsync(
            "sales.remove-line", $"Quitar {line.Name} de la venta");
        if (!ok || Draft is null) return false;
        // The index is taken before removal so the line that moves into its place can be selected.
        var index = Draft.Lines.ToList().FindIndex(x => x.Id == line.Id);
        var removed = await MutateAsync(() => Pos.RemoveLineAsync(Draft!.Id, line.Id, authorization));
        // Queda seleccionada la línea que ocupó su lugar, o la última si se quitó la última.
        if (removed && Draft?.Lines is { Count: > 0 })
            SelectedLineId = Draft.Lines[Math.Min(index, Draft.Lines.Count - 1)].Id;
        Notify();
        return removed;
    }

    /// <summary>
    /// Si hay un destino, el cliente elegido se le entrega a él en vez de asignarse a la venta.
    /// </summary>
    public Func<Guid, Task>? CustomerTarget { get; set; }

    public async Task<bool> PickCustomerAsync(Guid customerId)
    {
        var target = CustomerTarget;
        // With no target the customer goes to the sale.
        if (target is null) return await SetCustomerAsync(customerId);
        try
        {
            await target(customerId);
        }
        catch (ApiException e)
        {
            Error = e.Message;
            return false;
        }
        // The target is cleared only after a successful delivery. After a failure it stays for a
        // retry.
        CustomerTarget = null;
        return true;
    }

    public Task<bool> SetCustomerAsync(Guid customerId) =>
        MutateAsync(() => Pos.SetCustomerAsync(Draft!.Id, new SetCustomerRequest(customerId)));

    public async Task<bool> HoldAsync(string label)
    {
        if (Draft is null) return false;
        var (ok, authorization) = await EnsureAsync(
            "sales.hold", "Dejar la venta en espera");
        // Draft is checked again after the prompt.
        if (!ok || Draft is null) return false;
        return await MutateAsync(() => Pos.HoldAsync(Draft!.Id, new HoldRequest(label, authorization)), true);
    }

    /// <summary>Carga en la venta un tiquete de la balanza etiquetadora.</summary>
    public Task<bool> LoadScaleTicketAsync(ILabelScaleClient scales, LoadScaleTicketRequest request) =>
        MutateAsync(() => scales.LoadScaleTicketAsync(Draft!.Id, request), true);

    public Task<bool> ResumeAsync(Guid heldId) =>
        MutateAsync(() => Pos.ResumeAsync(heldId, Register!.Id), true);

    /// <summary>Sin borrador no hay nada que cancelar; vaciar un carro con productos pide permiso.</summary>
    public async Task<bool> CancelSaleAsync()
    {
        if (Draft is null) return false;
        Guid? authorization = null;
        // An empty cart is cancelled without a prompt.
        if (Draft.Lines.Count > 0)
        {
            var (ok, id) = await EnsureAsync("sales.clear",
                $"Vaciar la venta: {Draft.Lines.Count} {(Draft.Lines.Count == 1 ? "producto" : "productos")} por {Money(Draft.Total)}");
            if (!ok || Draft is null) return false;
            authorization = id;
        }
        return await MutateAsync(() => Pos.CancelDraftAsync(Draft!.Id, authorization), true);
    }

    /// <summary>
    /// Estado de factura electrónica de la caja elegida. <c>null</c> hasta que <see cref="InitAsync"/>
    /// lo consulta, o si la consulta falló.
    /// </summary>
    public EInvoiceStatusDto? EInvoice { get; private set; }

    /// <summary>
    /// La elección del cajero para esta venta. <c>null</c> = sigue la regla propuesta; al cobrar se manda
    /// lo que muestra el switch.
    /// </summary>
    private bool? _dianChoice;
    /// <summary>
    /// The getter returns false whenever the module is off or not ready, regardless of any stored
    /// choice.
    /// </summary>
    public bool SendToDian {
        get {
            if (!CanSendToDian) return false;
            if (_dianChoice is { } chosen) return chosen;
            return ProposedSendToDian;
        }
    }

    /// <summary>Si la venta se envía a la DIAN como factura (con su rango) y no como documento del punto de venta.</summary>
    public bool AsInvoice => SendToDian && EInvoice is { InvoiceRangeAvailable: true } && (_asInvoice || !EInvoice.PosRangeAvailable);

    /// <summary>Solo hay algo por elegir cuando están disponibles los dos rangos.</summary>
    public bool CanChooseInvoice => SendToDian && EInvoice is { InvoiceRangeAvailable: true, PosRangeAvailable: true };

    public bool CanSendToDian => EInvoice is { ModuleEnabled: true, Ready: true };

    /// <summary>
    /// La regla: se envía si solo se emite electrónico, si la caja envía por defecto, o si el medio de
    /// pago lo sugiere.
    /// </summary>
    public bool ProposedSendToDian => EInvoice is { OnlyElectronic: true } || EInvoice is { RegisterSendsByDefault: true } || _methodSuggestsDian;

    /// <summary>Solo se emite electrónico: el cajero no puede apagar el envío.</summary>
    public bool OnlyElectronic => EInvoice?.OnlyElectronic ?? false;

    /// <summary>
    /// Pide el estado de la caja. Un fallo de red deja el switch en su valor inicial (sin DIAN).
    /// </summary>
    private async Task LoadEInvoiceAsync()
    {
        if (Offline) { EInvoice = null; ResetEInvoiceChoice(); return; }
        try { EInvoice = Register is null ? null : await _einvoice.GetStatusAsync(Register.Id); }
        catch (ApiException) { EInvoice = null; }
        // Every reload resets the cashier's choice, so changing register drops it.
        ResetEInvoiceChoice();
    }

    private void ResetEInvoiceChoice()
    {
        _dianChoice = null;
        _asInvoice = _methodSuggestsDian = false;
    }

    public void SetSendToDian(bool value)
    {
        // Con OnlyElectronic el envío no se puede cambiar.
        if (OnlyElectronic) return;
        // The choice is stored only when it differs from the proposal. Choosing the proposed value
        // stores null, so a later change in the proposal (for example, the payment method) applies
        // again.
        _dianChoice = value == ProposedSendToDian ? null : value;
        Notify();
    }

    public void ToggleSendToDian() => SetSendToDian(!SendToDian);

    public void SetAsInvoice(bool value) { _asInvoice = value; Notify(); }

    private bool _asInvoice, _methodSuggestsDian;

    /// <summary>El medio de pago elegido sugiere enviar la venta a la DIAN.</summary>
    public void SetMethodSuggestsDian(bool value)
    {
        if (_methodSuggestsDian == value) return;
        _methodSuggestsDian = value;
        Notify();
    }

    /// <summary>La propina: lo que el cliente da de más, que queda dentro de la venta.</summary>
    public decimal Tip { get; private set; }
    public int SplitParts { get; private set; } = 1;
    public decimal SuggestedTipPercent { get; private set; } = 10;
    public IReadOnlyList<decimal> SplitAmounts { get; private set; } = Array.Empty<decimal>();

    /// <summary>
    /// Lleva la cuenta al panel de cobro con la propina y el reparto ya decididos.
    /// </summary>
    public void PrepareDiningBill(int parts, decimal? tipPercent = null, IReadOnlyList<decimal>? amounts = null)
    {
        if (!IsDiningBill) return;
        if (tipPercent is { } p) SuggestedTipPercent = p;
        // A part count below 1 becomes 1.
        SplitParts = Math.Max(1, parts);
        SplitAmounts = amounts ?? Array.Empty<decimal>();
        // The tip is rounded to whole units, away from zero. For example, a total of 45,355 at 10%
        // gives 4,535.5, which becomes 4,536.
        Tip = Math.Round(Draft!.Total * SuggestedTipPercent / 100, 0, MidpointRounding.AwayFromZero);
        Open(PosPanel.Payment);
    }

    public void SetTip(decimal tip)
    {
        // A negative tip becomes 0. Any other tip is rounded to whole units.
        Tip = Math.Max(0, Math.Round(tip, 0, MidpointRounding.AwayFromZero));
        Notify();
    }

    /// <summary>
    /// El POS está mostrando las mesas.
    /// </summary>
    public bool TablesMode { get; private set; }
    public Guid? DiningOrderId { get; private set; }
    /// <summary>La venta de la caja es la cuenta de una mesa.</summary>
    public bool IsDiningBill => Draft?.DiningOrderId is not null;
    /// <summary>Manejador de teclas de la vista de mesas, igual que <c>PanelKeyHandler</c>.</summary>
    public Func<string, Task>? DiningKeyHandler { get; set; }

    public Func<Task>? DiningNewTab { get; private set; }
    public Func<Task>? DiningNewTakeaway { get; private set; }
    public Func<Task>? DiningReservations { get; private set; }

    public void SetDiningCreators(Func<Task>? tab, Func<Task>? takeaway, Func<Task>? reservations = null)
    {
        DiningNewTab = tab;
        DiningNewTakeaway = takeaway;
        DiningReservations = reservations;
        Notify();
    }

    /// <summary>
    /// Switching mode also clears the open order.
    /// </summary>
    public void SetTablesMode(bool on) { TablesMode = on; DiningOrderId = null; Notify(); }

    public void OpenDiningOrder(Guid? orderId)
    {
        DiningOrderId = orderId;
        Notify();
    }

    /// <summary>Pasa la cuenta de la mesa a la venta de la caja y la lleva al cobro.</summary>
    public async Task<bool> ChargeDiningOrderAsync(Func<Guid, Task> bill, int parts, decimal tipPercent,
        IReadOnlyList<decimal>? amounts = null)
    {
        // Sin turno abierto no se puede cobrar.
        if (Register is null || !HasSession) { Error = "Abra el turno de la caja para cobrar."; Notify(); return false; }
        var ok = await RunAsync(async () =>
        {
            await bill(Register.Id);
            // The draft is read again so the cart shows the transferred bill.
            Draft = await Pos.GetDraftAsync(Register.Id);
        });
        if (ok) PrepareDiningBill(parts, tipPercent, amounts);
        return ok;
    }

    public Guid? SellerId { get; set; }

    public async Task<bool> CheckoutAsync(IReadOnlyList<PaymentInput> payments)
    {
        SaleDto? sale = null;
        if (!await RunAsync(async () =>
        {
            // SendToDian is sent as the switch shows it: the server knows neither the register's
            // default nor the payment method's suggestion of the proposal.
            sale = await Pos.CheckoutAsync(Draft!.Id, new CheckoutRequest(payments, Exchange?.Input,
                SendToDian,
                AsInvoice: AsInvoice,
                Tip: Tip, SellerId: SellerId,
                // Una llave por intento (<see cref="CheckoutKey"/>): el reintento de la misma venta manda
                // la misma llave y el servidor no la duplica. Sin red no se manda.
                OperationKey: Offline ? null : CheckoutKey(Draft!.Id)));
        }) || sale is null) return false;
        // Clearing the key makes the next sale start a new one.
        _checkoutKey = null;
        LastSale = sale;
        SellerId = null;
        Exchange = null;
        ResetEInvoiceChoice();
        Tip = 0;
        SplitParts = 1;
        SplitAmounts = Array.Empty<decimal>();
        // El visor también muestra el recibo: total, lo recibido y el cambio quedan visibles para el
        // cliente después de cerrar la venta.
        var tendered = sale.Payments.Sum(p => p.Method == PayMethod.Cash ? p.Tendered : p.Amount);
        // The tendered amount counts what was handed over for cash and the amount for other
        // methods. For example, 50,000 in cash plus 10,000 by card gives 60,000. Focus -1 means no
        // line is highlighted.
        await PublishDisplayAsync(new CustomerDisplayDto(Array.Empty<DisplayLineDto>(), sale.Total, tendered, sale.Change, "¡Gracias por su compra!", DateTime.UtcNow,
            sale.Gross, sale.Discount, sale.Tax + sale.LiquorTax, sale.Lines.Sum(l => l.Quantity),
            sale.CustomerName, -1));
        // Printing happens before the new draft is read.
        await PrintSaleAsync(sale, firstTime: true);

        var draft = await Pos.GetDraftAsync(Register!.Id);
        Draft = draft;
        SelectedLineId = null;
        // The receipt shows even with AlwaysShowReceipt off when there is change to give, a print
        // message, a rejected e-invoice or a pending print question.
        var queryPrint = sale.Change > 0 || LastPrintMessage is not null
            // Una factura rechazada se le tiene que mostrar al cajero.
            || sale.ElectronicStatus == EDocStatus.Rejected || AskingToPrint;
        Panel = ((AlwaysShowReceipt || queryPrint) ? PosPanel.Receipt : PosPanel.None);
        Notify();
        return true;
    }

    /// <summary>Si el comprobante de la última venta se mandó a imprimir.</summary>
    public bool LastSalePrinted { get; private set; }
    public bool AskingToPrint { get; private set; }

    public async Task AnswerPrintAsync(bool print)
    {
        // An answer is ignored when no question is pending.
        if (!AskingToPrint || LastSale is not { } sale) return;
        AskingToPrint = false;
        if (print) await PrintSaleAsync(sale, firstTime: false);
        else Notify();
    }

    public async Task PrintSaleAsync(SaleDto sale, bool firstTime)
    {
        AskingToPrint = false;
        // A null result (no fiscal document on the server) falls through to normal printing.
        if (UsesFiscalPrinter && await PrintFiscalAsync(sale.Id) is { } fiscal)
        {
            LastPreview = null;
            LastSalePrinted = fiscal.Success;
            LastPrintMessage = fiscal.Success
                ? null
                : $"La factura no salió por la impresora fiscal: {fiscal.Message} Quedó pendiente; reinténtela desde aquí o desde Caja.";
            // Con la impresora fiscal el cajón se abre aquí cuando la venta llevó efectivo.
            if (firstTime && sale.Payments.Any(p => p.Method == PayMethod.Cash))
                await _devices.OpenDrawerAsync(CancellationToken.None);
            Notify();
            return;
        }
        try
        {
            var doc = await Pos.GetSalePrintAsync(sale.Id, firstTime, default, null);
            // Only the first print follows the setting. Answers and later prints always go direct.
            var mode = firstTime ? _devices.Settings.TicketPrint : TicketPrintMode.Direct;
            if (mode == TicketPrintMode.Ask)
            { // se pregunta al cajero si imprimir
                // In Ask mode the drawer opens now, before the cashier answers.
                if (doc.OpenDrawer) await _devices.OpenDrawerAsync(CancellationToken.None);
                LastPreview = null;
                LastPrintMessage = null;
                LastSalePrinted = false;
                AskingToPrint = true;
                Notify();
                return;
            }
            if (mode == TicketPrintMode.Direct)
            {
                var result = await _printer.PrintAsync(doc, firstTime && mode == TicketPrintMode.Direct);
                LastPreview = result.Preview;
                LastPrintMessage = result.Success ? null : result.Message;
                LastSalePrinted = true;
            }
            else
            {
                LastPreview = null;
                LastPrintMessage = null;
                LastSalePrinted = false;
                // In any other mode nothing is printed, but the drawer still opens if the document
                // asks for it.
                if (doc.OpenDrawer) await _devices.OpenDrawerAsync(CancellationToken.None);
            }
        }
        catch (ApiException e) { LastPrintMessage = e.Message; if (firstTime) LastSalePrinted = false; }
        Notify();
    }

    /// <summary>La caja emite con impresora fiscal. Sin red no.</summary>
    public bool UsesFiscalPrinter =>
        Register?.UsesFiscalPrinter is true && !Offline;

    /// <summary>
    /// Ventas de esta caja que aún esperan su impresión fiscal.
    /// </summary>
    public IReadOnlyList<FiscalDevicePendingDto> FiscalPending { get; private set; } = Array.Empty<FiscalDevicePendingDto>();

    /// <summary>El puente, para que la barra pruebe y reimprima sin pasar por el servidor.</summary>
    public IFiscalPrinter FiscalPrinter => _fiscalPrinter;

    /// <summary>El reporte Z que ya dio la impresora fiscal para el turno, guardado en el equipo: si el cierre falla, el siguiente intento (aun tras recargar) no saca otro.</summary>
    public async Task<FiscalPrintResult?> TakenZAsync(Guid sessionId) =>
        await _prefs.GetAsync("pos.z." + sessionId) is { Length: > 0 } raw ? System.Text.Json.JsonSerializer.Deserialize<FiscalPrintResult>(raw) : null;

    public Task KeepZAsync(Guid sessionId, FiscalPrintResult z) => _prefs.SetAsync("pos.z." + sessionId, System.Text.Json.JsonSerializer.Serialize(z));

    /// <summary>
    /// Imprime la venta en la impresora fiscal y le informa al servidor el resultado.
    /// Devuelve <c>null</c> cuando el servidor no tiene el documento fiscal de la venta, y el que
    /// llama debe caer a la impresión normal.
    /// </summary>
    public async Task<FiscalPrintResult?> PrintFiscalAsync(Guid saleId)
    {
        FiscalPrintResult result;
        try
        {
            // A missing printer is still reported through FailAsync below, so the sale stays
            // pending on the server.
            if (!_fiscalPrinter.IsConfigured)
            {
                result = new FiscalPrintResult(false,
                    "Esta caja emite con impresora fiscal, pero no hay una configurada en este equipo " +
                    "(Dispositivos › Impresora fiscal).", null, null, null);
            }
            else
            {
                var document = await _fiscalDevices.GetDocumentAsync(saleId);
                // Los ajustes guardan los códigos por nombre de medio de pago; un medio sin código sigue
                // como viene.
                var codes = _peripherals.Current.FiscalPaymentCodes;
                // Codes are looked up by payment name. A payment with no entry keeps the code it
                // came with.
                document = document with
                {
                    Payments = document.Payments.Select(p => codes.TryGetValue(p.Name, out var code) ? p with { Code = code } : p).ToList(),
                };
                result = await _fiscalPrinter.PrintAsync(document);
            }
            if (result.Success)
            {
                await _fiscalDevices.ConfirmAsync(saleId, new ConfirmFiscalDeviceRequest(result.Number, result.MachineSerial, result.ZNumber));
            }
            else
            {
                await _fiscalDevices.FailAsync(saleId, new FailFiscalDeviceRequest(result.Message));
            }
        }
        catch (ApiException ex) when (ex.Code == "fiscal_device.not_found")
        {
            // No document means nothing was printed. The caller falls back to normal printing, and
            // the pending list is not refreshed.
            return null;
        }
        catch (ApiException ex)
        {
            // An ApiException from ConfirmAsync or FailAsync turns even a successful print into a
            // failure result.
            result = new FiscalPrintResult(false, ex.Message, null, null, null);
        }
        await RefreshFiscalPendingAsync();
        return result;
    }

    /// <summary>Los pendientes de la caja de esta terminal; sin red no hay a quién preguntar.</summary>
    public async Task RefreshFiscalPendingAsync()
    {
        // Without a fiscal printer or a register the list is emptied, with no notification.
        if (!UsesFiscalPrinter || Register is null) { FiscalPending = Array.Empty<FiscalDevicePendingDto>(); return; }
        try { FiscalPending = await _fiscalDevices.GetPendingAsync(Register.Id); }
        catch (ApiException) { }
        Notify();
    }

    /// <summary>
    /// Reintenta la impresión de los fiscales pendientes. Devuelve el resultado del último intento, o el
    /// del primero que falle.
    /// </summary>
    public async Task<FiscalPrintResult?> RetryFiscalPendingAsync()
    {
        await RefreshFiscalPendingAsync();
        FiscalPrintResult? last = null;
        // The list is copied because each PrintFiscalAsync call refreshes FiscalPending during the
        // loop.
        foreach (var pending in FiscalPending.ToList())
        {
            last = await PrintFiscalAsync(pending.SaleId);
            // A sale without a document is skipped and does not stop the batch. The method returns
            // null when the list is empty or every sale was skipped.
            if (last is null) continue;
            // Un fallo detiene el lote.
            if (!last.Success) break;
        }
        return last;
    }

    /// <summary>
    /// Reimprime la copia de una venta, con la autorización de un supervisor si hace falta.
    /// </summary>
    public async Task<bool> ReprintAsync(Guid saleId, string number)
    {
        var (ok, authorization) = await EnsureAsync("sales.reprint", $"Reimprimir el tiquete {number}");
        if (!ok) return false;
        try
        {
            var doc = Offline
                ? await _engine.GetCopyPrintAsync(saleId)
                : await _extras.GetSaleCopyPrintAsync(saleId, authorizationId: authorization);
            await PrintDocumentAsync(doc);
            return true;
        }
        catch (ApiException e)
        {
            Error = e.Message;
            Notify();
            return false;
        }
    }

    public async Task PrintDocumentAsync(PrintDocumentDto doc)
    {
        var result = await _printer.PrintAsync(doc, false);
        LastPreview = result.Preview;
        LastPrintMessage = result.Success ? null : result.Message;
        Notify();
    }

    /// <returns><c>true</c> si se emitió el pulso; <c>false</c> por política o dispositivo.</returns>
    public async Task<bool> KickDrawerAsync()
    {
        // With the drawer disabled in the settings, this returns false and shows no error.
        if (!_devices.Settings.CashDrawer) return false;
        var result = await _devices.OpenDrawerAsync(CancellationToken.None);
        if (!result.Success) { Error = result.Message; Notify(); }
        return result.Success;
    }

    /// <summary>Registra la apertura del cajón en la API y luego lo abre.</summary>
    public async Task<bool> OpenDrawerAsync(string? reason, Guid? authorization)
    {
        // The API records the opening first. If it refuses, the drawer is not opened.
        if (!await RunAsync(() => Pos.OpenDrawerAsync(new OpenDrawerRequest(reason, authorization))))
            return false;
        var result = await _devices.OpenDrawerAsync(CancellationToken.None);
        if (!result.Success) Error = result.Message;
        Notify();
        return result.Success;
    }

    /// <summary>
    /// Los paneles que necesitan el servidor, y lo que falta de cada uno sin conexión. Todo lo demás se
    /// arma con lo que hay en el equipo.
    /// </summary>
    public static string? NeedsServer(PosPanel panel) => panel switch
    {
        PosPanel.Customer => "Elegir o crear el cliente",
        PosPanel.Held => "Las ventas en espera",
        PosPanel.Cash => "La caja (entradas, salidas y cierre del turno)",
        PosPanel.LineDiscount or PosPanel.TotalDiscount => "Los descuentos",
        PosPanel.Serials => "Las series o IMEI",
        PosPanel.Availability => "Consultar existencias",
        PosPanel.Coupon => "El cupón",
        PosPanel.Quotes => "Las cotizaciones",
        PosPanel.Layaways => "Los apartados",
        PosPanel.AccountPayment => "Los abonos a cuentas por cobrar",
        PosPanel.GiftCard => "Las tarjetas de regalo",
        PosPanel.SwitchCashier => "Cambiar de cajero",
        PosPanel.Presentations => "Vender por presentación",
        PosPanel.ScaleTickets => "Los tiquetes de la balanza",
        _ => null,
    };

    /// <summary>Se avisa cuando algo no está disponible sin conexión.</summary>
    public event Action<string>? OfflineBlocked;

    /// <summary>Sin conexión, avisa y bloquea lo que necesita el servidor.</summary>
    public bool BlockOffline(string? what)
    {
        // Online, or for a panel that does not need the server, nothing is blocked.
        if (!Offline || what is null) return false;
        OfflineBlocked?.Invoke(what);
        return true;
    }

    public void Open(PosPanel panel)
    {
        // Los paneles que dependen del servidor no se abren sin conexión.
        if (BlockOffline(NeedsServer(panel))) return;
        // No se cobra una venta en cero.
        if (panel is PosPanel.Payment && Draft is { Lines.Count: > 0 } d && d.Total + Tip <= 0)
        {
            // An empty cart skips this check. For example, a total of 0 with a tip of 0 is
            // blocked, but any tip above 0 lets it through.
            Error = "La venta está en $0: revise el precio de los productos antes de cobrar.";
            Notify();
            return;
        }
        // Only online: offline the customer panel cannot open, so payment opens directly.
        if (panel is PosPanel.Payment && Draft is { CustomerPending: true } && !Offline)
        {
            // Con el cliente pendiente, se va primero a elegirlo y luego se vuelve al cobro.
            CustomerFromPayment = true;
            Panel = PosPanel.Customer;
            Error = null;
            Notify();
            return;
        }
        Panel = panel;
        Error = null;
        Notify();
    }

    /// <summary>
    /// Lo fija el panel abierto: si devuelve <c>true</c>, el panel no se cierra.
    /// </summary>
    public Func<bool>? PanelCloseGuard { get; set; }

    public void Close()
    {
        // A guard returning true leaves everything untouched, including CustomerTarget and the
        // print question.
        if (PanelCloseGuard is { } guard && guard()) return;
        if (Panel is PosPanel.Customer)
        {
            // Leaving the customer panel drops the target, so a later pick goes to the sale.
            CustomerTarget = null;
        }
        // If the customer is still pending, execution falls through and the panel closes to None.
        if (Panel is PosPanel.Customer && CustomerFromPayment)
        {
            // Ya con el cliente elegido, se vuelve al cobro.
            if (Draft is { CustomerPending: false })
            {
                CustomerFromPayment = false;
                // Reopening goes through Open, so the payment checks run again.
                Open(PosPanel.Payment);
                return;
            }
        }
        CustomerFromPayment = false;

        Panel = PosPanel.None;
        // Closing also cancels a pending print question.
        AskingToPrint = false;
        Notify();
    }

    /// <summary>
    /// El panel de clientes se abrió desde Cobrar: al elegir uno, <see cref="Close"/> devuelve a la
    /// pantalla de cobro.
    /// </summary>
    public bool CustomerFromPayment { get; private set; }
    public void ChangeCustomerFromPayment()
    {
        if (BlockOffline(NeedsServer(PosPanel.Customer))) return;
        CustomerFromPayment = true;
        Panel = PosPanel.Customer;
        Error = null;
        Notify();
    }

    public async Task RefreshContextAsync()
    {
        await RunAsync(async () => Context = await Pos.GetContextAsync(Register?.Id));
        // Without an open session the draft is dropped.
        if (!HasSession) Draft = null;
        Notify();
    }

    private void SelectLast() => SelectedLineId = Draft?.Lines.LastOrDefault()?.Id;

    /// <summary>
    /// Instala un borrador traído por otra vía (hoy: convertir una cotización) como carro actual.
    /// Es exactamente lo que queda después de <c>InitAsync</c>: el borrador vigente de la caja y
    /// la última línea seleccionada. Con <paramref name="show"/> salta a la venta.
    /// </summary>
    public void UseDraft(DraftDto draft, bool show)
    {
        Draft = draft;
        SelectLast();
        if (show)
        {
            if (TablesMode) SetTablesMode(false);
            Panel = PosPanel.None;
        }
        Notify();
    }

    /// <summary>
    /// La línea nueva o cambiada por el último agregado, para marcarla en el carro.
    /// </summary>
    public Guid? LastAddedLineId { get; private set; }

    private async Task<bool> MutateAsync(Func<Task<DraftDto>> action, bool selectLast = false, string? quietCode = null)
    {
        if (Draft is null) return false;
        // Quantities are captured before the call so the new or changed line can be found
        // afterwards.
        var previous = Draft.Lines.ToDictionary(l => l.Id, l => l.Quantity);
        var ok = await RunAsync(async () =>
        {
            Draft = await action();
            // The changed line is the first one that is new or whose quantity moved. For example,
            // adding a product already in the cart marks that existing line, not the last line.
            var last = Draft.Lines.FirstOrDefault(l => !previous.TryGetValue(l.Id, out var q) || q != l.Quantity);
            if (selectLast) SelectedLineId = (last ?? Draft.Lines.LastOrDefault())?.Id;
            // LastAddedLineId moves only when some line actually changed.
            if (selectLast && last is not null) LastAddedLineId = last.Id;
            // Si la selección apunta a una línea que ya no existe, vuelve a la última.
            if (SelectedLineId is not null && Draft.Lines.All(l => l.Id != SelectedLineId))
                SelectLast();
        }, quietCode);
        if (ok)
        {
            // Un cambio en el carro limpia los resultados de búsqueda.
            if (Results.Count > 0 || ResultIndex != 0) ClearResults();
            // The serials panel opens only when no other panel is open, and only for the selected
            // line.
            if (Panel is PosPanel.None && SelectedLine is { RequiresSerials: true } line
                && (line.Serials?.Count ?? 0) < line.Quantity)
                Open(PosPanel.Serials);
            // The display is published only after a successful change.
            await PublishDraftAsync();
        }
        return ok;
    }

    private Dictionary<Guid, (decimal Quantity, decimal Total)> _displayedLines = new();

    /// <summary>
    /// Lo que ve el cliente. Va aparte de <c>RunAsync</c> a propósito: una falla de la API o del visor nunca
    /// debe tumbarle la venta al cajero.
    /// </summary>
    private async Task PublishDraftAsync()
    {
        if (Draft is not { } draft) return;
        var lines = draft.Lines.Select(l => new DisplayLineDto(l.Name, l.Quantity, l.Unit, l.Total,
            l.UnitPrice, l.Discount, l.Id)).ToList();
        // La línea resaltada en el visor es la seleccionada, solo si cambió desde la última publicación.
        var previous = _displayedLines;
        // The snapshot is replaced on every publication, so each comparison is against the
        // previous one only.
        _displayedLines = draft.Lines.ToDictionary(l => l.Id, l => (l.Quantity, l.Total));
        var selected = SelectedLineId;
        int focused;
        // Focus is -1 when the selected line's quantity and total match the last publication.
        // Otherwise it is the line's index, which is -1 too when nothing is selected. For example,
        // a quantity going from 2 to 3 changes the pair, so the line is highlighted.
        if (selected is { } s && previous.TryGetValue(s, out var before)
            && before == _displayedLines.GetValueOrDefault(s))
            focused = -1; // la seleccionada no cambió
        else
            focused = draft.Lines.ToList().FindIndex(l => l.Id == selected);
        await PublishDisplayAsync(new CustomerDisplayDto(lines, draft.Total, null, null,
            null, DateTime.UtcNow, draft.Gross, draft.Discount,
            draft.Tax + draft.LiquorTax, draft.ItemCount, draft.CustomerName,
            focused));
    }

    private async Task PublishDisplayAsync(CustomerDisplayDto state)
    {
        // Without a register nothing is published, neither to the server nor to the local display.
        if (Register is null) return;
        if (!Offline)
        {
            // Failures of the server publication are ignored and do not stop the local display.
            try { await _extras.PublishCustomerDisplayAsync(Register.Id, state); }
            catch (ApiException) { }
        }
        // El visor de cliente conectado al equipo es best-effort.
        if (!_display.IsConfigured) return;
        try
        {
            var last = state.Lines.LastOrDefault();
            // The change amount is shown after a sale. Otherwise the last line is shown, and with
            // no lines, the welcome text.
            var moment = state.Change switch
            {
                { } change => $"Cambio {Money(change)}",
                null when last is not null => $"{Qty(last.Quantity)} {last.Name}",
                _ => "Bienvenido",
            };
            await _display.ShowAsync(moment, $"Total {Money(state.Total)}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or TimeoutException) { }
    }

    private async Task<bool> RunAsync(Func<Task> action, string? quietCode = null)
    {
        Busy = true;
        SetError(null, null);
        // Every run clears the visible error and the quiet error first. A caller that needs an
        // earlier error (InitAsync) must save it before calling.
        _quietError = null;
        Notify();
        try
        {
            await action();
            return true;
        }
        catch (ApiException e)
        {
            // A matching quiet code is stored instead of shown. The session codes below still
            // trigger a refresh, even for a quiet error.
            if (quietCode is not null && e.Code == quietCode)
                _quietError = (e.Message, e.Code);
            else
                SetError(e.Message, e.Code);
            if (e.Code is "cash.no_session" or "cash.session_closed" or "sale.draft_not_found" or "sale.draft_other_user")
            {
                // SafeRefreshAsync swallows its own ApiException, so the original error stays on
                // screen.
                await SafeRefreshAsync();
            }
            return false;
        }
        finally
        {
            // Busy is reset even when a non-API exception propagates.
            Busy = false;
            Notify();
        }
    }

    /// <summary>El error que <see cref="RunAsync"/> calló porque su código era el pedido, para que el
    /// que llama decida qué mostrar.</summary>
    private (string Message, string Code)? _quietError;

    private async Task SafeRefreshAsync()
    {
        try
        {
            // Here too the draft is dropped when there is no session.
            Context = await Pos.GetContextAsync(Register?.Id);
            var draft = HasSession && Register is { } register
                ? await Pos.GetDraftAsync(register.Id)
                : null;
            Draft = draft;
        }
        catch (ApiException) { }
    }

    private void Notify() => Changed?.Invoke();

    /// <summary>
    /// Pide la autorización de un supervisor para la acción si el usuario no tiene el permiso. Sin
    /// conexión no se puede pedir.
    /// </summary>
    private async Task<(bool ok, Guid? authorization)> EnsureAsync(string permission, string actionLabel)
    {
        // Offline, the request is refused only when the user lacks the permission.
        if (Offline && !_supervisor.Has(permission))
        {
            Error = "Sin conexión no se puede pedir la autorización de un supervisor: hágalo con un usuario que tenga el permiso.";
            Notify();
            return (false, null);
        }
        return await _supervisor.EnsureAsync(permission, actionLabel);
    }

    public static string Amount(decimal v) => CountryFormat.Amount(v);
    /// <summary>
    /// Lo que el cajero va teniendo en el recuadro: solo dígitos, formateados como monto entero
    /// (sin decimales: el teclado los volvería a leer como dígitos).
    /// </summary>
    public static string AmountText(string raw)
    {
        // Every non-digit is dropped, so "1.500" becomes 1500 and an empty result gives an empty
        // string. More digits than decimal can hold make decimal.Parse throw.
        var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 0 ? string.Empty : decimal.Parse(digits, System.Globalization.CultureInfo.InvariantCulture).ToString("N0", CountryFormat.Culture);
    }

    /// <summary>Acepta punto o coma como separador, para no depender del campo de locale del teclado.</summary>
    public static bool TryParseNumber(string text, out decimal value) =>
        decimal.TryParse(text.Trim().Replace(" ", "").Replace("$", "").Replace(',', '.'),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);

    public static string Money(decimal v) => CountryFormat.Money(v);
    public static string Qty(decimal q) => CountryFormat.Qty(q);
}
