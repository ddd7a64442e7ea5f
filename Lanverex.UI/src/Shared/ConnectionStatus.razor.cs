/*
 * Renders the Blazor Server connection UI: a reconnect dialog and an error banner, both written as
 * fixed raw HTML with no parameters or state. Each element carries the id that Blazor's client
 * script looks up. Each status message and button is tagged with nx-when-* classes that decide
 * when it applies.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lanverex.UI.Shared;

/// <summary>
/// Estado de la conexión de Blazor Server. Los elementos referenciados por el JS de Blazor
/// (<c>components-reconnect-modal</c>, <c>blazor-error-ui</c>) se conservan con su id.
/// </summary>
public class ConnectionStatus : ComponentBase
{
    /// <summary>
    /// The Retry button calls Blazor.reconnect() and reloads the page when the returned promise
    /// resolves false. Reload is offered only in the failed and rejected states.
    /// </summary>
    private const string ReconnectMarkup =
        "<div id=\"components-reconnect-modal\" class=\"nx-reconnect\" role=\"alertdialog\" aria-live=\"assertive\"><div class=\"nx-reconnect-box\"><div class=\"nx-spinner\" aria-hidden=\"true\"></div>\r\n" +
        "        <p class=\"nx-when-show\">Se perdió la conexión con el servidor. Reconectando…</p>\r\n" +
        "        <p class=\"nx-when-retrying\">Reconectando con el servidor…</p>\r\n" +
        "        <p class=\"nx-when-failed\">No fue posible reconectar. Verifique que el servidor esté encendido y la red funcione.</p>\r\n" +
        "        <p class=\"nx-when-rejected\">El servidor se reinició. Recargue la página para continuar.</p>\r\n" +
        "        <p class=\"nx-when-paused\">La sesión se pausó por inactividad.</p>\r\n" +
        "        <div class=\"nx-reconnect-actions\"><button type=\"button\" class=\"nx-reconnect-btn primary nx-when-failed nx-when-paused\" onclick=\"Blazor.reconnect().then(ok => ok || location.reload())\">Reintentar</button>\r\n" +
        "            <button type=\"button\" class=\"nx-reconnect-btn nx-when-failed nx-when-rejected\" onclick=\"location.reload()\">Recargar página</button></div></div></div>\r\n\r\n";

    /// <summary>
    /// The two anchors carry the reload and dismiss classes inside blazor-error-ui.
    /// </summary>
    private const string ErrorMarkup =
        "<div id=\"blazor-error-ui\" class=\"nx-error-ui\" role=\"alert\">\r\n" +
        "    Ocurrió un error inesperado en la aplicación.\r\n" +
        "    <a href class=\"reload\">Recargar</a>\r\n" +
        "    <a class=\"dismiss\" aria-label=\"Cerrar\">✕</a></div>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0 and 1 are constants, so the diff always sees the same two markup
        // frames. The strings never change, so re-renders alter nothing in the DOM.
        builder.AddMarkupContent(0, ReconnectMarkup);
        builder.AddMarkupContent(1, ErrorMarkup);
    }
}
