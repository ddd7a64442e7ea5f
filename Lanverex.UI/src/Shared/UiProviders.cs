using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Theming;

namespace Lanverex.UI.Shared;

// Envoltorios obligatorios de MudBlazor con el tema de la tienda y el
// cierre dentro de una pantalla propia (nada de diálogos del navegador).
public class UiProviders : ComponentBase, IDisposable
{
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private AppCloseConfirmation CloseConfirmation { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private UiPreferences Prefs { get; set; } = null!;
    [Inject] private BrandState Brand { get; set; } = null!;

    // Quien cierra la ventana (Escape, X, Alt+F4) pregunta antes.
    [Parameter] public bool ConfirmClose { get; set; } = true;

    /// <summary>
    /// Set by the reference capture while rendering, so it stays null until the first render has
    /// run.
    /// </summary>
    private MudThemeProvider _provider = null!;

    private IDisposable? _closeRegistration;

    // El tema viaja por parámetros para poder ser éste y no otro.
    private MudTheme _theme = new();
    /// <summary>
    /// Brand Id the current theme was built for, so a rebuild happens only when the brand changes
    /// and the provider keeps getting the same theme instance.
    /// </summary>
    private string? _themeFor;

    protected override async Task OnInitializedAsync()
    {
        // Read only once, at init: changing ConfirmClose later neither registers nor removes the
        // close prompt.
        if (ConfirmClose)
            _closeRegistration = CloseConfirmation.Register(AskCloseAsync);

        // El acceso al puente de hardware toma aquí el puente registrado.
        if (Services.GetService(typeof(HardwareBridgeAccessor)) is HardwareBridgeAccessor acceso)
            acceso.Current = Services.GetService(typeof(IHardwareBridge)) as IHardwareBridge;

        Prefs.Changed += OnChanged;
        Brand.Changed += OnBrandChanged;
        // The brand is awaited before the first BuildTheme, so the first theme comes from the
        // loaded brand.
        await Brand.EnsureLoadedAsync();
        BuildTheme();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _provider is null) return;

        await Prefs.LoadAsync();
        // Primero se lee el valor real de la máquina y luego se suscribe:
        // así nunca se pisa una elección tomada durante la lectura.
        Prefs.NotifySystemDark(await _provider.GetSystemDarkModeAsync());
        await _provider.WatchSystemDarkModeAsync(dark =>
        {
            Prefs.NotifySystemDark(dark);
            return Task.CompletedTask;
        });
    }

    protected override void OnParametersSet() => BuildTheme();

    private void BuildTheme()
    {
        var brand = Brand.ThemeBrand;
        if (_themeFor == brand.Id) return;
        _theme = BrandThemeBuilder.Build(brand);
        _themeFor = brand.Id;
    }

    /// <summary>
    /// Preference and brand events may arrive off the renderer's context; InvokeAsync runs the
    /// render there.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private void OnBrandChanged() => InvokeAsync(() => { BuildTheme(); StateHasChanged(); });

    // Diálogo dentro del árbol para que adopte los tokens activos.
    private async Task<bool> AskCloseAsync()
    {
        // The dialog must run on the renderer's context; this source carries its answer, or its
        // exception, back to whoever asked to close.
        var answer = new TaskCompletionSource<bool>();
        await InvokeAsync(async () =>
        {
            try
            {
                var ventana = await Dialogs.ShowAsync<CloseAppDialog>("Cerrar", new DialogOptions
                {
                    MaxWidth = MaxWidth.ExtraSmall,
                    FullWidth = true,
                    NoHeader = true,
                    CloseOnEscapeKey = true
                });
                var resultado = await ventana.Result;
                // A null result or a cancel counts as "don't close".
                answer.TrySetResult(resultado is not null && !resultado.Canceled);
            }
            catch (Exception error)
            {
                answer.TrySetException(error);
            }
        });
        return await answer.Task;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudThemeProvider>(0);
        builder.AddComponentParameter(1, "Theme", _theme);
        builder.AddComponentParameter(2, "IsDarkMode", Prefs.IsDark);
        // Off because dark mode is read and watched by hand in OnAfterRenderAsync and routed
        // through Prefs.
        builder.AddComponentParameter(3, "ObserveSystemDarkModeChange", false);
        builder.AddComponentReferenceCapture(4, value => _provider = (MudThemeProvider)value);
        builder.CloseComponent();

        builder.OpenComponent<MudPopoverProvider>(5);
        builder.CloseComponent();

        builder.OpenComponent<MudDialogProvider>(6);
        // A click on the backdrop never closes a dialog; Escape and the close button still do.
        builder.AddComponentParameter(7, "CloseOnEscapeKey", (bool?)true);
        builder.AddComponentParameter(8, "BackdropClick", (bool?)false);
        builder.AddComponentParameter(9, "CloseButton", (bool?)true);
        builder.CloseComponent();

        builder.OpenComponent<MudSnackbarProvider>(10);
        builder.CloseComponent();
    }

    public void Dispose()
    {
        // Undoes the close registration and both subscriptions, so those services stop calling
        // into a disposed component.
        _closeRegistration?.Dispose();
        Prefs.Changed -= OnChanged;
        Brand.Changed -= OnBrandChanged;
    }
}
