/*
 * An admin page that lists the companies sharing this server, using an overview fetched from
 * ICompanyClient, and lets the user add, edit, start, stop, open and delete them. It loads once on
 * initialization, then a timer reloads it every five seconds through InvokeAsync, but not while a
 * start or stop request holds _busy. Every action ends by reloading the overview, and Dispose
 * stops the timer. The markup is written by hand in BuildRenderTree. When the overview says
 * management is not allowed and gives a reason, that reason is shown in place of the table.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Empresas y bases de datos en un mismo servidor, desde la base principal.<br/>
/// Cada empresa tiene su base, licencia, marca, respaldos y balanzas.
/// </summary>
[RequirePermission("settings.manage")]
[Route("/admin/empresas")]
public class CompaniesPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Endpoint and Nav are used only by AddressOf, to build each company's own address.
    /// </summary>
    [Inject] private IServerEndpoint Endpoint { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ICompanyClient Companies { get; set; } = default!;

    /// <summary>
    /// Starts true so the table shows its loading indicator until the first fetch finishes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Stays null until a fetch succeeds. While it is null the table gets an empty list and the add
    /// button is hidden, because CanManage is not true.
    /// </summary>
    private CompaniesOverviewDto? _overview;
    /// <summary>
    /// Only SetStoppedAsync sets this. While it is set, the timer skips its refresh and the start
    /// and stop buttons are disabled.
    /// </summary>
    private bool _busy;
    private Timer? _refresh;

    protected override async Task OnInitializedAsync()
    {
        // The first load is awaited before the timer is created, so the first quiet refresh comes
        // about five seconds after that load ends.
        await LoadAsync();
        // Refresca el estado de las empresas cada cinco segundos, salvo durante una acción.
        _refresh = new Timer(
            _ => InvokeAsync(async () =>
            {
                // The timer fires on a thread-pool thread, and InvokeAsync moves the reload onto
                // the component's dispatcher. A quiet load shows no spinner and no error snackbar.
                if (!_busy) await LoadAsync(quiet: true);
            }),
            null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// The null-conditional covers disposal that happens before the timer has been created.
    /// </summary>
    public void Dispose() => _refresh?.Dispose();

    /// <summary>
    /// With quiet set, the loading flag is not raised and an ApiException is swallowed silently.
    /// Either way, a failed fetch keeps the previous _overview.
    /// </summary>
    private async Task LoadAsync(bool quiet = false)
    {
        if (!quiet) _loading = true;
        try
        {
            _overview = await Companies.GetCompaniesAdminAsync();
        }
        catch (ApiException ex)
        {
            if (!quiet) Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // This runs in finally so that a failed fetch still clears the loading state.
            // StateHasChanged is needed because a timer-driven reload is not started by a UI
            // event, so no render would follow on its own.
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>La dirección propia de cada empresa: mismo servidor, con su puerto y la página de inicio de sesión.</summary>
    private string AddressOf(CompanyAdminDto company)
    {
        // Uses the configured server endpoint when it has a base address, and otherwise the app's
        // own base URI.
        var baseUri = Endpoint.BaseAddress ?? new Uri(Nav.BaseUri);
        var builder = new UriBuilder(baseUri) { Port = company.Port, Path = "/login" };
        return builder.Uri.ToString();
    }

    private async Task EditAsync(CompanyAdminDto? company)
    {
        // Returns without opening a dialog when the overview is null or CanManage is false. This
        // also covers clicks that come from the table rows.
        if (_overview?.CanManage != true) return;

        // A null company means a new one, so the dialog gets the title "Nueva empresa" and a null
        // Company parameter.
        var dialog = await Dialogs.ShowAsync<CompanyDialog>(company is null ? "Nueva empresa" : company.Name, new DialogParameters<CompanyDialog>
        {
            { x => x.Company, company }
        }, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, BackdropClick = false });

        var result = await dialog.Result;
        // The string "eliminar" from the edit dialog, for an existing company, sends the user on
        // to the separate delete confirmation. Any other result that is not cancelled just
        // reloads. A cancel leaves the page as it is.
        if (result is { Canceled: false } && result.Data is string action && action == "eliminar" && company is not null)
        {
            await DeleteAsync(company);
        }
        else if (result is { Canceled: false })
        {
            await LoadAsync();
        }
    }

    private async Task SetStoppedAsync(CompanyAdminDto company, bool stopped)
    {
        // While this awaits, Blazor's event handling re-renders, so the start and stop buttons
        // show as disabled and the timer's refresh is skipped.
        _busy = true;
        try
        {
            if (stopped) await Companies.StopCompanyAsync(company.Code);
            else await Companies.StartCompanyAsync(company.Code);

            // The snackbar text depends on the direction of the request: a stopped company is told
            // its data is kept, and a started one is reported as starting.
            Snackbar.Add(stopped
                ? $"{company.Name} quedó detenida. Sus datos se conservan."
                : $"{company.Name} está arrancando.", Severity.Success);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally { _busy = false; }

        await LoadAsync();
    }

    /// <summary>
    /// Makes no client call itself. A result from CompanyDeleteDialog that is not cancelled is
    /// treated as a finished deletion, so the page reports success and reloads.
    /// </summary>
    private async Task DeleteAsync(CompanyAdminDto company)
    {
        var dialog = await Dialogs.ShowAsync<CompanyDeleteDialog>($"Eliminar {company.Name}", new DialogParameters<CompanyDeleteDialog>
        {
            { x => x.Company, company }
        }, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, BackdropClick = false });

        var result = await dialog.Result;
        if (result is { Canceled: false })
        {
            Snackbar.Add(
                $"{company.Name} quedó eliminada. Su último respaldo está en la carpeta de respaldos, en «empresas-eliminadas».",
                Severity.Success);
            await LoadAsync();
        }
    }

    /// <summary>
    /// The integer on each builder call is a hand-assigned sequence number. Each call site needs
    /// its own fixed number so that Blazor can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // These constants are SVG path markup, passed as MudBlazor Icon and StartIcon strings.
        const string addIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
        const string openIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 19H6c-.55 0-1-.45-1-1V6c0-.55.45-1 1-1h5c.55 0 1-.45 1-1s-.45-1-1-1H5c-1.11 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2v-6c0-.55-.45-1-1-1s-1 .45-1 1v5c0 .55-.45 1-1 1zM14 4c0 .55.45 1 1 1h2.59l-9.13 9.13c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0L19 6.41V9c0 .55.45 1 1 1s1-.45 1-1V4c0-.55-.45-1-1-1h-5c-.55 0-1 .45-1 1z\"/>";
        const string startIcon = "<path d=\"M8 6.82v10.36c0 .79.87 1.27 1.54.84l8.14-5.18c.62-.39.62-1.29 0-1.69L9.54 5.98C8.87 5.55 8 6.03 8 6.82z\"/>";
        const string stopIcon = "<path d=\"M8 6h8c1.1 0 2 .9 2 2v8c0 1.1-.9 2-2 2H8c-1.1 0-2-.9-2-2V8c0-1.1.9-2 2-2z\"/>";
        const string deleteIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zM9 9h6c.55 0 1 .45 1 1v8c0 .55-.45 1-1 1H9c-.55 0-1-.45-1-1v-8c0-.55.45-1 1-1zm6.5-5l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1h-2.5z\"/>";

        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Empresas");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Empresas");
        builder.AddComponentParameter(5, "Subtitle", "Bases separadas en este mismo servidor: cada una con sus datos, licencia, marca y respaldos.");
        // The add button is rendered only when the overview exists and CanManage is true.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(header =>
        {
            if (_overview?.CanManage != true) return;

            header.OpenComponent<MudButton>(7);
            header.AddComponentParameter(8, "Variant", Variant.Filled);
            header.AddComponentParameter(9, "Color", Color.Primary);
            header.AddComponentParameter(10, "StartIcon", addIcon);
            header.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(null)));
            header.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, "Nueva empresa")));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // Only a non-manageable overview that also carries a Reason replaces the table and ends
        // the render. If CanManage is false but Reason is null, the table still renders.
        if (_overview is { CanManage: false, Reason: { } reason })
        {
            builder.OpenComponent<MudAlert>(14);
            builder.AddComponentParameter(15, "Severity", Severity.Info);
            builder.AddComponentParameter(16, "Dense", true);
            builder.AddComponentParameter(17, "Class", "mb-3");
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, reason)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTable<CompanyAdminDto>>(20);
        // The empty array covers a null overview, so the table shows either its loading state or
        // NoRecordsContent.
        builder.AddComponentParameter(21, "Items", _overview?.Companies ?? Array.Empty<CompanyAdminDto>());
        builder.AddComponentParameter(22, "Loading", _loading);
        builder.AddComponentParameter(23, "Dense", true);
        builder.AddComponentParameter(24, "Hover", true);
        builder.AddComponentParameter(25, "Elevation", 0);
        builder.AddComponentParameter(26, "Class", "nx-card");
        // Clicking a row opens the edit dialog. EditAsync ignores the click when management is not
        // allowed.
        builder.AddComponentParameter(27, "OnRowClick",
            EventCallback.Factory.Create<TableRowClickEventArgs<CompanyAdminDto>>(this, e => EditAsync(e.Item)));

        builder.AddAttribute(28, "HeaderContent", (RenderFragment)(head =>
        {
            // Repeating sequence numbers 29 to 31 inside a loop is the accepted pattern, because
            // each iteration produces the same frame shape.
            foreach (var title in new[] { "Empresa", "Código y base", "Puerto", "Balanzas", "Estado" })
            {
                head.OpenComponent<MudTh>(29);
                head.AddAttribute(30, "ChildContent", (RenderFragment)(text => text.AddContent(31, title)));
                head.CloseComponent();
            }
            // This untitled sixth header lines up with the action-button column of each row.
            head.OpenComponent<MudTh>(44);
            head.CloseComponent();
        }));

        // Each row is built by a RenderFragment that closes over its CompanyAdminDto, so every
        // button below acts on that row's company.
        builder.AddAttribute(45, "RowTemplate", (RenderFragment<CompanyAdminDto>)(company => row =>
        {
            row.OpenComponent<MudTd>(46);
            row.AddComponentParameter(47, "DataLabel", "Empresa");
            row.AddAttribute(48, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(49, "b");
                cell.AddContent(50, company.Name);
                cell.CloseElement();
                // The main company gets a "Principal" chip. The action cell also uses Main to
                // leave out start, stop, open and delete for it.
                if (company.Main)
                {
                    cell.OpenComponent<MudChip<string>>(51);
                    cell.AddComponentParameter(52, "Size", (Size?)Size.Small);
                    cell.AddComponentParameter(53, "Class", "ml-2");
                    cell.AddAttribute(54, "ChildContent", (RenderFragment)(text => text.AddContent(55, "Principal")));
                    cell.CloseComponent();
                }
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(57);
            row.AddComponentParameter(58, "DataLabel", "Código y base");
            row.AddAttribute(59, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(60, "span");
                cell.AddAttribute(61, "class", "nx-code");
                cell.AddContent(62, company.Code);
                cell.CloseElement();
                cell.AddMarkupContent(63, "<br>");
                cell.OpenElement(64, "small");
                cell.AddAttribute(65, "class", "nx-text-muted nx-code");
                cell.AddContent(66, company.Database);
                cell.CloseElement();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(68);
            row.AddComponentParameter(69, "DataLabel", "Puerto");
            row.AddAttribute(70, "ChildContent", (RenderFragment)(cell => cell.AddContent(71, company.Port)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(73);
            row.AddComponentParameter(74, "DataLabel", "Balanzas");
            // Shows "Sí" when the company has scales and leaves the cell empty otherwise.
            row.AddAttribute(75, "ChildContent", (RenderFragment)(cell => cell.AddContent(76, company.Scales ? "Sí" : "")));
            row.CloseComponent();

            row.OpenComponent<MudTd>(78);
            row.AddComponentParameter(79, "DataLabel", "Estado");
            row.AddAttribute(80, "ChildContent", (RenderFragment)(cell =>
            {
                // The status checks run in priority order: Problem, then Stopped, then Running,
                // and otherwise "Arrancando". For example, a stopped company with a problem shows
                // "Con problema", with the problem text in a tooltip.
                if (company.Problem is { } problem)
                {
                    cell.OpenComponent<MudTooltip>(81);
                    cell.AddComponentParameter(82, "Text", problem);
                    cell.AddComponentParameter(83, "Arrow", true);
                    cell.AddAttribute(84, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<MudChip<string>>(85);
                        tip.AddComponentParameter(86, "Size", (Size?)Size.Small);
                        tip.AddComponentParameter(87, "Color", (Color?)Color.Error);
                        tip.AddAttribute(88, "ChildContent", (RenderFragment)(text => text.AddContent(89, "Con problema")));
                        tip.CloseComponent();
                    }));
                    cell.CloseComponent();
                }
                else if (company.Stopped)
                {
                    cell.OpenComponent<MudChip<string>>(90);
                    cell.AddComponentParameter(91, "Size", (Size?)Size.Small);
                    cell.AddAttribute(92, "ChildContent", (RenderFragment)(text => text.AddContent(93, "Detenida")));
                    cell.CloseComponent();
                }
                else if (company.Running)
                {
                    cell.OpenComponent<MudChip<string>>(94);
                    cell.AddComponentParameter(95, "Size", (Size?)Size.Small);
                    cell.AddComponentParameter(96, "Color", (Color?)Color.Success);
                    cell.AddAttribute(97, "ChildContent", (RenderFragment)(text => text.AddContent(98, "Funcionando")));
                    cell.CloseComponent();
                }
                else
                {
                    cell.OpenComponent<MudChip<string>>(99);
                    cell.AddComponentParameter(100, "Size", (Size?)Size.Small);
                    cell.AddComponentParameter(101, "Color", (Color?)Color.Warning);
                    cell.AddAttribute(102, "ChildContent", (RenderFragment)(text => text.AddContent(103, "Arrancando")));
                    cell.CloseComponent();
                }
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(105);
            row.AddComponentParameter(106, "Style", "text-align:right; white-space:nowrap");
            // Stops click propagation on the action cell, so pressing its buttons does not also
            // fire the row's OnRowClick and open the edit dialog.
            row.AddEventStopPropagationAttribute(107, "onclick", true);
            row.AddAttribute(108, "ChildContent", (RenderFragment)(cell =>
            {
                // The open-in-a-new-tab link appears only for a non-main company that is running.
                // Its Href comes from AddressOf, so it points to that company's port.
                if (!company.Main && company.Running)
                {
                    cell.OpenComponent<MudTooltip>(109);
                    cell.AddComponentParameter(110, "Text", "Abrir en otra pestaña");
                    cell.AddComponentParameter(111, "Arrow", true);
                    cell.AddAttribute(112, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<MudIconButton>(113);
                        tip.AddComponentParameter(114, "Icon", openIcon);
                        tip.AddComponentParameter(115, "Size", Size.Small);
                        tip.AddComponentParameter(116, "Href", AddressOf(company));
                        tip.AddComponentParameter(117, "Target", "_blank");
                        tip.CloseComponent();
                    }));
                    cell.CloseComponent();
                }

                // A non-main company gets exactly one of start or stop, depending on Stopped. A
                // company that is starting, with neither Stopped nor Running, therefore shows
                // Detener.
                if (!company.Main)
                {
                    if (company.Stopped)
                    {
                        cell.OpenComponent<MudTooltip>(118);
                        cell.AddComponentParameter(119, "Text", "Iniciar");
                        cell.AddComponentParameter(120, "Arrow", true);
                        cell.AddAttribute(121, "ChildContent", (RenderFragment)(tip =>
                        {
                            tip.OpenComponent<MudIconButton>(122);
                            tip.AddComponentParameter(123, "Icon", startIcon);
                            tip.AddComponentParameter(124, "Size", Size.Small);
                            // Reflects _busy, so both buttons stay disabled while any start or
                            // stop request is pending.
                            tip.AddComponentParameter(125, "Disabled", _busy);
                            tip.AddComponentParameter(126, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetStoppedAsync(company, false)));
                            tip.CloseComponent();
                        }));
                        cell.CloseComponent();
                    }
                    else
                    {
                        cell.OpenComponent<MudTooltip>(127);
                        cell.AddComponentParameter(128, "Text", "Detener");
                        cell.AddComponentParameter(129, "Arrow", true);
                        cell.AddAttribute(130, "ChildContent", (RenderFragment)(tip =>
                        {
                            tip.OpenComponent<MudIconButton>(131);
                            tip.AddComponentParameter(132, "Icon", stopIcon);
                            tip.AddComponentParameter(133, "Size", Size.Small);
                            tip.AddComponentParameter(134, "Disabled", _busy);
                            tip.AddComponentParameter(135, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetStoppedAsync(company, true)));
                            tip.CloseComponent();
                        }));
                        cell.CloseComponent();
                    }
                }

                cell.OpenComponent<EditRowButton>(136);
                // The edit button is shown for every company, including the main one, and goes
                // through the same CanManage check in EditAsync.
                cell.AddComponentParameter(137, "OnClick", EventCallback.Factory.Create(this, () => EditAsync(company)));
                cell.CloseComponent();

                if (!company.Main)
                {
                    cell.OpenComponent<MudTooltip>(138);
                    cell.AddComponentParameter(139, "Text", "Eliminar");
                    cell.AddComponentParameter(140, "Arrow", true);
                    cell.AddAttribute(141, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<MudIconButton>(142);
                        tip.AddComponentParameter(143, "Icon", deleteIcon);
                        tip.AddComponentParameter(144, "Size", Size.Small);
                        tip.AddComponentParameter(145, "Color", Color.Error);
                        // Deleting from here skips the edit dialog and opens the delete
                        // confirmation directly.
                        tip.AddComponentParameter(146, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(company)));
                        tip.CloseComponent();
                    }));
                    cell.CloseComponent();
                }
            }));
            row.CloseComponent();
        }));

        // Shown when the list is empty, which includes an overview that never loaded once loading
        // has finished.
        builder.AddAttribute(147, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(148);
            empty.AddComponentParameter(149, "Class", "nx-text-muted");
            empty.AddAttribute(150, "ChildContent", (RenderFragment)(text => text.AddContent(151, "Sin empresas.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
