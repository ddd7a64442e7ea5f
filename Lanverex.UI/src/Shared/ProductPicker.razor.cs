using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Catalog;

namespace Lanverex.UI.Shared;

/// <summary>
/// Selector incremental de productos para un documento: el cajero teclea código,
/// código de barras o nombre y busca mientras escribe.
/// </summary>
/// <remarks>
/// Con <see cref="ClearAfterSelect"/> se registra el lector en JS: cada Enter llega a
/// <see cref="OnScanEnter"/>, que busca primero el código exacto, luego toma el resaltado de la
/// búsqueda ya hecha para ese mismo texto y, si no, busca de nuevo y abre el menú.
/// Un código que no existe se puede dar de alta desde aquí.
/// </remarks>
public partial class ProductPicker : IAsyncDisposable
{
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ICatalogClient Catalog { get; set; } = null!;

    [Parameter] public string Label { get; set; } = "Producto";
    /// <summary>El producto elegido.</summary>
    [Parameter] public EventCallback<PosProductDto> OnSelected { get; set; }
    /// <summary>Con true el selector queda listo para la siguiente captura tras elegir.</summary>
    [Parameter] public bool ClearAfterSelect { get; set; }

    /// <summary>Si no está, seleccionar una plantilla abre el selector de variantes integrado.</summary>
    [Parameter] public EventCallback<PosProductDto> OnVariantTemplate { get; set; }

    /// <summary>Permite, con el permiso de catálogo, registrar un código nuevo desde el buscador.</summary>
    [Parameter] public bool AllowCreate { get; set; }

    private ElementReference _root;
    private MudAutocomplete<PosProductDto>? _box;
    private PosProductDto? _selected;
    private IJSObjectReference? _scan;
    private DotNetObjectReference<ProductPicker>? _ref;

    private static string Display(PosProductDto? p) => p is null ? "" : p.Code + " · " + p.Name;

    /// <summary>Último texto buscado.</summary>
    public string LastSearch { get; private set; } = "";


    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The scanner is wired once, after the first render, when _root refers to a real element,
        // and only when ClearAfterSelect is set.
        if (!firstRender || !ClearAfterSelect) { return; }

        _ref = DotNetObjectReference.Create(this);
        try
        {
            _scan = await (await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Lanverex.UI/lanverex.js"))
                .InvokeAsync<IJSObjectReference>("productScan", _root, _ref);
        }
        catch (JSDisconnectedException) { }
        catch (InvalidOperationException) { }
    }

    private async Task OnValueChanged(PosProductDto? value)
    {
        // Las plantillas de variantes no se venden: se delega al contenedor o se
        // elige la variante en el diálogo; si no hay variante, se limpia el selector.
        if (value is not null && value.Kind == ProductType.VariantTemplate)
        {
            if (OnVariantTemplate.HasDelegate)
            {
                // The box is cleared before the container is told, so the template never stays
                // shown as the selection.
                await ResetAsync();
                await OnVariantTemplate.InvokeAsync(value);
                return;
            }

            value = await ChooseVariantAsync(value);
            if (value is null)
            {
                await ResetAsync();
                return;
            }
        }

        _selected = value;
        await OnSelected.InvokeAsync(value);
        // Clearing the box (value null) only notifies. Resetting is left for a real pick.
        if (!ClearAfterSelect || value is null || _box is null) { return; }
        await ResetAsync();
    }

    /// <summary>
    /// Plantilla elegida: se busca la variante elegida en el diálogo y se devuelve;
    /// cancelar o un error de la API devuelven null.
    /// </summary>
    private async Task<PosProductDto?> ChooseVariantAsync(PosProductDto template)
    {
        var cell = await VariantPickDialog.ShowAsync(Dialogs, template.Id, template.Name, true);
        if (cell is null) { return null; }

        try
        {
            var products = await Catalog.FindPosProductByCodeAsync(cell.Code);
            // A code can match several products, so the variant is matched by id. No match gives
            // null, the same as cancelling.
            return products.FirstOrDefault(p => p.Id == cell.ProductId);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
            return null;
        }
    }

    private async Task ResetAsync()
    {
        _selected = null;
        // Clearing the cache keeps a later Enter on the same text from picking a result that is no
        // longer shown.
        _results = [];
        _resultsFor = "";
        if (_box is null) { return; }

        await _box.ClearAsync();
        await _box.CloseMenuAsync();
        await _box.FocusAsync();
    }

    private IReadOnlyList<PosProductDto> _results = [];
    private string _resultsFor = "";

