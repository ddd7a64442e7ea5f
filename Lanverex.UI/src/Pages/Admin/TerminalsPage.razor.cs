/*
 * Renders an admin page that lists every registered device with its authorization state and holds
 * two settings: a fixed register per device and the inactivity timeouts. The page loads a
 * TerminalsDto once on start, keeps it in _data and rebuilds the whole tree from it on each
 * render. Every server call goes through RunAsync, which raises _busy and turns an ApiException
 * into an error snackbar. After each call, _data is replaced either by the DTO the server sends
 * back or by a fresh fetch. Grid cells are RenderFragment factories, and the small builder helpers
 * wrap their output in regions so their sequence numbers start at zero.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Equipos del negocio y su autorización: cada navegador o instalación que ingresa queda registrado y, si el negocio lo pide, espera que usted lo autorice.</summary>
[RequirePermission("users.manage")]
[Route("/admin/equipos")]
public class TerminalsPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private ITerminalsClient Terminals { get; set; } = null!;

    // "Nunca" se guarda como 0.
    private static readonly (int Minutes, string Label)[] TimeoutChoices =
    [
        (0, "Nunca"), (15, "A los 15 minutos"), (30, "A los 30 minutos"), (60, "A la hora"), (8 * 60, "A las 8 horas"),
    ];

    /// <summary>
    /// Inline SVG markup, handed unchanged to the chip's Icon parameter in RegisterCell for
    /// order-taker devices.
    /// </summary>
    private const string OrderTakerIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M21.96,9.73l-1.43-5C20.41,4.3,20.02,4,19.57,4H4.43C3.98,4,3.59,4.3,3.47,4.73l-1.43,5C1.86,10.36,2.34,11,3,11h2.2 l-1.05,7.88C4.07,19.47,4.53,20,5.13,20h0c0.5,0,0.92-0.37,0.98-0.86L6.67,15h10.67l0.55,4.14c0.07,0.49,0.49,0.86,0.98,0.86h0 c0.6,0,1.06-0.53,0.98-1.12L18.8,11H21C21.66,11,22.14,10.36,21.96,9.73z M6.93,13l0.27-2h9.6l0.27,2H6.93z\"/></g></g>";

    /// <summary>
    /// Stays null until the first fetch succeeds. While it is null, BuildRenderTree draws only the
    /// two headers.
    /// </summary>
    private TerminalsDto? _data;
    /// <summary>
    /// Set only by RunAsync for the span of one action, and read at render time to disable the
    /// switch, selects and buttons and to show the grid as loading.
    /// </summary>
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        // Without the permission no request is made, so _data stays null and the page body never
        // renders.
        if (Session.Has("users.manage"))
            await RunAsync(async () => _data = await Terminals.GetTerminalsAsync());
    }

    /// <summary>
    /// The server's reply is a full TerminalsDto, so the switch shows the saved value, not the
    /// value that was clicked.
    /// </summary>
    private Task SetFixedRegisterAsync(bool enabled) => RunAsync(async () =>
        _data = await Terminals.SetFixedRegisterAsync(new FixedRegisterRequest(enabled)));

    /// <summary>
    /// Both timeouts always travel together. The caller supplies the unchanged one, so one request
    /// saves the pair.
    /// </summary>
    private Task SetTimeoutAsync(int appMinutes, int browserMinutes) => RunAsync(async () =>
    {
        _data = await Terminals.SetSessionTimeoutAsync(new SessionTimeoutRequest(appMinutes, browserMinutes));
        Snackbar.Add("Cierre por inactividad guardado.", Severity.Success);
    });

    private Task ApproveAsync(TerminalDto terminal) => RunAsync(async () =>
    {
        // The approve call returns no list, so a refetch follows to show the new state.
        await Terminals.ApproveTerminalAsync(terminal.Id);
        Snackbar.Add($"{terminal.Name} quedó autorizado.", Severity.Success);
        // This runs after the success snackbar, so a failing refetch shows both the success
        // message and an error.
        _data = await Terminals.GetTerminalsAsync();
    });

    private async Task RevokeAsync(TerminalDto terminal)
    {
        // Anything other than an explicit true aborts before any request is sent.
        if (await Dialogs.ConfirmAsync("Desautorizar equipo",
                $"«{terminal.Name}» saldrá de inmediato y no podrá volver a ingresar hasta que lo autorice de nuevo. Úselo con un equipo perdido o que ya no es del negocio.",
                "Desautorizar") != true) return;

        await RunAsync(async () =>
        {
            // Revoking uses the same pattern as approving: send the call, confirm with a snackbar,
            // then refetch the list.
            await Terminals.RevokeTerminalAsync(terminal.Id);
            Snackbar.Add($"{terminal.Name} quedó desautorizado.", Severity.Success);
            _data = await Terminals.GetTerminalsAsync();
        });
    }

    private async Task EditAsync(TerminalDto terminal)
    {
        var dialog = await Dialogs.ShowAsync<TerminalDialog>($"Equipo {terminal.Name}",
            new DialogParameters<TerminalDialog> { { d => d.Terminal, terminal } },
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        // A null result or a canceled dialog makes the comparison false, so the list reloads only
        // when the dialog closes with a result.
        if ((await dialog.Result)?.Canceled == false)
            await ReloadAsync();
    }

    /// <summary>
    /// Used after the edit dialog and as the delete button's OnDeleted callback.
    /// </summary>
    private Task ReloadAsync() => RunAsync(async () => _data = await Terminals.GetTerminalsAsync());

    /// <summary>
    /// Handles only ApiException. Any other exception still resets _busy in finally and then
    /// reaches the caller.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        // _busy becomes true before the await, so renders that happen while the request is pending
        // show the busy state.
        try { await action(); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The brand head and page header render even when the user lacks the permission or no data
        // has loaded yet.
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Equipos autorizados");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Equipos autorizados");
        builder.AddComponentParameter(4, "Permission", "users.manage");
        builder.CloseComponent();

        // This local copy is what the child-content lambdas capture, so every fragment of one
        // render reads the same DTO.
        var data = _data;
        if (!Session.Has("users.manage") || data is null) return;

        // The approval notice appears only when the business requires devices to be approved.
        if (data.RequireApproval)
        {
            builder.OpenComponent<MudAlert>(5);
            builder.AddComponentParameter(6, "Severity", Severity.Info);
            builder.AddComponentParameter(7, "Dense", true);
            builder.AddComponentParameter(8, "Class", "mb-4");
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(alert => alert.AddMarkupContent(0,
                "Un equipo nuevo (otra caja, el celular de un mesero, otro navegador) queda pendiente hasta que lo autorice aquí. Si usted entra con su PIN de administrador en ese equipo, queda autorizado de una vez.")));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudPaper>(10);
        builder.AddComponentParameter(11, "Outlined", true);
        builder.AddComponentParameter(12, "Class", "pa-4 mb-4");
        // The fixed-register switch and its hint go inside the first outlined paper.
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(paper => RenderFixedRegister(paper, data)));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(14);
        builder.AddComponentParameter(15, "Outlined", true);
        builder.AddComponentParameter(16, "Class", "pa-4 mb-4");
        // The two timeout selects go inside the second paper.
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(paper => RenderTimeouts(paper, data)));
        builder.CloseComponent();

        // Counts devices still waiting for approval. For example, with three pending devices the
        // warning reads "3 equipos esperan autorización…".
        var pending = data.Items.Count(t => t.State == TerminalState.Pending);
        if (pending > 0)
        {
            builder.OpenComponent<MudAlert>(18);
            builder.AddComponentParameter(19, "Severity", Severity.Warning);
            builder.AddComponentParameter(20, "Dense", true);
            builder.AddComponentParameter(21, "Class", "mb-3");
            builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(alert =>
            {
                // The exact value 1 takes the singular phrase; any larger count is written as a
                // number with the plural verb.
                alert.AddContent(0, pending == 1 ? "Un equipo espera" : $"{pending} equipos esperan");
                alert.AddMarkupContent(1, " autorización. Revise que sea de su negocio antes de autorizarlo.");
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudDataGrid<TerminalDto>>(23);
        builder.AddComponentParameter(24, "Items", data.Items);
        builder.AddComponentParameter(25, "Loading", _busy);
        builder.AddComponentParameter(26, "Hover", true);
        builder.AddComponentParameter(27, "Dense", true);
        builder.AddComponentParameter(28, "Elevation", 0);
        builder.AddComponentParameter(29, "Outlined", true);
        // The method group becomes the RenderFragment that declares the grid's columns.
        builder.AddComponentParameter(30, "Columns", (RenderFragment)RenderColumns);
        // The grid shows this message when data.Items is empty.
        builder.AddComponentParameter(31, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(0);
            empty.AddComponentParameter(1, "Typo", Typo.body2);
            empty.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
                text.AddMarkupContent(0, "Aún no hay equipos registrados: aparecen aquí desde su primer ingreso.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderFixedRegister(RenderTreeBuilder builder, TerminalsDto data)
    {
        builder.OpenComponent<MudSwitch<bool>>(0);
        builder.AddComponentParameter(1, "Value", data.FixedRegisterPerDevice);
        // The switch has no two-way binding: its Value always comes from data, so it changes only
        // once SetFixedRegisterAsync replaces _data.
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetFixedRegisterAsync));
        builder.AddComponentParameter(3, "Color", Color.Primary);
        builder.AddComponentParameter(4, "Disabled", _busy);
        builder.AddComponentParameter(5, "Label", "Cada equipo trabaja solo en su caja");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.body2);
        builder.AddComponentParameter(8, "Class", "mt-1 nx-text-muted");
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(text =>
        {
            // The hint text follows the current setting, so it changes after the server confirms
            // the switch.
            if (data.FixedRegisterPerDevice)
                text.AddMarkupContent(0, "<span>Asigne la caja de cada equipo con el lápiz de la lista. Un equipo sin caja la recibe la primera vez que un administrador abre turno en él.</span>");
            else
                text.AddMarkupContent(1, "<span>Al abrir turno se elige la caja. Úselo solo si cualquiera cubre cualquier caja.</span>");
        }));
        builder.CloseComponent();
    }

    private void RenderTimeouts(RenderTreeBuilder builder, TerminalsDto data)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(0, "Cerrar la sesión por inactividad")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex flex-wrap gap-4");
        // Each select sends its new value and reads the other setting from _data when the change
        // fires. That way the request carries the latest saved pair, not the one captured at
        // render time.
        AddTimeoutSelect(builder, 6, data.AppInactivityMinutes, "En la app de Windows y Android",
            v => SetTimeoutAsync(v, _data!.BrowserInactivityMinutes));
        AddTimeoutSelect(builder, 7, data.BrowserInactivityMinutes, "En el navegador",
            v => SetTimeoutAsync(_data!.AppInactivityMinutes, v));
        builder.CloseElement();
    }

    private void AddTimeoutSelect(RenderTreeBuilder builder, int sequence, int value, string label, Func<int, Task> onChange)
    {
        // The region gives each call its own sequence space, so both selects can use the inner
        // numbers 0 to 8. The outer sequence (6 or 7) tells them apart.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelect<int>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<int>(this, onChange));
        builder.AddComponentParameter(3, "Label", label);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        builder.AddComponentParameter(6, "Disabled", _busy);
        builder.AddComponentParameter(7, "Style", "min-width:16rem");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(items =>
        {
            // The options come from TimeoutChoices, and each option's value is the number of
            // minutes sent to the server.
            foreach (var (minutes, text) in TimeoutChoices)
            {
                items.OpenComponent<MudSelectItem<int>>(0);
                items.AddComponentParameter(1, "Value", minutes);
                items.AddComponentParameter(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, text)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderColumns(RenderTreeBuilder builder)
    {
        // The column order here is the order shown in the grid.
        AddColumn(builder, 0, "Equipo", NameCell);
        AddColumn(builder, 1, "Estado", StateCell);
        AddColumn(builder, 2, "Caja", RegisterCell);
        AddColumn(builder, 3, "Último ingreso", LastSeenCell);
        // The actions column gets a null title, so no Title parameter is set for it.
        AddColumn(builder, 4, null, ActionsCell);
    }

    private static void AddColumn(RenderTreeBuilder builder, int sequence, string? title, RenderFragment<CellContext<TerminalDto>> cell)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TemplateColumn<TerminalDto>>(0);
        // Title is added only when given, so that column uses the grid's default header.
        if (title is not null)
            builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "CellTemplate", cell);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private RenderFragment NameCell(CellContext<TerminalDto> context) => builder =>
    {
        var terminal = context.Item;
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "strong");
        builder.AddContent(2, terminal.Name);
        builder.CloseElement();
        // A chip marks the device this browser or app is using.
        if (terminal.IsCurrent)
            AddChip(builder, 3, "Este equipo", variant: Variant.Outlined, cssClass: "ml-2");
        builder.CloseElement();

        AddCaption(builder, 4, null, text =>
            text.AddContent(0, string.IsNullOrEmpty(terminal.Platform) ? "—" : terminal.Platform));
    };

    private RenderFragment StateCell(CellContext<TerminalDto> context) => builder =>
    {
        var terminal = context.Item;
        // Each branch uses its own sequence number so the diff treats the three chips as different
        // frames. Any state other than Pending or Approved falls to the revoked label.
        switch (terminal.State)
        {
            case TerminalState.Pending:
                AddChip(builder, 0, "En espera", Color.Warning);
                break;
            case TerminalState.Approved:
                AddChip(builder, 1, "Autorizado", Color.Success);
                break;
            default:
                AddChip(builder, 2, "Desautorizado", Color.Error);
                break;
        }

        // The "by … · date" caption needs both who decided and when. If either is missing, only
        // the chip shows.
        if (terminal.DecidedBy is { } decidedBy && terminal.DecidedUtc is { } decidedUtc)
        {
            AddCaption(builder, 3, "d-block", text =>
            {
                text.AddContent(0, "por ");
                text.AddContent(1, decidedBy);
                text.AddMarkupContent(2, " · ");
                // The UTC decision time is converted with BusinessTime before formatting as
                // dd/MM/yyyy HH:mm.
                text.AddContent(3, BusinessTime.ToBusinessTime(decidedUtc).ToString("dd/MM/yyyy HH:mm"));
            });
        }
    };

    private RenderFragment RegisterCell(CellContext<TerminalDto> context) => builder =>
    {
        var terminal = context.Item;
        // The order-taker flag comes first: such a device shows only its chip, even if it has a
        // register name.
        if (terminal.OrderTaker)
        {
            AddChip(builder, 0, "Tomapedidos", Color.Info, icon: OrderTakerIcon);
            return;
        }

        // A device with a fixed register shows the register name, with its branch and warehouse
        // below. A null warehouse reads "sin bodega de venta".
        if (terminal.RegisterName is { } register)
        {
            builder.OpenElement(1, "div");
            builder.OpenElement(2, "strong");
            builder.AddContent(3, register);
            builder.CloseElement();
            builder.CloseElement();
            AddCaption(builder, 4, "d-block", text =>
            {
                text.AddContent(0, terminal.BranchName);
                text.AddMarkupContent(1, " · ");
                text.AddContent(2, terminal.WarehouseName ?? "sin bodega de venta");
            });
            return;
        }

        // This is reached only when the device is neither an order taker nor tied to a register.
        builder.AddMarkupContent(5, "<span class=\"nx-text-muted\">Sin caja fija</span>");
    };

    private RenderFragment LastSeenCell(CellContext<TerminalDto> context) => builder =>
    {
        // The last-seen time is always shown, in business time. The user caption is added only
        // when LastUser is set.
        builder.AddContent(0, BusinessTime.ToBusinessTime(context.Item.LastSeenUtc).ToString("dd/MM/yyyy HH:mm"));
        if (context.Item.LastUser is { } user)
            AddCaption(builder, 1, "d-block", text => text.AddContent(0, user));
    };

    private RenderFragment ActionsCell(CellContext<TerminalDto> context) => builder =>
    {
        var terminal = context.Item;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-end align-center gap-1");

        // Pending and revoked devices get "Autorizar". An approved device gets "Desautorizar" only
        // when it is not the current one, so the device in use cannot be revoked from this row.
        if (terminal.State != TerminalState.Approved)
            AddActionButton(builder, 2, "Autorizar", Variant.Filled, Color.Primary, Icons.Material.Filled.Check, () => ApproveAsync(terminal));
        else if (!terminal.IsCurrent)
            AddActionButton(builder, 3, "Desautorizar", Variant.Outlined, Color.Error, Icons.Material.Filled.Block, () => RevokeAsync(terminal));

        // The edit button shows for every row, whatever its state.
        builder.OpenComponent<MudTooltip>(4);
        builder.AddComponentParameter(5, "Text", "Nombre y caja del equipo");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(tip =>
        {
            tip.OpenComponent<MudIconButton>(0);
            tip.AddComponentParameter(1, "Icon", Icons.Material.Filled.Edit);
            tip.AddComponentParameter(2, "aria-label", "Editar equipo");
            tip.AddComponentParameter(3, "Disabled", _busy);
            tip.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(terminal)));
            tip.CloseComponent();
        }));
        builder.CloseComponent();

        // The delete button is hidden for revoked devices and for the current device. After a
        // successful delete, OnDeleted triggers ReloadAsync.
        if (terminal.State != TerminalState.Revoked && !terminal.IsCurrent)
        {
            builder.OpenComponent<DeleteRowButton>(7);
            builder.AddComponentParameter(8, "Kind", MasterKind.Terminal);
            builder.AddComponentParameter(9, "Id", terminal.Id);
            builder.AddComponentParameter(10, "Name", "el equipo " + terminal.Name);
            builder.AddComponentParameter(11, "OnDeleted", EventCallback.Factory.Create(this, ReloadAsync));
            builder.CloseComponent();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Buttons are disabled while _busy is true. The region lets callers pass one outer sequence
    /// per button.
    /// </summary>
    private void AddActionButton(RenderTreeBuilder builder, int sequence, string text, Variant variant, Color color, string icon, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Variant", variant);
        builder.AddComponentParameter(3, "Color", color);
        builder.AddComponentParameter(4, "StartIcon", icon);
        builder.AddComponentParameter(5, "Disabled", _busy);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each optional argument becomes a parameter only when it is non-null, so MudChip keeps its
    /// own defaults for the rest.
    /// </summary>
    private static void AddChip(RenderTreeBuilder builder, int sequence, string text,
        Color? color = null, Variant? variant = null, string? icon = null, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        if (variant is not null)
            builder.AddComponentParameter(2, "Variant", variant);
        if (color is not null)
            builder.AddComponentParameter(3, "Color", color);
        if (icon is not null)
            builder.AddComponentParameter(4, "Icon", icon);
        if (cssClass is not null)
            builder.AddComponentParameter(5, "Class", cssClass);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Writes a caption-style MudText inside a region. The content fragment is supplied by the
    /// caller, and the class is set only when given.
    /// </summary>
    private static void AddCaption(RenderTreeBuilder builder, int sequence, string? cssClass, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.caption);
        if (cssClass is not null)
            builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
