/*
 * Shows a dialog summarizing one customer's purchases and loyalty points, loaded once from
 * ICustomerClient when the component initializes. Until that call finishes, the content area shows
 * a skeleton placeholder. If the call throws ApiException, its message is shown instead. Once data
 * arrives, RenderContent builds a row of KPI cards, a last-purchase caption, a sales table and,
 * only when there are loyalty entries, a points table. BuildRenderTree passes RenderContent and
 * RenderActions to MudDialog as its two fragments. Money goes through PosState.Money and every UTC
 * timestamp through BusinessTime before display.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Customers;

/// <summary>Historial de compras e información de puntos de un cliente.</summary>
public class CustomerHistoryDialog : ComponentBase
{
    /// <summary>
    /// These markup strings are passed unchanged as the Icon parameter of the KPI cards, one per
    /// card.
    /// </summary>
    private const string PurchasesIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M18 6h-2c0-2.21-1.79-4-4-4S8 3.79 8 6H6c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm-8 4c0 .55-.45 1-1 1s-1-.45-1-1V8h2v2zm2-6c1.1 0 2 .9 2 2h-4c0-1.1.9-2 2-2zm4 6c0 .55-.45 1-1 1s-1-.45-1-1V8h2v2z\"/></g>";
    private const string TotalIcon = "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>";
    private const string TicketIcon = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M14,9h-4C9.45,9,9,8.55,9,8v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,8.55,14.55,9,14,9z\"/><path d=\"M14,12h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,11.55,14.55,12,14,12z\"/><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H4c-0.55,0-1,0.45-1,1v2c0,1.66,1.34,3,3,3h12 c1.66,0,3-1.34,3-3V2L19.5,3.5z M15,20H6c-0.55,0-1-0.45-1-1v-1h3h4h3V20z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-2 c0-0.55-0.45-1-1-1h-2h-2H8V5h11V19z\"/><circle cx=\"17\" cy=\"8\" r=\"1\"/><circle cx=\"17\" cy=\"11\" r=\"1\"/></g>";
    private const string ReceivableIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 16V8c0-1.1.89-2 2-2h9V5c0-1.1-.9-2-2-2H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-1h-9c-1.11 0-2-.9-2-2zm3-8c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h9V8h-9zm3 5.5c-.83 0-1.5-.67-1.5-1.5s.67-1.5 1.5-1.5 1.5.67 1.5 1.5-.67 1.5-1.5 1.5z\"/>";
    private const string PointsIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zm3.23 15.39L12 15.45l-3.22 1.94c-.38.23-.85-.11-.75-.54l.85-3.66-2.83-2.45c-.33-.29-.15-.84.29-.88l3.74-.32 1.46-3.45c.17-.41.75-.41.92 0l1.46 3.44 3.74.32c.44.04.62.59.28.88l-2.83 2.45.85 3.67c.1.43-.36.77-.74.54z\"/>";

    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog host; only the Close button uses it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ICustomerClient Customers { get; set; } = null!;

    /// <summary>
    /// Read only in OnInitializedAsync, which runs once per component instance, so a later change
    /// to this parameter does not trigger another fetch.
    /// </summary>
    [Parameter, EditorRequired] public Guid CustomerId { get; set; }

    /// <summary>
    /// Stays null both while loading and after a failed load; _error is what tells those two states
    /// apart.
    /// </summary>
    private CustomerHistoryDto? _history;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        // Only ApiException is caught; any other exception from the client propagates. Blazor
        // renders once before this await completes, which is when the skeleton appears.
        try { _history = await Customers.GetCustomerHistoryAsync(CustomerId); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // The sequence numbers are chosen so each literal in the file is used once: content
        // fragments use 2 to 104 and the actions fragment uses 106 to 111.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(105, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // Three states come from two fields: history and no error shows data, error alone shows
        // the alert, and neither shows the loading skeleton.
        if (_history is null)
        {
            if (_error != null)
            {
                builder.OpenComponent<MudAlert>(2);
                builder.AddComponentParameter(3, "Severity", Severity.Error);
                builder.AddComponentParameter(4, "Dense", true);
                builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddContent(6, _error)));
                builder.CloseComponent();
                return;
            }
            builder.OpenComponent<MudSkeleton>(7);
            builder.AddComponentParameter(8, "Height", "280px");
            builder.AddComponentParameter(9, "SkeletonType", SkeletonType.Rectangle);
            builder.CloseComponent();
            return;
        }

        // The fragments below run later, when their child components render; they capture this
        // local, whose null check has already passed.
        var history = _history;

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nx-kpis");
        // Each RenderKpi call uses seq through seq+4, so the bases 12, 17, 23, 28 and 34 give
        // ranges that do not overlap; for example, 12 covers 12 to 16. A null tone leaves Tone
        // unset.
        RenderKpi(builder, 12, "Compras", history.Purchases.ToString("N0"), PurchasesIcon, null);
        RenderKpi(builder, 17, "Total comprado", PosState.Money(history.TotalBought), TotalIcon, "success");
        RenderKpi(builder, 23, "Ticket promedio", PosState.Money(history.AverageTicket), TicketIcon, null);
        // A positive balance gets "danger"; zero or a credit passes an empty string rather than
        // null, so Tone is still set, just empty.
        RenderKpi(builder, 28, "Debe", PosState.Money(history.Receivable), ReceivableIcon, history.Receivable > 0m ? "danger" : "");
        // Shows the point count and its money value joined by a middle dot, e.g. "1,200 · "
        // followed by the formatted PointsValue.
        RenderKpi(builder, 34, "Puntos", $"{history.Points:N0} · {PosState.Money(history.PointsValue)}", PointsIcon, "accent");
        builder.CloseElement();

        // A missing LastPurchaseUtc falls back to a fixed message. The time uses a 12-hour clock
        // with an AM/PM designator from the current culture, unlike the 24-hour time in the sales
        // table.
        var lastPurchase = history.LastPurchaseUtc is DateTime last
            ? $"Última compra: {BusinessTime.ToBusinessTime(last):dd/MM/yyyy h:mm tt}"
            : "Aún no ha comprado.";

        builder.OpenComponent<MudText>(40);
        builder.AddComponentParameter(41, "Typo", Typo.caption);
        builder.AddComponentParameter(42, "Class", "nx-text-muted d-block mb-2");
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(b => b.AddContent(44, lastPurchase)));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(45);
        builder.AddComponentParameter(46, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(47, "Class", "mb-1");
        builder.AddAttribute(48, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(49, "Últimas compras")));
        builder.CloseComponent();

        builder.OpenComponent<MudSimpleTable>(51);
        builder.AddComponentParameter(52, "Dense", true);
        builder.AddComponentParameter(53, "Elevation", 0);
        builder.AddComponentParameter(54, "Class", "nx-grid");
        builder.AddComponentParameter(55, "Style", "max-height:300px;overflow:auto");
        // The sales table is always rendered, including when it is empty; its style caps the
        // height at 300px and scrolls beyond that.
        builder.AddAttribute(56, "ChildContent", (RenderFragment)(b => RenderSales(b, history)));
        builder.CloseComponent();

        // The points heading and table are skipped entirely when the list is empty, unlike the
        // sales table.
        if (history.Loyalty.Count > 0)
        {
            builder.OpenComponent<MudText>(77);
            builder.AddComponentParameter(78, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(79, "Class", "mt-4 mb-1");
            builder.AddAttribute(80, "ChildContent", (RenderFragment)(b => b.AddContent(81, "Movimientos de puntos")));
            builder.CloseComponent();

            builder.OpenComponent<MudSimpleTable>(83);
            builder.AddComponentParameter(84, "Dense", true);
            builder.AddComponentParameter(85, "Elevation", 0);
            builder.AddComponentParameter(86, "Class", "nx-grid");
            builder.AddAttribute(87, "ChildContent", (RenderFragment)(b => RenderLoyalty(b, history)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Writes one KpiCard using four or five consecutive sequence numbers starting at seq; callers
    /// must leave that range free.
    /// </summary>
    private static void RenderKpi(RenderTreeBuilder builder, int seq, string label, string value, string icon, string? tone)
    {
        builder.OpenComponent<KpiCard>(seq);
        builder.AddComponentParameter(seq + 1, "Label", label);
        builder.AddComponentParameter(seq + 2, "Value", value);
        builder.AddComponentParameter(seq + 3, "Icon", icon);
        if (tone != null)
            builder.AddComponentParameter(seq + 4, "Tone", tone);
        builder.CloseComponent();
    }

    private static void RenderSales(RenderTreeBuilder builder, CustomerHistoryDto history)
    {
        // The header has four columns, matching the colspan of the empty-state row below.
        builder.AddMarkupContent(57, "<thead><tr><th>Fecha</th><th>Documento</th><th>Pago</th><th style=\"text-align:right\">Total</th></tr></thead>");
        builder.OpenElement(58, "tbody");
        foreach (var sale in history.Sales)
        {
            builder.OpenElement(59, "tr");
            builder.OpenElement(60, "td");
            builder.AddContent(61, BusinessTime.ToBusinessTime(sale.IssuedUtc).ToString("dd/MM/yyyy HH:mm"));
            builder.CloseElement();
            builder.OpenElement(63, "td");
            builder.AddContent(64, sale.Number);
            builder.AddContent(65, " ");
            // Returns get a label after the number. Non-returns still receive the space and an
            // empty string, so that cell ends in a trailing space.
            builder.AddContent(66, sale.IsReturn ? "(devolución)" : "");
            builder.CloseElement();
            builder.OpenElement(68, "td");
            builder.AddContent(69, sale.Payment);
            builder.CloseElement();
            builder.OpenElement(71, "td");
            builder.AddAttribute(72, "style", "text-align:right");
            builder.AddAttribute(73, "class", sale.IsReturn ? "nx-text-danger" : "");
            // The minus character and the red class are driven by IsReturn, not by the sign of
            // Total. A return with Total 150 shows "−" followed by Money(150).
            builder.AddContent(74, sale.IsReturn ? "−" : "");
            builder.AddContent(75, PosState.Money(sale.Total));
            builder.CloseElement();
            builder.CloseElement();
        }
        // With no sales, a single muted row spanning all four columns stands in for the data.
        if (history.Sales.Count == 0)
            builder.AddMarkupContent(76, "<tr><td colspan=\"4\" class=\"nx-text-muted\">Sin compras.</td></tr>");
        builder.CloseElement();
    }

    private static void RenderLoyalty(RenderTreeBuilder builder, CustomerHistoryDto history)
    {
        builder.AddMarkupContent(88, "<thead><tr><th>Fecha</th><th>Movimiento</th><th>Documento</th><th style=\"text-align:right\">Puntos</th><th style=\"text-align:right\">Saldo</th></tr></thead>");
        builder.OpenElement(89, "tbody");
        foreach (var row in history.Loyalty)
        {
            builder.OpenElement(90, "tr");
            builder.OpenElement(91, "td");
            builder.AddContent(92, BusinessTime.ToBusinessTime(row.OccurredUtc).ToString("dd/MM/yyyy"));
            builder.CloseElement();
            builder.OpenElement(93, "td");
            builder.AddContent(94, row.Kind);
            builder.CloseElement();
            builder.OpenElement(95, "td");
            builder.AddContent(96, row.Document);
            builder.CloseElement();
            builder.OpenElement(98, "td");
            builder.AddAttribute(99, "style", "text-align:right");
            // Only positive amounts get a plus; negative ones carry their own minus from N0, and
            // zero shows just "0". For example, 50 becomes "+50" and -20 becomes "-20".
            builder.AddContent(100, row.Points > 0 ? "+" : "");
            builder.AddContent(101, row.Points.ToString("N0"));
            builder.CloseElement();
            builder.OpenElement(102, "td");
            builder.AddAttribute(103, "style", "text-align:right");
            // The balance is shown as each row supplies it; no running total is computed here.
            builder.AddContent(104, row.Balance.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(106);
        builder.AddComponentParameter(107, "Variant", Variant.Filled);
        builder.AddComponentParameter(108, "Color", Color.Primary);
        // Closes through the cascaded dialog instance, which is why MudDialog must be present when
        // the button is clicked.
        builder.AddComponentParameter(109, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
        builder.AddAttribute(110, "ChildContent", (RenderFragment)(b => b.AddContent(111, "Cerrar")));
        builder.CloseComponent();
    }
}