    private async Task<IEnumerable<PosProductDto>> SearchAsync(string? text, CancellationToken ct)
    {
        LastSearch = text?.Trim() ?? "";

        IReadOnlyList<PosProductDto> result;
        try { result = await Catalog.SearchPosProductsAsync(text, 20, ct); }
        catch (ApiException) { return []; }

        // La coincidencia exacta de código arriba.
        var search = LastSearch;
        // OrderByDescending is stable, so only the exact code match moves up and the rest keep the
        // server's order. For example, searching "ab1" turns [AB10, ab1] into [ab1, AB10].
        result = result
            .OrderByDescending(p => string.Equals(p.Code, search, StringComparison.OrdinalIgnoreCase))
            .ToList();

        _results = result;
        _resultsFor = search;
        return result;
    }

    [JSInvokable]
    public Task OnScanEnter(string text, int highlighted) => InvokeAsync(() => ScanAsync(text, highlighted));

    private bool _busy;

    private async Task ScanAsync(string text, int highlighted)
    {
        var code = (text ?? "").Trim();
        if (code.Length == 0 || _busy || _box is null) { return; }

        _busy = true;
        try
        {
            LastSearch = code;

            // 1) El código existe tal cual.
            IReadOnlyList<PosProductDto> byCode;
            try { byCode = await Catalog.FindPosProductByCodeAsync(code); }
            catch (ApiException ex)
            {
                Snackbar.Add(ex.Message, Severity.Error);
                return;
            }
            if (byCode.Count > 0)
            {
                await OnValueChanged(byCode[0]);
                return;
            }

            // 2) La búsqueda ya trajo resultados para este mismo texto: se toma el resaltado.
            if (_resultsFor == code && highlighted < _results.Count)
            {
                await OnValueChanged(_results[highlighted]);
                return;
            }

            // 3) Se busca ahora mismo: si hay coincidencias, o el texto no parece un
            //    código, se abre el menú para elegir.
            IReadOnlyList<PosProductDto> byPrefix;
            try { byPrefix = await Catalog.SearchPosProductsAsync(code, 20); }
            catch (ApiException) { byPrefix = []; }
            // Text with a space, such as "coca cola", opens the menu even with no matches.
            // Code-like text with no matches goes on to the not-found path.
            if (byPrefix.Count > 0 || !LooksLikeCode(code))
            {
                await _box.OpenMenuAsync();
                return;
            }

            // 4) Nada se parece: se ofrece dar de alta (con permiso de catálogo) o se
            //    avisa y se limpia el selector.
            await NotFoundAsync(code);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Parece un código: hasta 64 caracteres, sin espacios y con al menos un dígito.</summary>
    private static bool LooksLikeCode(string text) =>
        text.Length <= 64
        && !text.Any(char.IsWhiteSpace)
        && text.Any(char.IsAsciiDigit);

    /// <summary>
    /// Creating needs both the parameter and the session permission.
    /// </summary>
    private bool CanCreate => AllowCreate && Session.Has("products.create");

    private async Task NotFoundAsync(string code)
    {
        if (!CanCreate)
        {
            Snackbar.Add($"El código {code} no existe.", Severity.Warning);
            await ResetAsync();
            return;
        }

        var create = await ConfirmDialogs.ConfirmAsync(Dialogs, "Código no encontrado",
            $"El código {code} no existe.", "Crear producto", null, "Seguir",
            null, ConfirmTone.Info);
        // A dismissed dialog (null) counts as not creating.
        if (create is true) { await CreateAsync(code); }
        else { await ResetAsync(); }
    }

    /// <summary>
    /// Alta del producto con el código leído. "Guardar y limpiar" reabre el alta
    /// vacía; al guardar, el producto nuevo se selecciona de inmediato.
    /// </summary>
    private async Task CreateAsync(string code)
    {
        string? drafting = code;
        DialogResult? result;
        do
        {
            result = await (await Dialogs.ShowAsync<ProductDialog>("Nuevo producto",
                new DialogParameters<ProductDialog> { { x => x.InitialCode, drafting } },
                new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true })).Result;
            // Only the first dialog starts with the scanned code. The dialog reopens empty for as
            // long as it returns "limpiar".
            drafting = null;

            if (result is null || result.Canceled) { break; }
        }
        while (result.Data is string directive && directive == "limpiar");

        if (result is not null && !result.Canceled && result.Data is ProductDto saved)
        {
            // Producto guardado: se selecciona de inmediato.
            PosProductDto? created = null;
            // The saved product is fetched again as a POS product so that OnSelected gets the same
            // type as a normal pick.
            try { created = (await Catalog.FindPosProductByCodeAsync(saved.Code)).FirstOrDefault(p => p.Id == saved.Id); }
            catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
            if (created is not null)
            {
                LastSearch = saved.Code;
                await OnValueChanged(created);
                return;
            }
        }

        await ResetAsync();
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The listener is released on the JS side before the module reference, and errors from
            // a closed connection are ignored.
            if (_scan is not null) { await _scan.InvokeVoidAsync("dispose"); await _scan.DisposeAsync(); }
        }
        catch (JSDisconnectedException) { }
        catch (ObjectDisposedException) { }

        _ref?.Dispose();
    }
}
