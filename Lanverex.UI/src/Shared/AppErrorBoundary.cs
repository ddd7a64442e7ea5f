using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;

namespace Lanverex.UI.Shared;

/// <summary>La red de seguridad: envuelve la aplicacion, asi una pantalla que revienta deja un panel con los detalles para copiar en vez de una hoja en blanco.<para>El codigo, la hora, la pantalla, la version y el error van ademas al registro con el mismo codigo, asi se cruzan.</para></summary>
public partial class AppErrorBoundary : ErrorBoundary, IDisposable
{
    private static readonly string Version = typeof(AppErrorBoundary).Assembly.GetName().Version?.ToString(3) ?? "?";

    private string _code = "", _page = "";
    private DateTime _when;
    private bool _copied;
    [Inject] private BrandState Brand { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILogger<AppErrorBoundary> Logger { get; set; } = default!;

    /// <summary>
    /// Removed again in Dispose.
    /// </summary>
    protected override void OnInitialized() => Nav.LocationChanged += OnLocationChanged;

    /// <summary>Cambiar de pantalla limpia el aviso: si no, un error deja la caja bloqueada en la primera pagina.</summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Navigating while no error is shown leaves the boundary alone.
        if (CurrentException is null)
            return;

        Recover();
        // LocationChanged can arrive outside the renderer's context, so the redraw goes through
        // InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    protected override Task OnErrorAsync(Exception exception)
    {
        // Eight hex characters of a new GUID, such as "E-3F9A0C12". The same code is logged and
        // shown, so a support report leads to its log entry.
        _code = "E-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        _when = DateTime.Now;
        _page = Nav.ToBaseRelativePath(Nav.Uri);
        // A new error puts the button back to "Copiar detalles".
        _copied = false;

        Logger.LogError(exception, "Error en pantalla [{Code}] /{Page} (usuario {User}, versión {Version})",
            _code, _page, Session.Current?.DisplayName, Version);
        return Task.CompletedTask;
    }

    /// <summary>Lo que falla de verdad es lo mas interno: se desenvuelve hasta la causa y se le antepone el tipo, que es lo que un programador busca.</summary>
    private static string Summary(Exception ex)
    {
        var cause = ex;
        // Walks to the deepest InnerException. For an AggregateException only the first inner one
        // is followed.
        while (cause.InnerException is { } inner)
            cause = inner;
        return $"{cause.GetType().Name}: {cause.Message}";
    }

    /// <summary>Que metodo de la aplicacion estuvo abajo del todo: la primera linea de la pila que es nuestra.</summary>
    private static string Origin(Exception ex)
    {
        // First stack frame inside a Lanverex namespace. Trim also drops the \r left by splitting
        // on \n.
        var own = Trace(ex).Split('\n').FirstOrDefault(l => l.Contains(" at Lanverex."))?.Trim() ?? "";
        // Empty means no frame of ours. Longer frames are cut at 220 characters plus an ellipsis.
        return own.Length == 0 ? "No disponible" : own.Length > 220 ? own[..220] + "…" : own;
    }

    /// <summary>La pila sin la ruta del computador que la compilo: ese camino solo es ruido y revela el usuario de quien compilo.</summary>
    private static string Trace(Exception ex) => SourceLocation().Replace(ex.ToString(), "");

    [GeneratedRegex(@" in [^\r\n]*?:line \d+")]
    private static partial Regex SourceLocation();

    /// <summary>
    /// Called only while an error is shown, hence the ! on CurrentException.
    /// </summary>
    private string Details() => $"{(string.IsNullOrEmpty(Brand.ProductName) ? "Versión" : Brand.ProductName)} {Version}"
        + $" · error {_code}\n{_when:yyyy-MM-dd HH:mm:ss} · pantalla /{_page} · usuario {Session.Current?.DisplayName}\n\n{Trace(CurrentException!)}";

    private async Task CopyAsync()
    {
        // _copied turns true only after the browser accepted the write.
        try { await Js.InvokeVoidAsync("navigator.clipboard.writeText", Details()); _copied = true; }
        // El portapapeles puede rechazar la promesa o la llamada puede cortarse con la conexion: en ambos casos solo queda sin marcar como copiado.
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException) { _copied = false; }
    }

    /// <summary>
    /// Recover comes first, so the home page renders instead of the panel.
    /// </summary>
    private void GoHome() { Recover(); Nav.NavigateTo("home"); }

    public void Dispose() => Nav.LocationChanged -= OnLocationChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (CurrentException is null)
        {
            builder.AddContent(0, ChildContent);
            return;
        }

        var error = CurrentException;
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "nx-error-panel");
        builder.AddAttribute(3, "role", "alert");
        builder.AddMarkupContent(4, "<h2>Algo falló en esta pantalla</h2>");
        builder.AddMarkupContent(5, "<p>La aplicación sigue abierta y sus datos guardados no se afectan. Copie estos detalles y envíelos a soporte.</p>");

        builder.OpenElement(6, "dl");
        // AddRow uses four sequence numbers from each base, so bases step by 10 and stay unique.
        AddRow(builder, 10, "Código", _code);
        AddRow(builder, 20, "Fecha y hora", _when.ToString("yyyy-MM-dd HH:mm:ss"));
        AddRow(builder, 30, "Pantalla", "/" + _page);
        AddRow(builder, 40, "Usuario", Session.Current?.DisplayName ?? "sin sesión");
        AddRow(builder, 50, "Versión", Version);
        AddRow(builder, 60, "Error", Summary(error));
        AddRow(builder, 70, "Dónde", Origin(error));
        builder.CloseElement();

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "nx-error-panel-actions");
        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "type", "button");
        builder.AddAttribute(84, "class", "primary");
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));
        builder.AddContent(86, _copied ? "Copiado" : "Copiar detalles");
        builder.CloseElement();
        builder.OpenElement(87, "button");
        builder.AddAttribute(88, "type", "button");
        // Re-renders the same screen. If it fails again, the panel returns with a new code.
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Recover));
        builder.AddContent(90, "Reintentar");
        builder.CloseElement();
        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "type", "button");
        builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoHome));
        builder.AddContent(94, "Ir al inicio");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(95, "details");
        builder.AddMarkupContent(96, "<summary>Detalle técnico</summary>");
        builder.OpenElement(97, "pre");
        builder.AddContent(98, Trace(error));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void AddRow(RenderTreeBuilder builder, int sequence, string term, string? value)
    {
        builder.OpenElement(sequence, "dt");
        builder.AddContent(sequence + 1, term);
        builder.CloseElement();
        builder.OpenElement(sequence + 2, "dd");
        builder.AddContent(sequence + 3, value);
        builder.CloseElement();
    }
}
