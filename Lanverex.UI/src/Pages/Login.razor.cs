/*
 * A Blazor login page, with its render tree written by hand, that loads the selectable users when
 * it starts, lets a worker pick a name and then type a PIN or present a finger, and on success
 * signs the returned session into ClientSession and navigates to home. OnInitializedAsync fills
 * the page state, the handlers Select, LoginAsync and FingerprintLoginAsync change it, and
 * BuildRenderTree reads it on every render. Server failures arrive as ApiException: the message
 * goes into _error, the code "terminal.pending" turns that message into a pending-authorization
 * warning that shows the terminal name, and the unreachable or timeout codes switch on the offline
 * sale offer. A successful PIN login also stores the cashier through OfflineSync before entering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Layout;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages;

/// <summary>
/// Login estilo cajón: la lista de usuarios y, a la derecha, el PIN donde ha caído el
/// usuario elegido. El equipo sin vincular queda a la espera de autorización en backoffice
/// y este login le enseña su nombre para que le digan qué autorizar.
/// </summary>
[Route("/login"), Layout(typeof(BlankLayout))]
public partial class Login : ComponentBase
{
    [Inject] private IAuthClient Auth { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private ITerminalInfo Terminal { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private SessionExit Exit { get; set; } = null!;
    [Inject] private IServerEndpoint Endpoint { get; set; } = null!;
    [Inject] private ISystemClient SystemApi { get; set; } = null!;
    [Inject] private OfflineSync Sync { get; set; } = null!;
    [Inject] private ICompanyClient Companies { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;

    /// <summary>
    /// Stays null while loading and after a failed load; that null, together with a null _error, is
    /// what shows the progress bar.
    /// </summary>
    private IReadOnlyList<LoginUserDto>? _users;
    /// <summary>
    /// The chosen user, set automatically when the list has exactly one entry; null shows the empty
    /// panel and leaves the fingerprint listener active.
    /// </summary>
    private LoginUserDto? _selected;
    /// <summary>
    /// Captured from the rendered PinPad, so it is null until a PIN user has been rendered, which
    /// is why every use goes through ?.
    /// </summary>
    private PinPad? _pad;
    private string? _error;
    /// <summary>
    /// True only after a failure with code "terminal.pending"; it takes precedence over the plain
    /// error alert and reuses _error as the warning text.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Passed to PinPad as Busy while a PIN request is in flight and cleared in the finally block,
    /// so it resets on both success and failure.
    /// </summary>
    private bool _busy;
    private bool _publicDemo;
    /// <summary>
    /// Number of saved companies, forced to 0 when listing them fails; only a value above 1 shows
    /// the company switch button.
    /// </summary>
    private int _companies;
    /// <summary>
    /// Set from the client.unreachable and client.timeout codes and passed to OfflineSaleOffer; it
    /// is only rewritten by a later failure, on load or on a login attempt.
    /// </summary>
    private bool _unreachable;
    /// <summary>
    /// Last value reported by the FingerprintListener through ConnectedChanged; it is combined with
    /// UsesFingerprint into FingerReady.
    /// </summary>
    private bool _readerConnected;

    protected override async Task OnInitializedAsync()
    {
        // Replace keeps the login page out of history, so going back from home does not land on it
        // again.
        if (Session.IsAuthenticated) { Nav.NavigateTo("home", replace: true); return; }
        try
        {
            // Server info is read first; if that call throws, the users are never requested,
            // _users stays null and the catch below fills _error, so the list renders empty
            // without a progress bar.
            _publicDemo = (await SystemApi.GetServerInfoAsync()).PublicDemo;
            // Only an ApiException from this call or the server info call reaches the outer catch;
            // a failure listing companies is absorbed by the inner try.
            _users = await Auth.GetLoginUsersAsync();
            // Con un único usuario, queda elegido de entrada.
            if (_users.Count == 1) _selected = _users[0];
            // ¿Hay varias empresas guardadas? Si sí, dejamos el botón "cambiar de empresa".
            try { _companies = (await Companies.GetCompaniesAsync()).Count; }
            catch (ApiException) { _companies = 0; }
        }
        catch (ApiException ex) { _error = ex.Message; _unreachable = ex.Code is "client.unreachable" or "client.timeout"; }
    }

    /// <summary>Algún usuario de la lista entra con huella en lugar de PIN.</summary>
    private bool UsesFingerprint => _users?.Any(u => u.LoginMethod != UserLoginMethod.Pin) == true;

    /// <summary>Hay un usuario de huella y el lector está abierto para entrar con él.</summary>
    private bool FingerReady => UsesFingerprint && _readerConnected;

    /// <summary>
    /// Clicking the already selected user only refocuses the pad and keeps its digits; choosing
    /// another user swaps _selected, and because the PinPad is keyed by user Id, the pad is rebuilt
    /// empty.
    /// </summary>
    private void Select(LoginUserDto user)
    {
        _error = null; _pending = false;
        if (_selected?.Id == user.Id) { _pad?.Focus(); return; }
        _selected = user;
    }

    /// <summary>
    /// Needs no selected user: the request carries the finger image plus the terminal data, and a
    /// session comes back only when the server matches the finger. Unlike the PIN path, it neither
    /// sets _busy nor remembers the cashier for offline use.
    /// </summary>
    private async Task FingerprintLoginAsync(FingerImageDto image)
    {
        _error = null; _pending = false;
        try
        {
            var session = await Auth.LoginWithFingerprintAsync(new FingerprintLoginRequest(
                image, Terminal.TerminalName, Terminal.Platform, await Exit.DeviceIdAsync(), Terminal.OrderTaker));
            Enter(session);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            _pending = ex.Code == "terminal.pending";
            _unreachable = ex.Code is "client.unreachable" or "client.timeout";
            // OnImage is handed to the listener as a plain Func and not as an EventCallback, so
            // nothing re-renders this page after the handler; InvokeAsync schedules
            // StateHasChanged on the component's dispatcher so the error shows.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task LoginAsync(string pin)
    {
        // Clearing _pending and _error before the call means a retry hides the previous alert
        // while the request runs.
        _busy = true; _error = null; _pending = false;
        try
        {
            // The null-forgiving _selected is backed by the render tree, which only builds the
            // PinPad that calls this method when a user is selected.
            var session = await Auth.LoginWithPinAsync(new PinLoginRequest(
                _selected!.Id, pin, Terminal.TerminalName, Terminal.Platform, await Exit.DeviceIdAsync(), Terminal.OrderTaker));
            // Recordar a este trabajador para atenderle aunque se pierda la conexión.
            await Sync.RememberCashierAsync(session, pin);
            Enter(session);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            _pending = ex.Code == "terminal.pending";
            _unreachable = ex.Code is "client.unreachable" or "client.timeout";
            // The pad is cleared on failure so the next attempt starts from empty digits.
            _pad?.Reset();
        }
        finally { _busy = false; }
    }

    /// <summary>Opens the session and goes to the start page.</summary>
    private void Enter(SessionDto session)
    {
        // The session is signed in before navigating, so the home page is reached with the session
        // already set.
        Session.SignIn(session);
        Nav.NavigateTo("home", replace: true);
    }

    /// <summary>
    /// Takes the first letter of the first two space-separated words, uppercased; for example "ana
    /// maría lópez" splits into ana, maría, lópez, keeps two and gives "AM". A blank name yields an
    /// empty string.
    /// </summary>
    private static string Initials(string name) =>
        string.Concat(name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match frames across renders;
    /// the outer div gets the class "picked" once a user is chosen, and inside it the left section
    /// lists users and the right section shows the PIN or fingerprint area.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-login " + (_selected is null ? "" : "picked"));

        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "nx-login-users");

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.h5);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(text => text.AddContent(7, "Bienvenido")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.body2);
        builder.AddComponentParameter(11, "Style", "color:var(--brand-text-muted)");
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(text =>
            text.AddContent(13, FingerReady ? "Ponga el dedo en el lector o elija su nombre." : "Elija su nombre para ingresar.")));
        builder.CloseComponent();

        // A reason left on the session by a previous logout is shown as an info alert until the
        // page is left.
        if (Session.LogoutReason is { } reason)
        {
            builder.OpenComponent<MudAlert>(14);
            builder.AddComponentParameter(15, "Severity", Severity.Info);
            builder.AddComponentParameter(16, "Dense", true);
            builder.AddComponentParameter(17, "Class", "mt-3");
            builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(alert => alert.AddContent(19, reason)));
            builder.CloseComponent();
        }

        if (_publicDemo)
        {
            builder.OpenComponent<MudAlert>(20);
            builder.AddComponentParameter(21, "Severity", Severity.Info);
            builder.AddComponentParameter(22, "Dense", true);
            builder.AddComponentParameter(23, "Class", "mt-3");
            builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(25, "Tienda de demostración: entre con cualquier usuario (su PIN está en el nombre). Los cambios se borran cada noche.");
                // The exit button only appears when this client lets the server address be
                // changed; it links to the connect page with salir=1.
                if (Endpoint.IsConfigurable)
                {
                    alert.OpenComponent<MudButton>(26);
                    alert.AddComponentParameter(27, "Size", Size.Small);
                    alert.AddComponentParameter(28, "Variant", Variant.Text);
                    alert.AddComponentParameter(29, "Color", Color.Primary);
                    alert.AddComponentParameter(30, "Href", "connect?salir=1");
                    alert.AddComponentParameter(31, "ChildContent", (RenderFragment)(button => button.AddContent(32, "Salir de la demostración")));
                    alert.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        // The bar shows only while loading; once either users or an error is set it disappears.
        if (_users is null && _error is null)
        {
            builder.OpenComponent<MudProgressLinear>(33);
            builder.AddComponentParameter(34, "Indeterminate", true);
            builder.AddComponentParameter(35, "Class", "mt-4");
            builder.CloseComponent();
        }

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "nx-user-list");
        builder.AddAttribute(38, "role", "listbox");
        builder.AddAttribute(39, "aria-label", "Usuarios");
        // With the list still null, the empty collection renders the listbox with no rows.
        foreach (var user in _users ?? [])
        {
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "role", "option");
            builder.AddAttribute(43, "aria-selected", _selected?.Id == user.Id);
            builder.AddAttribute(44, "class", "nx-user-row " + (_selected?.Id == user.Id ? "on" : ""));
            // The foreach variable is fresh on each pass, so every row's lambda selects its own
            // user.
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(user)));

            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "nx-avatar");
            builder.AddContent(48, Initials(user.DisplayName));
            builder.CloseElement();

            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "who");
            builder.OpenElement(52, "strong");
            builder.AddContent(53, user.DisplayName);
            builder.CloseElement();
            builder.OpenElement(54, "small");
            builder.AddContent(55, user.Role);
            builder.CloseElement();
            builder.CloseElement();

            // The fingerprint icon only marks users whose method is exactly Fingerprint; any other
            // method gets the chevron.
            if (user.LoginMethod == UserLoginMethod.Fingerprint)
            {
                // El usuario entra con la huella: el icono indica que toque el lector.
                builder.OpenComponent<MudIcon>(56);
                builder.AddComponentParameter(57, "Icon", Icons.Material.Rounded.Fingerprint);
                builder.AddComponentParameter(58, "Size", Size.Small);
                builder.AddComponentParameter(59, "Title", "Entra con huella");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudIcon>(60);
                builder.AddComponentParameter(61, "Icon", Icons.Material.Rounded.ChevronRight);
                builder.AddComponentParameter(62, "Size", Size.Small);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "nx-login-foot");

        builder.OpenComponent<MudButton>(66);
        builder.AddComponentParameter(67, "Href", "asistencia");
        builder.AddComponentParameter(68, "StartIcon", Icons.Material.Rounded.AccessTime);
        builder.AddComponentParameter(69, "Size", Size.Small);
        builder.AddComponentParameter(70, "ChildContent", (RenderFragment)(button => button.AddContent(71, "Marcar asistencia")));
        builder.CloseComponent();

        // Switching is offered when more than one company is saved, or when the address is
        // configurable and more than one server is saved.
        if (_companies > 1 || (Endpoint.IsConfigurable && Endpoint.SavedServers.Count > 1))
        {
            builder.OpenComponent<MudButton>(72);
            builder.AddComponentParameter(73, "StartIcon", Icons.Material.Rounded.SwapHoriz);
            builder.AddComponentParameter(74, "Size", Size.Small);
            builder.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchCompanyDialog.ShowAsync(Dialogs)));
            builder.AddComponentParameter(76, "ChildContent", (RenderFragment)(button => button.AddContent(77, "Cambiar de empresa")));
            builder.CloseComponent();
        }

        // Identifica a qué servidor entra este equipo.
        if (Endpoint.IsConfigurable && Endpoint.BaseAddress is { } server)
        {
            // With ServerName "Central" the caption reads "Conectado a Central · " followed by the
            // formatted address; without a name the prefix goes straight into the address.
            builder.OpenComponent<MudText>(78);
            builder.AddComponentParameter(79, "Typo", Typo.caption);
            builder.AddComponentParameter(80, "Style", "color:var(--brand-text-muted)");
            builder.AddComponentParameter(81, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(82, "Conectado a ");
                text.AddContent(83, Endpoint.ServerName is { } nombre ? nombre + " · " : "");
                text.AddContent(84, ServerAddress.Display(server));
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(86, "section");
        builder.AddAttribute(87, "class", "nx-login-pin");

        // With no one chosen, the panel invites a finger or a name when a reader is connected and
        // a fingerprint user exists, and otherwise only a name.
        if (_selected is null)
        {
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "nx-login-empty");
            builder.OpenComponent<MudIcon>(90);
            builder.AddComponentParameter(91, "Icon", FingerReady ? Icons.Material.Rounded.Fingerprint : Icons.Material.Rounded.Person);
            builder.AddComponentParameter(92, "Style", "font-size:3rem");
            builder.CloseComponent();
            builder.OpenElement(94, "span");
            builder.AddContent(95, FingerReady ? "Ponga el dedo en el lector o elija su nombre en la lista" : "Elija su nombre en la lista");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "nx-login-who");
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "nx-avatar");
            builder.AddContent(100, Initials(_selected.DisplayName));
            builder.CloseElement();
            builder.OpenElement(102, "div");
            builder.OpenElement(103, "strong");
            builder.AddContent(104, _selected.DisplayName);
            builder.CloseElement();
            builder.OpenElement(105, "small");
            builder.AddContent(106, _selected.Role);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // A fingerprint user gets only an instruction; no PinPad is built, so LoginAsync
            // cannot be reached for them.
            if (_selected.LoginMethod == UserLoginMethod.Fingerprint)
            {
                // Usuario de huella: no hay PIN que digitar; lo reconoce el lector.
                builder.OpenComponent<MudText>(107);
                builder.AddComponentParameter(108, "Typo", Typo.body2);
                builder.AddComponentParameter(109, "Align", Align.Center);
                builder.AddComponentParameter(110, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(111, "Usted entra con su huella: ponga el dedo en el lector.")));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudText>(112);
                builder.AddComponentParameter(113, "Typo", Typo.body2);
                builder.AddComponentParameter(114, "Align", Align.Center);
                builder.AddComponentParameter(115, "Style", "color:var(--brand-text-muted)");
                builder.AddComponentParameter(116, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(117, "Digite su PIN con el teclado o en la pantalla")));
                builder.CloseComponent();

                builder.OpenComponent<PinPad>(118);
                builder.AddComponentParameter(119, "Busy", _busy);
                // Wrapped in an EventCallback, so after LoginAsync finishes Blazor re-renders this
                // page on its own, showing the error or the cleared busy state.
                builder.AddComponentParameter(120, "OnSubmit", EventCallback.Factory.Create<string>(this, new Func<string, Task>(LoginAsync)));
                // Keying by user Id makes a change of user discard the old pad and its typed
                // digits, after which a new reference is captured into _pad.
                builder.SetKey(_selected.Id);
                builder.AddComponentReferenceCapture(121, value => _pad = (PinPad)value);
                builder.CloseComponent();
            }

            builder.OpenComponent<MudButton>(122);
            builder.AddComponentParameter(123, "Class", "nx-login-back");
            builder.AddComponentParameter(124, "StartIcon", Icons.Material.Rounded.ArrowBack);
            // Clears the choice and the error, which brings back the empty panel and makes the
            // fingerprint listener active again.
            builder.AddComponentParameter(125, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selected = null; _error = null; }));
            builder.AddComponentParameter(126, "ChildContent", (RenderFragment)(button => button.AddContent(127, "Cambiar usuario")));
            builder.CloseComponent();
        }

        // Entrada por huella: el lector reconoce al usuario al que pertenece el dedo.
        if (UsesFingerprint)
        {
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "mt-2");
            builder.OpenComponent<FingerprintListener>(130);
            builder.AddComponentParameter(131, "Prompt", "Ponga el dedo en el lector para ingresar");
            builder.AddComponentParameter(132, "OnImage", new Func<FingerImageDto, Task>(FingerprintLoginAsync));
            // As an EventCallback, a change in the reader's connection re-renders the page, so
            // FingerReady texts and icons update.
            builder.AddComponentParameter(133, "ConnectedChanged", EventCallback.Factory.Create<bool>(this, (bool v) => { _readerConnected = v; }));
            builder.AddComponentParameter(134, "Active", _selected is null || _selected.LoginMethod == UserLoginMethod.Fingerprint);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The pending warning wins over the plain error; it shows the server message and the
        // terminal name as text through AddContent, and only the fixed labels go in as markup.
        if (_pending)
        {
            builder.OpenComponent<MudAlert>(135);
            builder.AddComponentParameter(136, "Severity", Severity.Warning);
            builder.AddComponentParameter(137, "Class", "mt-2");
            builder.AddComponentParameter(138, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddMarkupContent(139, "<b>Equipo pendiente de autorización</b><br>");
                alert.AddContent(140, _error);
                alert.AddMarkupContent(141, "<br>Nombre de este equipo: ");
                alert.OpenElement(142, "b");
                alert.AddContent(143, Terminal.TerminalName);
                alert.CloseElement();
            }));
            builder.CloseComponent();
        }
        else if (_error is not null)
        {
            builder.OpenComponent<MudAlert>(144);
            builder.AddComponentParameter(145, "Severity", Severity.Error);
            builder.AddComponentParameter(146, "Dense", true);
            builder.AddComponentParameter(147, "Class", "mt-2");
            builder.AddComponentParameter(148, "ChildContent", (RenderFragment)(alert => alert.AddContent(149, _error)));
            builder.CloseComponent();
        }

        // Si no se alcanza el servidor, se ofrece vender sin conexión.
        builder.OpenComponent<OfflineSaleOffer>(150);
        // The offer is always in the tree; the Unreachable flag set by the load or by a failed
        // login decides what it shows.
        builder.AddComponentParameter(151, "Unreachable", _unreachable);
        builder.AddComponentParameter(152, "Class", "mt-3");
        builder.CloseComponent();

        // These two closes end the PIN section and then the outer login div opened at the top.
        builder.CloseElement();
        builder.CloseElement();
    }
}
