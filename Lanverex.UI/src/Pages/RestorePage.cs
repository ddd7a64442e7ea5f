/*
 * Lets a machine that has not been set up yet restore a backup, either from a file or from the
 * cloud, at /restaurar under the blank layout. On first load it asks the setup client whether the
 * system is already configured; if it is, it redirects to login, and otherwise it loads the
 * license status. The file tab is always available. The cloud backup chooser appears only once the
 * license Mode is "Licensed", and the user can reach that state by activating a key here. Either
 * panel reports success through its Restored callback, which reveals a button that waits for the
 * API and then fully reloads into login.
 */
using Lanverex.UI.Shared;
using Lanverex.Contracts;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
namespace Lanverex.UI.Pages;

[Microsoft.AspNetCore.Components.Layout(typeof(Lanverex.UI.Layout.BlankLayout))]
[Microsoft.AspNetCore.Components.Route("/restaurar")]
public class RestorePage : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Stays null until the license loads or activation returns a status. Its Mode compared with
    /// "Licensed" decides whether the cloud tab shows the key form or the backup chooser.
    /// </summary>
    private LicenseStatusDto? _status;
    /// <summary>
    /// Two-way bound to the key text field and sent as-is to ActivateAsync.
    /// </summary>
    private string? _key;
    /// <summary>
    /// Holds the message of the last ApiException. While it is null, the error alert is not
    /// rendered.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True only while activation is in flight, which disables both the key field and the Activar
    /// button so the request cannot be sent twice.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by either restore panel's callback. Nothing in this page sets it back to false, so the
    /// "Ir al ingreso" button stays visible once it appears.
    /// </summary>
    private bool _restored;

    /// <summary>
    /// Only ApiException is caught and turned into the error alert. Any other exception thrown by
    /// the clients propagates out of initialization.
    /// </summary>
    protected override async System.Threading.Tasks.Task OnInitializedAsync()
    {
        try
        {
            // Ya configurado: esta página ya cumplió; no se ofrecen respaldos.
            var setup = await Setup.GetStatusAsync();
            if (setup.IsConfigured)
            {
                // replace: true overwrites the history entry, so the back button does not return
                // to this page.
                Nav.NavigateTo("login", forceLoad: false, replace: true);
                return;
            }

            // Reached only when the system is not configured, so the license request is skipped
            // entirely for configured systems.
            _status = await Licenses.GetLicenseAsync();
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Runs from the Activar button, which is disabled while busy or when the key is blank, so the
    /// UI only calls it with a non-whitespace key.
    /// </summary>
    private async System.Threading.Tasks.Task ActivateAsync()
    {
        _busy = true;
        // Clearing the error first keeps a message from an earlier failed attempt from staying on
        // screen during a retry.
        _error = null;
        try
        {
            // Replaces the whole status. If the returned Mode is "Licensed", the next render swaps
            // the key form for the success alert and shows the cloud backup chooser.
            _status = await Licenses.ActivateLicenseAsync(_key);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // Resetting in finally re-enables the field and button after both success and failure.
            _busy = false;
        }
    }

    /// <summary>
    /// Passed to both panels as their Restored callback. Because it is an EventCallback on this
    /// component, Blazor re-renders the page afterwards, which shows the login button.
    /// </summary>
    private void OnRestored() => _restored = true;

    /// <summary>
    /// Espera a que la API informe el sistema como configurado tras la
    /// restauración y luego recarga por completo hacia el ingreso.
    /// </summary>
    private async System.Threading.Tasks.Task GoLoginAsync()
    {
        // Mientras la API se reinicia con los datos restaurados, las
        // peticiones pueden fallar de forma transitoria: se reintenta.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            // Only ApiException is swallowed. Any other exception ends the loop and the method
            // without navigating.
            try
            {
                // The first attempt that reports configured breaks out of the loop at once and
                // skips the delay. For example, success on attempt 0 navigates with no waiting.
                var st = await Setup.GetStatusAsync();
                if (st.IsConfigured)
                {
                    break;
                }
            }
            catch (ApiException)
            {
            }
            // Runs after each attempt that fails or is not yet configured, including the last. At
            // most 30 waits of 2000 ms means about 60 seconds plus request time; after that the
            // page navigates to login even if the API never reported configured.
            await System.Threading.Tasks.Task.Delay(2000);
        }

        // Recarga TOTAL (no navegación SPA, que conserva la licencia/setup
        // ya en memoria).
        Nav.NavigateTo("login", forceLoad: true);
    }

    /// <summary>
    /// These three services are injected before OnInitializedAsync runs, so the initialization code
    /// can use them directly.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILicenseClient Licenses { get; set; } = default!;
    [Inject] private ISetupClient Setup { get; set; } = default!;

    /// <summary>
    /// The page renders in this order: a heading, a description, an optional error alert, two tabs,
    /// and a row of navigation buttons.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudText>(0);
        __builder.AddComponentParameter(1, nameof(MudBlazor.MudText.Typo), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Typo.h5));
        __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(3, "Restaurar en este equipo");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\n");
        __builder.OpenComponent<MudBlazor.MudText>(5);
        __builder.AddComponentParameter(6, nameof(MudBlazor.MudText.Typo), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Typo.body2));
        __builder.AddComponentParameter(7, nameof(MudBlazor.MudText.Class), "mb-4");
        __builder.AddAttribute(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(9, "Para un equipo nuevo que reemplaza a otro: se traen los productos, ventas, usuarios y configuración del respaldo.");
        }
        ));
        __builder.CloseComponent();
        // The alert is shown only while _error holds a message. ActivateAsync clears it on each
        // attempt; after OnInitializedAsync sets it, it stays until the next activation.
        if (_error != null)
        {
            __builder.OpenComponent<MudBlazor.MudAlert>(10);
            __builder.AddComponentParameter(11, nameof(MudBlazor.MudAlert.Severity), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Severity.Error));
            __builder.AddComponentParameter(12, nameof(MudBlazor.MudAlert.Class), "mb-3");
            __builder.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(14, _error);
            }
            ));
            __builder.CloseComponent();
        }
        // Elevation 0 removes the tab bar's shadow, and TabPanelsClass adds top padding to the
        // content of each panel.
        __builder.OpenComponent<MudBlazor.MudTabs>(15);
        __builder.AddComponentParameter(16, nameof(MudBlazor.MudTabs.Elevation), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(0));
        __builder.AddComponentParameter(17, nameof(MudBlazor.MudTabs.Rounded), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
        __builder.AddComponentParameter(18, nameof(MudBlazor.MudTabs.TabPanelsClass), "pt-4");
        __builder.AddAttribute(19, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudTabPanel>(20);
            __builder2.AddComponentParameter(21, nameof(MudBlazor.MudTabPanel.Text), "Desde una USB o un disco");
            __builder2.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<FileRestorePanel>(23);
                // The file panel appears regardless of license state and reports success only
                // through this callback.
                __builder3.AddComponentParameter(24, "Restored", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, OnRestored)));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(25, "\n    ");
            __builder2.OpenComponent<MudBlazor.MudTabPanel>(26);
            __builder2.AddComponentParameter(27, nameof(MudBlazor.MudTabPanel.Text), "Desde la nube");
            __builder2.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<MudBlazor.MudText>(29);
                __builder3.AddComponentParameter(30, nameof(MudBlazor.MudText.Typo), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Typo.subtitle2));
                __builder3.AddAttribute(31, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddContent(32, "1. Licencia");
                }
                ));
                __builder3.CloseComponent();
                // Checked here and again below because this block chooses between the success
                // alert and the key form, while the later block adds the backup chooser under the
                // same condition.
                if (_status?.Mode == "Licensed")
                {
                    __builder3.OpenComponent<MudBlazor.MudAlert>(33);
                    __builder3.AddComponentParameter(34, nameof(MudBlazor.MudAlert.Severity), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Severity.Success));
                    __builder3.AddComponentParameter(35, nameof(MudBlazor.MudAlert.Dense), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                    __builder3.AddComponentParameter(36, nameof(MudBlazor.MudAlert.Class), "mt-1 mb-4");
                    __builder3.AddAttribute(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(38, "Licencia activa: ");
                        // Inside this branch _status is known to be non-null, because the
                        // null-conditional Mode check above only matches when it exists.
                        __builder4.AddContent(39, _status.Customer);
                    }
                    ));
                    __builder3.CloseComponent();
                }
                else
                {
                    __builder3.OpenComponent<MudBlazor.MudText>(40);
                    __builder3.AddComponentParameter(41, nameof(MudBlazor.MudText.Typo), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Typo.body2));
                    __builder3.AddComponentParameter(42, nameof(MudBlazor.MudText.Class), "nx-muted mb-2");
                    __builder3.AddAttribute(43, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(44, "Ingrese su clave. Si la licencia sigue activa en el equipo anterior, pida a soporte que la libere para este PC.");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(45, "\n            ");
                    __builder3.OpenComponent<MudBlazor.MudStack>(46);
                    __builder3.AddComponentParameter(47, nameof(MudBlazor.MudStack.Row), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                    __builder3.AddComponentParameter(48, nameof(MudBlazor.MudStack.AlignItems), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AlignItems?>(AlignItems.Start));
                    __builder3.AddComponentParameter(49, nameof(MudBlazor.MudStack.Class), "mb-4");
                    __builder3.AddAttribute(50, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<MudBlazor.MudTextField<string>>(51);
                        __builder4.AddComponentParameter(52, nameof(MudBlazor.MudTextField<string>.Label), "Clave de licencia");
                        __builder4.AddComponentParameter(53, nameof(MudBlazor.MudTextField<string>.Variant), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Variant.Outlined));
                        __builder4.AddComponentParameter(54, nameof(MudBlazor.MudTextField<string>.Margin), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Margin.Dense));
                        __builder4.AddComponentParameter(55, nameof(MudBlazor.MudTextField<string>.Disabled), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(_busy));
                        // Caps typed input at 40 characters. The uppercase style changes only how
                        // the key looks; _key keeps whatever case the user typed.
                        __builder4.AddComponentParameter(56, nameof(MudBlazor.MudTextField<string>.MaxLength), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(40));
                        __builder4.AddComponentParameter(57, nameof(MudBlazor.MudTextField<string>.Class), "nx-code");
                        __builder4.AddComponentParameter(58, nameof(MudBlazor.MudTextField<string>.Style), "font-family:monospace;text-transform:uppercase");
                        __builder4.AddComponentParameter(59, nameof(MudBlazor.MudTextField<string>.Value), _key);
                        // Each change writes straight into _key. The EventCallback targets this
                        // component, so the page re-renders and the Activar button's disabled
                        // state follows the current text.
                        __builder4.AddComponentParameter(60, nameof(MudBlazor.MudTextField<string>.ValueChanged), EventCallback.Factory.Create<string>(this, (string __value) => { _key = __value; }));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(61, "\n                ");
                        __builder4.OpenComponent<MudBlazor.MudButton>(62);
                        __builder4.AddComponentParameter(63, nameof(MudBlazor.MudButton.Variant), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Variant.Filled));
                        __builder4.AddComponentParameter(64, nameof(MudBlazor.MudButton.Color), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Color.Primary));
                        __builder4.AddComponentParameter(65, nameof(MudBlazor.MudButton.Class), "mt-1");
                        // The button is disabled while busy or when the key is empty or
                        // whitespace. For example, a key of "   " makes IsNullOrWhiteSpace true,
                        // so the button stays disabled.
                        __builder4.AddComponentParameter(66, nameof(MudBlazor.MudButton.Disabled), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(_busy || string.IsNullOrWhiteSpace(_key)));
                        __builder4.AddComponentParameter(67, nameof(MudBlazor.MudButton.OnClick), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<MouseEventArgs>(this, ActivateAsync)));
                        __builder4.AddAttribute(68, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(69, "Activar");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                // When true, step 2 follows the license alert. Until then, the user sees only step
                // 1.
                if (_status?.Mode == "Licensed")
                {
                    __builder3.OpenComponent<MudBlazor.MudText>(70);
                    __builder3.AddComponentParameter(71, nameof(MudBlazor.MudText.Typo), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Typo.subtitle2));
                    __builder3.AddComponentParameter(72, nameof(MudBlazor.MudText.Class), "mb-2");
                    __builder3.AddAttribute(73, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(74, "2. Elija el respaldo");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(75, "\n            ");
                    // This panel receives the same OnRestored handler as the file panel, so either
                    // source unlocks the same login button.
                    __builder3.OpenComponent<CloudRestorePanel>(76);
                    __builder3.AddComponentParameter(77, "Restored", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, OnRestored)));
                    __builder3.CloseComponent();
                }
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(78, "\n\n");
        __builder.OpenComponent<MudBlazor.MudStack>(79);
        __builder.AddComponentParameter(80, nameof(MudBlazor.MudStack.Row), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
        __builder.AddComponentParameter(81, nameof(MudBlazor.MudStack.Justify), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Justify?>(Justify.SpaceBetween));
        __builder.AddComponentParameter(82, nameof(MudBlazor.MudStack.Class), "mt-6");
        __builder.AddAttribute(83, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudButton>(84);
            __builder2.AddComponentParameter(85, nameof(MudBlazor.MudButton.Variant), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Variant.Text));
            // The relative "setup" target resolves against the document base, so this works under
            // a sub-path install as well.
            __builder2.AddComponentParameter(86, nameof(MudBlazor.MudButton.Href), "setup");
            __builder2.AddComponentParameter(87, nameof(MudBlazor.MudButton.StartIcon), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 11H7.83l4.88-4.88c.39-.39.39-1.03 0-1.42-.39-.39-1.02-.39-1.41 0l-6.59 6.59c-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L7.83 13H19c.55 0 1-.45 1-1s-.45-1-1-1z\"/>"));
            __builder2.AddAttribute(88, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(89, "Volver al asistente");
            }
            ));
            __builder2.CloseComponent();
            // The login button appears only after a panel has reported a restore, so GoLoginAsync
            // cannot be started before one.
            if (_restored)
            {
                __builder2.OpenComponent<MudBlazor.MudButton>(90);
                __builder2.AddComponentParameter(91, nameof(MudBlazor.MudButton.Variant), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Variant.Filled));
                __builder2.AddComponentParameter(92, nameof(MudBlazor.MudButton.Color), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Color.Primary));
                // GoLoginAsync can take up to about a minute. This button is not disabled during
                // that time, so it can be clicked again.
                __builder2.AddComponentParameter(93, nameof(MudBlazor.MudButton.OnClick), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<MouseEventArgs>(this, GoLoginAsync)));
                __builder2.AddAttribute(94, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(95, "Ir al ingreso");
                }
                ));
                __builder2.CloseComponent();
            }
        }
        ));
        __builder.CloseComponent();
    }
}
