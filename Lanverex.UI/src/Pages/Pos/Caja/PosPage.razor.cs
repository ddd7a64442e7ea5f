using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Admin;
using Lanverex.UI.Pages.Sales;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Pos.Caja;

/// <summary>
/// La caja. La venta vive en <see cref="PosState"/>: esta página la pinta, le pasa lo que el cajero
/// escribe o toca y abre encima el panel que el estado tenga abierto.
/// </summary>
public partial class PosPage : IAsyncDisposable
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private OfflineSync Sync { get; set; } = default!;
    [Inject] private ICustomerDisplayWindow DisplayWindow { get; set; } = default!;
    [Inject] private IServerEndpoint Endpoint { get; set; } = default!;
    [Inject] private ICatalogAdvancedClient Images { get; set; } = default!;
    [Inject] private IDeviceRegisterClient DeviceRegister { get; set; } = default!;

    /// <summary><c>caja?modo=mesas</c> abre el salón en vez del mostrador.</summary>
    [SupplyParameterFromQuery(Name = "modo")] public string? Mode { get; set; }

    /// <summary>Las teclas de la caja, como las lista la ayuda.</summary>
    internal static readonly Shortcut[] Keys =
    [
        new("F1", "Ayuda"), new("F2", "Buscar o escanear"), new("F3", "Cliente"), new("F4", "Cantidad de la línea"),
        new("F5", "Ventas en espera"), new("F6", "Descuento de la línea"), new("F7", "Descuento al total"),
        new("F8", "Reimprimir"), new("F9", "Cobrar"), new("F10", "Abrir el cajón"), new("F11", "Cambiar el precio de la línea"),
        new("F12", "Caja: entradas, salidas y cierre"),
        new("↑ ↓", "Elegir resultado o línea"), new("Supr", "Quitar la línea elegida"), new("Esc", "Cerrar el panel"),
    ];

    private static readonly string[] KeyNames = ["F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12", "Escape"];

    private string _search = string.Empty;
    private string _opening = string.Empty;
    private IReadOnlyList<PosCategoryTab> _tabs = [];
    private IReadOnlyList<CategoryDto>? _tabsFrom;
    private DotNetObjectReference<PosPage>? _self;
    private IJSObjectReference? _keys, _focus;
    private PeriodicTimer? _snapshotTimer;
    private readonly AddedPulse _pulse = new();
    private (Guid, decimal)? _revealed;
    private string? _priceCheck;
    private PosPanel _panel;

    /// <summary>La línea que dejó el último producto agregado.</summary>
    private DraftLineDto? Added => State.Draft?.Lines.FirstOrDefault(l => l.Id == State.LastAddedLineId);

    /// <summary>Las acciones de la barra de abajo, con su tecla.</summary>
    private IEnumerable<(string Label, string Key, Func<Task> Action)> Actions
    {
        get
        {
            yield return ("En espera", "F5", () => Open(PosPanel.Held));
            yield return ("Descuento al total", "F7", () => Open(PosPanel.TotalDiscount));
            yield return ("Devolución", "", () => Open(PosPanel.Return));
            yield return ("Reimprimir", "F8", () => Open(PosPanel.Reprint));
            yield return ("Cotizaciones", "", () => Open(PosPanel.Quotes));
            yield return ("Apartados", "", () => Open(PosPanel.Layaways));
            yield return ("Cupón", "", () => Open(PosPanel.Coupon));
            yield return ("Existencias", "", () => Open(PosPanel.Availability));
            yield return ("Consultar precio", "", () => { _priceCheck = null; State.SetConsultOnly(true); return Task.CompletedTask; });
            yield return ("Tarjeta regalo", "", () => Open(PosPanel.GiftCard));
            yield return ("Abonos", "", () => Open(PosPanel.AccountPayment));
            yield return ("Ventas sin conexión", "", () => Dialogs.ShowAsync<OfflineHeldDialog>("Ventas sin conexión por revisar",
                new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true }));
            if (State.Context?.HasScaleTickets == true) yield return ("Balanza", "", () => Open(PosPanel.ScaleTickets));
            yield return ("Cambiar cajero", "", () => Open(PosPanel.SwitchCashier));
            yield return ("Cajón", "F10", () => Open(PosPanel.Drawer));
            yield return ("Caja", "F12", () => Open(PosPanel.Cash));
            yield return ("Vaciar", "", State.CancelSaleAsync);
            yield return ("Vista", "", () => Dialogs.ShowAsync<PosViewDialog>("Vista de esta caja", new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true }));
            yield return ("Ayuda", "F1", () => Open(PosPanel.Help));
        }
    }

    /// <summary>La imagen del producto en su tarjeta y en su línea, si la vista de la caja las muestra.</summary>
    private string? Image(Guid productId, bool hasImage, string? version) =>
        View.Settings.ShowImages && hasImage ? Images.ImageUrl(productId, version) : null;

    private Task Open(PosPanel panel)
    {
        State.Open(panel);
        return Task.CompletedTask;
    }

    protected override void OnInitialized()
    {
        State.Changed += OnChanged;
        View.Changed += OnChanged;
        Sync.Changed += OnChanged;
        State.OfflineBlocked += OnOfflineBlocked;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            // Al cerrarse un panel el foco vuelve al campo de búsqueda, para que el siguiente escaneo no se pierda.
            if (State.Panel != _panel && (_panel = State.Panel) == PosPanel.None) await FocusSearchAsync();
            // El producto recién agregado se marca y su línea se trae a la vista aunque el carro sea largo.
            if (Added is { } added && _revealed != (added.Id, added.Quantity))
            {
                _revealed = (added.Id, added.Quantity);
                _pulse.Mark(added.ProductId);
                StateHasChanged();
                await Js.RevealLastAsync(".pos-line", ".pos-line.added");
            }
            return;
        }
        await View.LoadAsync();
        State.SearchMode = View.Settings.Search;
        State.AlwaysShowReceipt = View.Settings.AlwaysShowReceipt;
        if (Mode == "mesas") State.SetTablesMode(true);
        await State.InitAsync();
        _ = KeepSnapshotAsync();
        _self = DotNetObjectReference.Create(this);
        _keys = await Js.RegisterKeysAsync(_self, KeyNames);
        _focus = await Js.KeepScanFocusAsync("#pos-search");
        await FocusSearchAsync();
    }

    private void OnChanged()
    {
        // Las pestañas se rehacen solo cuando llega otra lista: PosCategoryTabs compara por referencia.
        if (!ReferenceEquals(_tabsFrom, State.Categories))
        {
            _tabsFrom = State.Categories;
            _tabs = State.Categories.Select(c => new PosCategoryTab(c.Id, c.Name)).ToList();
        }
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnOfflineBlocked(string what) =>
        _ = InvokeAsync(() => Snackbar.Add($"{what} necesita la conexión con el servidor.", Severity.Warning));

    private Task FocusSearchAsync() => Js.FocusAsync("#pos-search");

    private async Task OnSearchInput()
    {
        if (_search.Trim().Length >= 2) await State.SearchAsync(_search);
        else if (State.Results.Count > 0) State.ClearResults();
    }

    private async Task OnSearchKeyAsync(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "Enter" when State.ConsultOnly:
                if (State.Results.Count > 0) await PriceCheckAsync(State.Results[State.ResultIndex]);
                break;
            case "Enter":
                var text = _search;
                _search = string.Empty;
                if (await State.SubmitCodeAsync(text)) await Js.ChimeAsync();
                else if (State.Error is not null) await Js.ErrorBeepAsync();
                break;
            case "ArrowDown" or "ArrowUp":
                var delta = e.Key == "ArrowDown" ? 1 : -1;
                if (State.Results.Count == 0) { State.MoveSelection(delta); break; }
                State.ResultIndex = Math.Clamp(State.ResultIndex + delta, 0, State.Results.Count - 1);
                break;
            case "Delete" when _search.Length == 0:
                await State.RemoveSelectedAsync();
                break;
        }
    }

    private async Task PickAsync(PosProductDto product)
    {
        if (State.ConsultOnly) { await PriceCheckAsync(product); return; }
        if (product.Kind == ProductType.VariantTemplate)
        {
            if (await VariantPickDialog.ShowAsync(Dialogs, product.Id, product.Name) is { } cell)
                await State.AddProductAsync(cell.ProductId);
        }
        else
        {
            await State.AddProductAsync(product, null);
        }
        _search = string.Empty;
        await FocusSearchAsync();
    }

    /// <summary>
    /// En un equipo de caja fija que aún no tiene la suya, la caja que toca un cajero queda fijada al
    /// equipo; si no (o quien la toca puede asignarla, y abrir el turno la fija), solo se recuerda en este navegador.
    /// </summary>
    private async Task ChooseRegisterAsync(Guid registerId)
    {
        if (State.NeedsRegister && State.Context is { CanAssignRegister: false })
        {
            try { await DeviceRegister.ChooseDeviceRegisterAsync(new ChooseDeviceRegisterRequest(registerId)); }
            catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); return; }
        }
        await State.SelectRegisterAsync(registerId);
    }

    /// <summary>La consulta de precios: el precio del producto y, si se vende por peso, lo que cuesta lo que marca la balanza; nada pasa a la venta.</summary>
    private async Task PriceCheckAsync(PosProductDto product)
    {
        var (kg, error) = product.SellBy == SellBy.Weight ? await State.WeighForQueryAsync() : (null, null);
        _priceCheck = product.Name + ": " + (error ?? (kg is { } w
            ? PosListFoot.Detail(w, product.Price, w * product.Price, product.Unit)
            : PosState.Money(product.Price) + " / " + product.Unit));
        _search = string.Empty;
        State.ClearResults();
    }

    private async Task OpenSessionAsync()
    {
        var amount = PosState.TryParseNumber(_opening.Replace(".", ""), out var v) ? v : 0m;
        await State.OpenSessionAsync(amount);
        if (State.HasSession) _opening = string.Empty;
    }

    /// <summary>El visor del cliente de esta caja: en su ventana donde el equipo la tiene, si no en otra pestaña.</summary>
    private async Task OpenDisplayAsync()
    {
        if (State.Register is not { } register) return;
        if (DisplayWindow.IsAvailable) DisplayWindow.Open(register.Id);
        else if (CustomerDisplayAddress.Build(new Uri(Nav.BaseUri), Endpoint.BaseAddress, false, register.Id) is { } url)
            await Js.OpenWindowAsync(url.ToString());
    }

    /// <summary>Las ventas que este equipo hizo sin conexión contra otro servidor se cargan a una caja de este.</summary>
    private async Task ImportOfflineAsync()
    {
        await Sync.RefreshAsync();
        await (await Dialogs.ShowAsync<ImportOfflineDialog>("Cargar ventas sin conexión",
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true })).Result;
    }

    private void ToggleTables() => State.SetTablesMode(!State.TablesMode);

    private async Task GoOfflineAsync()
    {
        // Sin conexión la caja se vuelve a leer, ahora desde la copia del equipo.
        if (await State.GoOfflineAsync()) await State.InitAsync();
        else Snackbar.Add("Este equipo no tiene una copia del catálogo para vender sin conexión.", Severity.Warning);
    }

    /// <summary>La copia del catálogo para vender sin conexión: se toma para la caja de esta pantalla y se renueva cuando toca.</summary>
    private async Task KeepSnapshotAsync()
    {
        _snapshotTimer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        do await Sync.RefreshSnapshotWhenDueAsync(State.Register?.Id);
        while (await _snapshotTimer.WaitForNextTickAsync());
    }

    /// <summary>Las ventas sin conexión que el servidor no aceptó se envían otra vez.</summary>
    private async Task RetryRejectedAsync()
    {
        var sent = await Sync.RetryRejectedAsync();
        Snackbar.Add($"Ventas sin conexión aceptadas: {sent}.", sent > 0 ? Severity.Success : Severity.Warning);
    }

    /// <summary>Las teclas que lanverex.js le pasa a la caja.</summary>
    [JSInvokable]
    public Task OnPosKey(string key) => InvokeAsync(async () =>
    {
        if (State.Panel != PosPanel.None)
        {
            if (key == "Escape") State.Close();
            else if (State.PanelKeyHandler is { } panel) await panel(key);
            return;
        }
        // En mesas, ayuda, reimprimir, cajón y caja siguen como en el mostrador.
        if (State.TablesMode && State.DiningKeyHandler is { } dining && key is not ("F1" or "F8" or "F10" or "F12")) { await dining(key); return; }
        switch (key)
        {
            case "F1": State.Open(PosPanel.Help); break;
            case "F2": await FocusSearchAsync(); break;
            case "F3": State.Open(PosPanel.Customer); break;
            case "F4" when State.SelectedLine is not null: State.Open(PosPanel.Quantity); break;
            case "F5": State.Open(PosPanel.Held); break;
            case "F6" when State.SelectedLine is not null: State.Open(PosPanel.LineDiscount); break;
            case "F7": State.Open(PosPanel.TotalDiscount); break;
            case "F8": State.Open(PosPanel.Reprint); break;
            case "F9" when State.Draft is { Lines.Count: > 0 }: State.Open(PosPanel.Payment); break;
            case "F10": State.Open(PosPanel.Drawer); break;
            case "F11" when State.SelectedLine is not null: State.Open(PosPanel.Price); break;
            case "F12": State.Open(PosPanel.Cash); break;
        }
    });

    public async ValueTask DisposeAsync()
    {
        State.Changed -= OnChanged;
        View.Changed -= OnChanged;
        Sync.Changed -= OnChanged;
        State.OfflineBlocked -= OnOfflineBlocked;
        _snapshotTimer?.Dispose();
        try
        {
            if (_keys is not null) { await _keys.InvokeVoidAsync("dispose"); await _keys.DisposeAsync(); }
            if (_focus is not null) { await _focus.InvokeVoidAsync("dispose"); await _focus.DisposeAsync(); }
        }
        catch (JSDisconnectedException) { }
        _self?.Dispose();
    }
}
